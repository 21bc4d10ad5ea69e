namespace Braretor.Core.Model;

/// <summary>
/// Метка — свободная группировка операции как второе измерение над категорией.
/// </summary>
public sealed class Tag
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Names are not checked for uniqueness or emptiness in this class.
    /// </summary>
    public required string Name { get; set; }
}

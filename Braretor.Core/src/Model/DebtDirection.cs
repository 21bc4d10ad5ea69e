namespace Braretor.Core.Model;

/// <summary>
/// Направление долга.
/// </summary>
public enum DebtDirection
{
    /// <summary>Взято в долг.</summary>
    Borrowed = 0,

    /// <summary>Дано в долг.</summary>
    Lent = 1,
}

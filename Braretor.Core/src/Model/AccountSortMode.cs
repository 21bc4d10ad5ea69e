namespace Braretor.Core.Model;

/// <summary>
/// Режим упорядочения счетов в списках.
/// По умолчанию — OperationCount (по числу операций).
/// </summary>
public enum AccountSortMode
{
    /// <summary>
    /// First member, so it is the default value of the enum.
    /// </summary>
    OperationCount,

    /// <summary>По остатку.</summary>
    Balance,

    Alphabetical,
}

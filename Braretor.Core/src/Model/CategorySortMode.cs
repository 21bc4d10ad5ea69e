namespace Braretor.Core.Model;

/// <summary>
/// Режим упорядочения категорий в списках и отчётах.
/// </summary>
public enum CategorySortMode
{
    /// <summary>Чаще (по убыванию числа операций).</summary>
    Frequency,

    /// <summary>По убыванию суммы операций.</summary>
    Turnover,

    /// <summary>По алфавиту.</summary>
    Alphabetical,
}

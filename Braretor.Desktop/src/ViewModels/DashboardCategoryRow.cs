namespace Braretor.Desktop.ViewModels;

/// <summary>Строка «расходы месяца по статьям» в обзоре; CategoryId = null — без статьи.</summary>
public sealed record DashboardCategoryRow(Guid? CategoryId, string Name, string AmountText, double Fraction);

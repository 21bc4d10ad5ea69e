namespace Braretor.Desktop.ViewModels;

/// <summary>Строка отчёта по категориям (конвертам, тегам, контрагентам): сумма и доля в процентах.</summary>
public sealed record CategoryDisplayRow(string Name, string AmountText, double SharePercent, string ShareText);

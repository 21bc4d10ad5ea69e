namespace Braretor.Desktop.ViewModels;

/// <summary>Месяц денежного потока.</summary>
public sealed record CashFlowDisplayRow(string MonthLabel, string IncomeText, string ExpenseText, string NetText);

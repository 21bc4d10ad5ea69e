namespace Braretor.Data;

/// <summary>
/// Модель «К распределению» за месяц: начальный остаток
/// (<see cref="Opening"/>) плюс поступления (<see
/// cref="PostedIncome"/> — уже проведённые; <see
/// cref="PlannedIncome"/> — ожидаемые) и состояние
/// конвертов (<see cref="Statuses"/>).
/// Нулевой баланс — всё распределено, ничего не потеряно.
/// </summary>
/// <param name="PostedIncome">
/// Доходы <b>полученные</b> — уже проведённые в месяце.
/// </param>
/// <param name="PlannedIncome">
/// Доходы <b>ожидаемые, но ещё не проведённые</b>.
/// </param>
/// <param name="Deposits">Реальный доход, поступивший в месяце.</param>
public sealed record MonthlyZbbOverview(
    int Year, int Month, decimal ToBeBudgeted, decimal Opening,
    decimal PostedIncome, decimal PlannedIncome,
    decimal Deposits,
    IReadOnlyList<MonthlyEnvelopeStatus> Statuses,
    decimal BudgetTransfers = 0m, decimal UnroutedExpenses = 0m,
    decimal Other = 0m, decimal DebtInflow = 0m);

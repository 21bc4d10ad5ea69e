namespace Braretor.Data;

/// <summary>
/// Modelul «To Be Budgeted» pentru o lună: soldul de deschidere
/// (<see cref="Opening"/>) plus ce-a venit (<see
/// cref="PostedIncome"/> deja intrat; <see
/// cref="PlannedIncome"/> — venituri așteptate) și starea
/// cutiilor (<see cref="Statuses"/>).
/// Balanța zero = toate pompate, nimic pierdut sub preș.
/// </summary>
/// <param name="PostedIncome">
/// Venituri <b>realizate</b> — deja postate în lună.
/// </param>
/// <param name="PlannedIncome">
/// Venituri <b>așteptate dar încă nepostate</b>.
/// </param>
/// <param name="Deposits">Venit real ce a intrat în lună.</param>
public sealed record MonthlyZbbOverview(
    int Year, int Month, decimal ToBeBudgeted, decimal Opening,
    decimal PostedIncome, decimal PlannedIncome,
    decimal Deposits,
    IReadOnlyList<MonthlyEnvelopeStatus> Statuses,
    decimal BudgetTransfers = 0m, decimal UnroutedExpenses = 0m,
    decimal Other = 0m, decimal DebtInflow = 0m);

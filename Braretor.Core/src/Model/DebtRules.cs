namespace Braretor.Core.Model;

/// <summary>Class-level rules for <see cref="DebtParty"/> and <see cref="Debt"/>.</summary>
public static class DebtRules
{
    /// <summary>Throws when the party's fields break invariants: a name is required.</summary>
    public static void Validate(DebtParty party)
    {
        // A null party throws ArgumentNullException rather than the ArgumentException used for
        // field faults.
        ArgumentNullException.ThrowIfNull(party);

        // An empty or whitespace-only name counts as missing.
        if (string.IsNullOrWhiteSpace(party.Name))
        {
            throw new ArgumentException("У контрагента должно быть имя.", nameof(party));
        }
    }

    /// <summary>Throws when the debt's fields break invariants: the amount is positive, the currency is
    /// present, a due date is not earlier than the taking-on date, and the subject is a kind
    /// the book stores.</summary>
    public static void Validate(Debt debt)
    {
        // A null debt is refused before any field check runs.
        ArgumentNullException.ThrowIfNull(debt);

        // Invariant: a debt's owed amount is positive — its side is the direction, not the sign.
        if (debt.Amount <= 0m)
        {
            // Zero counts as no debt and is refused along with negatives.
            throw new ArgumentException("Сумма долга должна быть больше нуля.", nameof(debt));
        }

        // Invariant: the debt is owed in a named currency.
        if (string.IsNullOrWhiteSpace(debt.CurrencyCode))
        {
            throw new ArgumentException("У долга должна быть валюта.", nameof(debt));
        }

        // Invariant: a due date is not earlier than the taking-on date.
        if (debt.DueDate is { } due && due < debt.Date)
        {
            // A due date on the same day as the debt passes; only a strictly earlier one throws.
            throw new ArgumentException("Срок возврата не может быть раньше даты долга.", nameof(debt));
        }

        // Only money debts are stored.
        if (debt.Subject != DebtSubject.Money)
        {
            // The subject check runs last, so a non-money debt with another fault reports that
            // fault first.
            throw new ArgumentException("Пока поддерживаются только денежные долги.", nameof(debt));
        }
    }
}

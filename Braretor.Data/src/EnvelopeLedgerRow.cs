namespace Braretor.Data;

/// <summary>Строка журнала одного конверта; <see cref="Balance"/> — остаток после движения,
/// <see cref="EntryId"/> задан только у ручной записи (её можно править).</summary>
public sealed record EnvelopeLedgerRow(
    DateOnly Date, EnvelopeLedgerKind Kind, string Title, string Comment,
    decimal Amount, decimal Balance, Guid? EntryId = null, string AccountName = "");

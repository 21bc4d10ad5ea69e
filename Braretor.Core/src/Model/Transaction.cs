namespace Braretor.Core.Model;

/// <summary>
/// Тип операции. Определяет, должен ли быть заполнен счёт-получатель,
/// и меняет ли операция баланс.
/// </summary>
public enum TransactionType
{
    /// <summary>Расход: счёт уменьшается на сумму.</summary>
    Expense = 0,
    /// <summary>Доход: счёт увеличивается на сумму.</summary>
    Income = 1,
    /// <summary>Перевод между счетами: списание с одного, зачисление на другой.
    /// Категория не применяется. Если счета различаются по валюте,
    /// зачисляемая сумма вводится отдельно.</summary>
    Transfer = 2,
    /// <summary>Корректировка остатка: изменение на знаковую сумму Amount.
    /// Категория и получатель не применяются.</summary>
    BalanceAdjustment = 3,
    /// <summary>Долговое поступление на счёт.</summary>
    DebtIn = 4,
    /// <summary>Долговое списание со счёта.</summary>
    DebtOut = 5,
}

/// <summary>
/// Производные свойства типов операции: долговые и направление денежного потока.
/// </summary>
public static class TransactionTypes
{
    /// <summary>Долговые операции: DebtIn и DebtOut.</summary>
    public static bool IsDebt(this TransactionType type) => type is
        TransactionType.DebtIn or
        TransactionType.DebtOut;

    /// <summary>Операции, увеличивающие остаток счёта.</summary>
    public static bool IsMoneyIn(TransactionType type) =>
        type is TransactionType.Income or TransactionType.DebtIn;

    /// <summary>
    /// Transfer and BalanceAdjustment fall into neither direction; their effect depends on the
    /// account side or the sign of Amount.
    /// </summary>
    public static bool IsMoneyOut(TransactionType type) =>
        type is TransactionType.Expense or TransactionType.DebtOut;
}

/// <summary>
/// Операция — факт денежного потока. ToAccountId — счёт только у перевода.
/// </summary>
public sealed class Transaction
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required TransactionType Type { get; set; }
    /// <summary>Момент операции в UTC.</summary>
    public required DateTime DateUtc { get; set; }
    public required Guid AccountId { get; set; }
    /// <summary>Сумма операции положительна; при Type == BalanceAdjustment — со знаком.</summary>
    public required decimal Amount { get; set; }
    /// <summary>Эквивалент Amount в базовой валюте по курсу на DateUtc — для отчётов и
    /// бюджетов.</summary>
    public decimal BaseAmount { get; set; }
    /// <summary>Счёт назначения перевода: обязан быть задан при Type == Transfer и
    /// отличаться от AccountId.</summary>
    public Guid? ToAccountId { get; set; }
    /// <summary>Зачисляемая сумма при различии валют переводных счетов.</summary>
    public decimal? ToAmount { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>Конверт.</summary>
    public Guid? EnvelopeId { get; set; }
    /// <summary>Контрагент.</summary>
    public Guid? CounterpartyId { get; set; }
    /// <summary>Долг: обязателен у долговой операции и недопустим у прочих.</summary>
    public Guid? DebtId { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Defaults to true, so a new operation counts as posted unless it is set otherwise.
    /// </summary>
    public bool IsPosted { get; set; } = true;
    /// <summary>Части операции: при непустом списке Amount равен сумме Amount частей.</summary>
    public List<TransactionSplit> Splits { get; } = [];
    /// <summary>Метки: id существующих меток.</summary>
    public List<Guid> TagIds { get; } = [];
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>Момент последнего изменения.</summary>
    public DateTime ModifiedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Ordering key for operations that share the same DateUtc.
    /// </summary>
    public int IntradayOrder { get; set; }
}

/// <summary>
/// Часть операции: категория и сумма.
/// </summary>
public sealed class TransactionSplit
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid CategoryId { get; set; }
    public required decimal Amount { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Простые проверки операции, которые не зависят от состояния БД.
/// </summary>
public static class TransactionRules
{
    /// <summary>
    /// Checks only fields of the operation itself; whether the referenced accounts, debt or tags
    /// exist is not checked.
    /// </summary>
    public static void Validate(Transaction t)
    {
        ArgumentNullException.ThrowIfNull(t);

        // Корректировка остатка: ненулевая знаковая сумма, без категории и получателя.
        if (t.Type == TransactionType.BalanceAdjustment)
        {
            // Zero is rejected here, while any nonzero sign is allowed, for example −150 lowers
            // the balance.
            if (t.Amount == 0)
                throw new ArgumentException("Фиксация остатка не меняет баланс.", nameof(t));
            if (t.CategoryId is not null || t.Splits.Count > 0 || t.ToAccountId is not null || t.ToAmount is not null)
                throw new ArgumentException("Фиксация остатка не категоризируется и не имеет получателя.", nameof(t));
            if (t.DebtId is not null)
                throw new ArgumentException("Ссылка на долг допустима только у долговой операции.", nameof(t));
            // Returning early skips the transfer and split checks below.
            return;
        }

        // For all other types the sign lives in Type, so Amount stays positive.
        if (t.Amount <= 0)
            throw new ArgumentException("Сумма операции должна быть больше нуля.", nameof(t));

        // A debt operation gets no category, but its ToAccountId is still checked below like any
        // non-transfer.
        if (TransactionTypes.IsDebt(t.Type))
        {
            if (t.DebtId is null)
                throw new ArgumentException("Долговая операция должна ссылаться на долг.", nameof(t));
            if (t.CategoryId is not null || t.Splits.Count > 0)
                throw new ArgumentException("Долговая операция не категоризируется.", nameof(t));
        }
        else if (t.DebtId is not null)
        {
            throw new ArgumentException("Ссылка на долг допустима только у долговой операции.", nameof(t));
        }

        // Счёт назначения перевода: обязателен, не равен источнику; зачисляемая
        // сумма, если задана, положительна.
        if (t.Type == TransactionType.Transfer)
        {
            if (t.ToAccountId is null)
                throw new ArgumentException("Перевод требует счёт-получатель.", nameof(t));
            // Comparison of Guid? values: a null ToAccountId has already been rejected above.
            if (t.ToAccountId == t.AccountId)
                throw new ArgumentException("Счёт-получатель перевода должен отличаться от источника.", nameof(t));
            // A null ToAmount passes; only a set value of zero or less is rejected.
            if (t.ToAmount is <= 0)
                throw new ArgumentException("Зачисляемая сумма перевода должна быть больше нуля.", nameof(t));
            if (t.CategoryId is not null || t.Splits.Count > 0)
                throw new ArgumentException("Перевод не категоризируется.", nameof(t));
        }
        else if (t.ToAccountId is not null || t.ToAmount is not null)
        {
            throw new ArgumentException("Счёт-получатель допустим только для перевода.", nameof(t));
        }

        // Splits are only possible for Expense and Income, since the other types reject them
        // above.
        if (t.Splits.Count > 0)
        {
            // Checked before the sum so that a positive and a negative part cannot cancel out, for
            // example 150 + (−50) = 100.
            if (t.Splits.Any(s => s.Amount <= 0))
                throw new ArgumentException("Каждая часть split должна быть больше нуля.", nameof(t));
            var splitTotal = t.Splits.Sum(s => s.Amount);
            // Exact decimal comparison: 33.33 + 33.33 + 33.33 = 99.99 fails against an Amount of
            // 100.
            if (splitTotal != t.Amount)
                throw new ArgumentException(
                    $"Сумма частей split ({splitTotal}) должна равняться сумме операции ({t.Amount}) — FR-2b.",
                    nameof(t));
        }
    }
}

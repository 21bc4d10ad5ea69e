using Microsoft.Data.Sqlite;

using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Data;

// Статус долга (погашено/осталось) считается здесь по операциям-погашениям. Тип операций выдачи и
// погашения задаётся по направлению долга.
public sealed class DebtService
{
    private readonly BookSession _session;

    /// <summary>
    /// All reads and writes go through this session, including its base currency and rates.
    /// </summary>
    public DebtService(BookSession session) => _session = session;

    // Статус одного долга по сумме его операций-погашений.
    public DebtStatus? GetStatus(Guid debtId)
    {
        var debt = _session.Debts.GetDebt(debtId);
        return debt is null ? null : Status(debt, PartyNames(), RepaidByDebt());
    }

    // Список долгов с процентом погашения; по умолчанию — все, можно только открытые или по одному контрагенту.
    public List<DebtStatus> GetStatuses(Guid? partyId = null, bool openOnly = false)
    {
        var partyNames = PartyNames();
        var repaid = RepaidByDebt();
        var list = _session.Debts.GetDebts(partyId).Select(d => Status(d, partyNames, repaid));
        if (openOnly) list = list.Where(d => !d.IsSettled);
        return list.ToList();
    }

    // Отчёт за период [from; toExclusive): долги на конец периода с учётом погашений до конца периода,
    // новые долги периода и погашения внутри периода.
    public DebtReport Report(DateOnly from, DateOnly toExclusive)
    {
        var partyNames = PartyNames();
        var repayments = _session.Debts.Repayments();
        // Only repayments dated before the period end count toward settlement, so a debt repaid
        // later still shows as open in this report.
        var repaidBeforeEnd = RepaidByDebt(repayments.Where(r => r.Date < toExclusive).ToList());
        var debts = _session.Debts.GetDebts().Where(d => d.Date < toExclusive).Select(d => Status(d, partyNames, repaidBeforeEnd)).ToList();

        var repaidWithinPeriod = new Dictionary<Guid, decimal>();
        // Repayments are summed in base currency only; the debt-currency amount and currency are
        // not needed for the period totals.
        foreach (var (debtId, date, _, baseAmount, _) in repayments)
        {
            if (date < from || date >= toExclusive) continue;
            repaidWithinPeriod[debtId] = repaidWithinPeriod.GetValueOrDefault(debtId) + baseAmount;
        }

        // Долг попадает в отчёт, если он создан в периоде, по нему были погашения в периоде
        // или он не погашен на конец периода.
        var usable = debts.Where(d => repaidWithinPeriod.ContainsKey(d.Debt.Id) || d.Debt.Date >= from || !d.IsSettled).ToList();
        return new DebtReport(
            debts.Where(d => d.Debt.Date >= from).OrderByDescending(d => d.Debt.Date).ToList(),
            Money(usable.Where(d => d.Debt.Direction == DebtDirection.Lent).Sum(d => d.Debt.BaseAmount)),
            Money(usable.Where(d => d.Debt.Direction == DebtDirection.Borrowed).Sum(d => d.Debt.BaseAmount)),
            Money(debts.Where(d => d.Debt.Direction == DebtDirection.Lent).Sum(d => repaidWithinPeriod.GetValueOrDefault(d.Debt.Id))),
            Money(debts.Where(d => d.Debt.Direction == DebtDirection.Borrowed).Sum(d => repaidWithinPeriod.GetValueOrDefault(d.Debt.Id))),
            Money(debts.Where(d => d.Debt.Direction == DebtDirection.Lent && !d.IsSettled).Sum(d => d.RemainingBase)),
            Money(debts.Where(d => d.Debt.Direction == DebtDirection.Borrowed && !d.IsSettled).Sum(d => d.RemainingBase)));
    }

    // Тип операции погашения по направлению долга.
    public static TransactionType RepaymentType(DebtDirection direction) =>
        direction == DebtDirection.Lent ? TransactionType.DebtIn : TransactionType.DebtOut;

    // Тип операции выдачи/получения долга по направлению долга.
    public static TransactionType OriginType(DebtDirection direction) =>
        direction == DebtDirection.Lent ? TransactionType.DebtOut : TransactionType.DebtIn;

    // Открывает долг: добавляет строку долга и операцию-выдачу/получение, соединив их двусторонней ссылкой.
    // Тип операции должен соответствовать направлению долга; если операцию сохранить не удалось, долг удаляется.
    public Debt OpenDebt(Debt debt, Transaction origin)
    {
        ArgumentNullException.ThrowIfNull(debt);
        ArgumentNullException.ThrowIfNull(origin);
        // The origin runs opposite to the repayment type: a lent debt starts with a DebtOut
        // operation and is repaid with DebtIn.
        if (origin.Type != OriginType(debt.Direction))
            throw new ArgumentException("Тип операции не соответствует направлению долга.", nameof(origin));

        // Both ids are set before either insert, so the stored rows already point at each other.
        debt.OriginTransactionId = origin.Id;
        origin.DebtId = debt.Id;

        _session.Debts.AddDebt(debt);
        try
        {
            _session.Transactions.Add(origin);
        }
        catch
        {
            // Undoing the debt row keeps a debt from existing without its origin operation; the
            // original exception is rethrown.
            _session.Debts.DeleteDebt(debt.Id);
            throw;
        }
        return debt;
    }

    // Добавляет погашение долга, подставляя верный тип операции по направлению долга.
    public Transaction Repay(Guid debtId, Transaction repayment)
    {
        ArgumentNullException.ThrowIfNull(repayment);
        var debt = _session.Debts.GetDebt(debtId) ?? throw new InvalidOperationException("Долг не найден.");
        // The caller's type is overwritten so a repayment can never carry a type that disagrees
        // with the debt direction.
        repayment.Type = RepaymentType(debt.Direction);
        repayment.DebtId = debt.Id;
        _session.Transactions.Add(repayment);
        return repayment;
    }

    // Удаляет долг вместе со всеми связанными с ним операциями; прочие операции не трогаются.
    public void DeleteDebt(Guid debtId)
    {
        // Связанные операции ищутся по всему учёту; лимит поднят, чтобы не пропустить долг с многолетней историей.
        foreach (var transaction in _session.Transactions.Query(new TransactionFilter { Limit = int.MaxValue }))
        {
            // The origin operation also carries this DebtId, so it is deleted together with the
            // repayments.
            if (transaction.DebtId == debtId)
                _session.Transactions.Delete(transaction.Id);
        }
        // The debt row goes last, after every operation that references it.
        _session.Debts.DeleteDebt(debtId);
    }

    /// <summary>
    /// The true argument is passed so parties hidden from other lists still resolve to names; an
    /// unknown party shows as "—".
    /// </summary>
    private Dictionary<Guid, string> PartyNames() => _session.Debts.GetParties(true).ToDictionary(p => p.Id, p => p.Name);

    // Погашения суммируются в валюте долга и в базовой валюте; погашение в другой валюте переводится
    // в валюту долга по курсу на дату погашения.
    private Dictionary<Guid, (decimal Repaid, decimal BaseRepaid)> RepaidByDebt(
        List<(Guid DebtId, DateOnly Date, decimal Amount, decimal BaseAmount, string CurrencyCode)>? repayments = null)
    {
        repayments ??= _session.Debts.Repayments();
        var currencies = _session.Debts.GetDebts().ToDictionary(d => d.Id, d => d.CurrencyCode);
        var result = new Dictionary<Guid, (decimal Repaid, decimal BaseRepaid)>();
        foreach (var (debtId, date, amount, baseAmount, repaymentCurrency) in repayments)
        {
            // A repayment whose debt is not in the list is treated as if the debt were in the base
            // currency.
            var debtCurrency = currencies.GetValueOrDefault(debtId, _session.BaseCurrencyCode);
            // When the repayment is in the debt's currency its amount counts directly; otherwise
            // the base amount is converted back into the debt currency, so the repaid share still
            // compares with debt.Amount.
            var repaidInDebtCurrency = repaymentCurrency == debtCurrency ? amount : ForeignBaseAmount(baseAmount, debtCurrency, date);
            var current = result.GetValueOrDefault(debtId);
            result[debtId] = (current.Repaid + repaidInDebtCurrency, current.BaseRepaid + baseAmount);
        }
        return result;
    }

    private decimal ForeignBaseAmount(decimal baseAmount, string currencyCode, DateOnly date)
    {
        if (currencyCode == _session.BaseCurrencyCode) return baseAmount;
        var rate = _session.Rates.GetForConversion(currencyCode, date)?.RateToBase;
        // A missing or non-positive rate falls back to the base amount unchanged rather than
        // dividing by zero. Example: base 9000 at rate 90 gives 100 in the debt currency.
        return rate is > 0m ? baseAmount / rate.Value : baseAmount;
    }

    private DebtStatus Status(Debt d, Dictionary<Guid, string> partyNames, Dictionary<Guid, (decimal Repaid, decimal BaseRepaid)> repaid)
    {
        var (amount, baseRepaid) = repaid.GetValueOrDefault(d.Id);
        var digits = CurrencyInfo.Get(d.CurrencyCode).MinorUnits;
        var repaidAmount = MoneyMath.Round(amount, digits);
        // Remaining is clamped at zero, so overpayment never shows a negative balance; rounding
        // uses the debt currency's minor units.
        var remaining = MoneyMath.Round(Math.Max(0m, d.Amount - repaidAmount), digits);
        return new DebtStatus(
            d,
            partyNames.GetValueOrDefault(d.PartyId, "—"),
            repaidAmount,
            remaining,
            Money(baseRepaid),
            Money(Math.Max(0m, d.BaseAmount - baseRepaid)));
    }

    /// <summary>
    /// Base-currency amounts are rounded to the base currency's minor units.
    /// </summary>
    private decimal Money(decimal value) => MoneyMath.Round(value, CurrencyInfo.Get(_session.BaseCurrencyCode).MinorUnits);
}

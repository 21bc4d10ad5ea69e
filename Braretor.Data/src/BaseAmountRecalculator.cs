using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>
/// Пересчёт BaseAmount всех операций. Нужен после изменения курсов:
/// операции кэшируют сумму в базовой валюте, посчитанную по курсу на
/// момент записи; курс, залитый после записи, иначе так и оставит суммы
/// старыми.
/// </summary>
public sealed class BaseAmountRecalculator
{
    private readonly BookSession _session;

    public BaseAmountRecalculator(BookSession session)
    {
        _session = session;
    }

    /// <summary>Правит только расходящиеся операции; возвращает их число.</summary>
    public int Recalculate()
    {
        // Archived accounts are included so their older transactions are recalculated too. A
        // transaction whose account is not found is skipped.
        var accounts = _session.Accounts.GetAll(includeArchived: true).ToDictionary(a => a.Id);
        var changed = 0;
        // Limit = int.MaxValue fetches every transaction in a single pass.
        foreach (var transaction in _session.Transactions.Query(new TransactionFilter { Limit = int.MaxValue }))
        {
            if (!accounts.TryGetValue(transaction.AccountId, out var account)) continue;
            decimal expected;
            // An instrument account holds units, valued by the instrument's price.
            if (account.IsInstrumentDenominated)
                expected = new AccountValuationService(_session).ValueBaseOn(account, transaction.Amount, DateOnly.FromDateTime(transaction.DateUtc));
            else if (account.CurrencyCode == _session.BaseCurrencyCode)
                expected = transaction.Amount;
            else
            {
                var rate = _session.Rates.GetForConversion(account.CurrencyCode, DateOnly.FromDateTime(transaction.DateUtc));
                // The rate is looked up for the UTC date of the transaction. When no rate exists,
                // BaseAmount falls back to the raw Amount.
                expected = rate is null ? transaction.Amount : MoneyMath.Round(transaction.Amount * rate.RateToBase, _session.BaseCurrencyCode);
            }
            // Only rows whose value differs are written, so a second run right after the first
            // returns 0.
            if (expected == transaction.BaseAmount) continue;
            transaction.BaseAmount = expected;
            _session.Transactions.Update(transaction);
            changed++;
        }
        return changed;
    }
}

using System.Globalization;
using Braretor.Core;
using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>Строка списка счетов: остаток в валюте счёта или в единицах его инструмента.</summary>
public sealed class AccountRowViewModel
{
    public AccountRowViewModel(Account account, decimal balance, string typeLabel, Instrument? instrument, string? valueHint)
    {
        Id = account.Id;
        Name = account.Name;
        IsArchived = account.IsArchived;
        TypeLabel = typeLabel;
        ValueHint = valueHint;
        BalanceText = instrument is not null
            ? balance.ToString("N" + instrument.QuantityDecimals, CultureInfo.CurrentCulture) + " "
              + (string.IsNullOrWhiteSpace(instrument.Symbol) ? instrument.Name : instrument.Symbol)
            : balance.ToString("N" + CurrencyInfo.Get(account.CurrencyCode).MinorUnits, CultureInfo.CurrentCulture)
              + " " + account.CurrencyCode;
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool IsArchived { get; }
    public string TypeLabel { get; }
    public string BalanceText { get; }

    /// <summary>Оценка в учётной валюте («≈ …») или подсказка о недостающем курсе.</summary>
    public string? ValueHint { get; }

    /// <summary>Заголовок группы над первой строкой группы.</summary>
    public string? GroupHeader { get; set; }
}

using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// One account entry in an account picker, optionally shown under a
/// display name other than the account's own.
/// </summary>
public sealed partial class AccountOption : ViewModelBase
{
    private string? _displayName;

    public AccountOption(Account account, string balanceText, string? displayName = null)
    {
        _displayName = displayName;
        Account = account;
        _balanceText = balanceText;
    }

    public Account Account { get; }
    public Guid Id => Account.Id;
    /// <summary>
    /// A null display name falls back to the account's own name; an empty string still overrides
    /// it.
    /// </summary>
    public string Name => _displayName ?? Account.DisplayName;
    public string CurrencyCode => Account.CurrencyCode;

    /// <summary>
    /// The toolkit generates a BalanceText property that raises change notifications; the
    /// constructor sets the field directly, so no notification fires then.
    /// </summary>
    [ObservableProperty]
    private string _balanceText;

    public override string ToString() => Name;
}

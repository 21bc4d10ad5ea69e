/*
 * Backs the asset register page: a list of assets with their current value and a base-currency
 * total, a form for adding or editing one asset, and a revaluation block with a valuation log for
 * the selected asset. Every command validates the form, writes through the session's asset
 * repository and then calls Reload. Reload rebuilds the rows, the total and the asset picker, then
 * refreshes the valuations. Which asset is being edited lives only in _editing, so NotifyEditing
 * has to run after it changes for the header and button text to update.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Controls;

namespace Braretor.Desktop.ViewModels;

/// <summary>Реестр имущества с протоколом переоценок.</summary>
public partial class AssetsViewModel : ViewModelBase
{
    private readonly BookSession _session;
    private readonly ObservableCollection<AssetRowViewModel> _rows = [];
    private readonly ObservableCollection<AssetOption> _assetOptions = [];
    private readonly ObservableCollection<ValuationRowViewModel> _valuations = [];
    /// <summary>
    /// The asset loaded by Edit; null means Save adds a new asset instead of updating one.
    /// </summary>
    private Asset? _editing;

    public override string PageTitle => "Имущество";
    public override string PageSubtitle => "«Конвертики Капитал»";

    public AssetsViewModel(BookSession session)
    {
        _session = session;
        // Assigns the backing field directly, so the form starts in the base currency before the
        // first Reload. CancelEdit never resets it, so the last chosen currency carries over to
        // the next new asset.
        _formCurrency = CurrencyInfo.Get(session.BaseCurrencyCode);
        Reload();
    }

    public IReadOnlyCollection<CurrencyInfo> Currencies => CurrencyInfo.All;
    public ObservableCollection<AssetRowViewModel> Rows => _rows;
    public ObservableCollection<AssetOption> AssetOptions => _assetOptions;
    public ObservableCollection<ValuationRowViewModel> Valuations => _valuations;

    [ObservableProperty] private bool _showArchived;
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private string? _error;

    // ---- форма объекта ---------------------------------------------------
    [ObservableProperty] private string _formName = "";
    [ObservableProperty] private string _formCategory = "";
    [ObservableProperty] private CurrencyInfo _formCurrency;
    [ObservableProperty] private string _formPurchasePrice = "";
    [ObservableProperty] private DateTimeOffset? _formPurchaseDate;
    [ObservableProperty] private string _formLocation = "";
    [ObservableProperty] private string _formAttributes = "";

    // ---- блок «Переоценка» -----------------------------------------------
    [ObservableProperty] private AssetOption? _revalueAsset;
    [ObservableProperty] private DateTimeOffset? _revalueDate = DateTimeOffset.Now;
    [ObservableProperty] private string _revalueValue = "";
    [ObservableProperty] private string _revalueComment = "";

    public bool IsEditing => _editing is not null;
    public string FormHeader => IsEditing ? "Изменение объекта" : "Новый объект";
    public string SaveLabel => Shortcuts.WithCommit(IsEditing ? "Сохранить" : "Добавить");

    // ---- команды ---------------------------------------------------------

    [RelayCommand]
    private void Save()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(FormName))
        {
            Error = "Укажите название объекта.";
            return;
        }

        decimal? purchasePrice = null;
        if (!string.IsNullOrWhiteSpace(FormPurchasePrice))
        {
            // An empty price is allowed and stored as null, but text that is entered must parse
            // and must not be negative.
            if (!TryParseAmount(FormPurchasePrice, out var p) || p < 0)
            {
                Error = "Цена приобретения — неотрицательное число.";
                return;
            }
            purchasePrice = MoneyMath.Round(p, FormCurrency.Code);
        }

        try
        {
            // Carries Id, CreatedAtUtc, IsArchived and Note over from the asset being edited,
            // because the form has no fields for them; a new asset gets a fresh Guid and the
            // current UTC time.
            var asset = new Asset
            {
                Id = _editing?.Id ?? Guid.NewGuid(),
                CreatedAtUtc = _editing?.CreatedAtUtc ?? DateTime.UtcNow,
                Name = FormName.Trim(),
                Category = string.IsNullOrWhiteSpace(FormCategory) ? null : FormCategory.Trim(),
                CurrencyCode = FormCurrency.Code,
                PurchasePrice = purchasePrice,
                PurchaseDate = FormPurchaseDate is null ? null : DateOnly.FromDateTime(FormPurchaseDate.Value.Date),
                Location = string.IsNullOrWhiteSpace(FormLocation) ? null : FormLocation.Trim(),
                Attributes = string.IsNullOrWhiteSpace(FormAttributes) ? null : FormAttributes.Trim(),
                IsArchived = _editing?.IsArchived ?? false,
                Note = _editing?.Note,
            };
            if (IsEditing)
                _session.Assets.Update(asset);
            else
                _session.Assets.Add(asset);

            // Clears the form before Reload, so the next Save adds a new asset rather than
            // updating this one again.
            CancelEdit();
            Reload();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void Edit(AssetRowViewModel row)
    {
        // Includes archived assets because archived rows can be shown and edited. If the asset is
        // no longer there, the form is left unchanged.
        var asset = _session.Assets.GetAll(includeArchived: true).FirstOrDefault(a => a.Id == row.Id);
        if (asset is null) return;

        _editing = asset;
        FormName = asset.Name;
        FormCategory = asset.Category ?? "";
        FormCurrency = CurrencyInfo.Get(asset.CurrencyCode);
        // Uses the invariant culture so TryParseAmount can read the text back unchanged, for
        // example 1500.5.
        FormPurchasePrice = asset.PurchasePrice?.ToString(CultureInfo.InvariantCulture) ?? "";
        FormPurchaseDate = asset.PurchaseDate is { } pd ? new DateTimeOffset(pd.ToDateTime(TimeOnly.MinValue)) : null;
        FormLocation = asset.Location ?? "";
        FormAttributes = asset.Attributes ?? "";
        NotifyEditing();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        _editing = null;
        FormName = "";
        FormCategory = "";
        FormPurchasePrice = "";
        FormPurchaseDate = null;
        FormLocation = "";
        FormAttributes = "";
        Error = null;
        NotifyEditing();
    }

    [RelayCommand]
    private void ToggleArchive(AssetRowViewModel row)
    {
        _session.Assets.SetArchived(row.Id, !row.IsArchived);
        // Leaves edit mode if the edited asset is affected; otherwise a later Save would write
        // back the archive flag captured when editing began.
        if (_editing?.Id == row.Id) CancelEdit();
        Reload();
    }

    [RelayCommand]
    private void Delete(AssetRowViewModel row)
    {
        _session.Assets.Delete(row.Id);
        // Leaves edit mode if the edited asset was removed, so Save does not Update an asset that
        // no longer exists.
        if (_editing?.Id == row.Id) CancelEdit();
        Reload();
    }

    [RelayCommand]
    private void Revalue()
    {
        Error = null;
        if (RevalueAsset is null)
        {
            Error = "Выберите объект для переоценки.";
            return;
        }
        if (!TryParseAmount(RevalueValue, out var val) || val < 0)
        {
            Error = "Оценочная стоимость — неотрицательное число.";
            return;
        }

        try
        {
            // Without a chosen date the valuation is dated today. On success the chosen asset and
            // date are kept, so several values can be entered in a row.
            _session.Assets.UpsertValuation(
                RevalueAsset.Id,
                new AssetValuation(DateOnly.FromDateTime((RevalueDate ?? DateTimeOffset.Now).Date),
                    val,
                    string.IsNullOrWhiteSpace(RevalueComment) ? null : RevalueComment.Trim()));

            RevalueValue = "";
            RevalueComment = "";
            Reload();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteValuation(ValuationRowViewModel row)
    {
        if (RevalueAsset is null) return;
        // Rows in Valuations always belong to RevalueAsset, and each row is identified by its
        // date.
        _session.Assets.DeleteValuation(RevalueAsset.Id, row.Date);
        Reload();
    }

    partial void OnShowArchivedChanged(bool value) => Reload();
    partial void OnRevalueAssetChanged(AssetOption? value) => LoadValuations();

    public void Reload()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var all = _session.Assets.GetAll(includeArchived: ShowArchived);

        Rows.Clear();
        var total = 0m;
        foreach (var a in all)
        {
            // Null means no value is available, which shows as "нет оценки" and leaves the asset
            // out of the total.
            var value = _session.Assets.ValueOn(a, today);
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(a.Category)) bits.Add(a.Category);
            if (!string.IsNullOrEmpty(a.Location)) bits.Add(a.Location);

            // With a limit of one, only the first valuation returned is used to label the row. If
            // there is none, the row is labelled as priced by purchase price when one is set.
            var last = _session.Assets.GetValuations(a.Id, 1).FirstOrDefault();
            if (last is not null)
                bits.Add($"оценка от {last.Date:dd.MM.yyyy}");
            else if (a.PurchasePrice is not null)
                bits.Add("по цене покупки");

            Rows.Add(new AssetRowViewModel(
                a.Id,
                a.Name,
                string.Join(" • ", bits),
                value is null ? "нет оценки" : Fmt(value.Value, a.CurrencyCode),
                a.IsArchived));

            // Владение — в базовую валюту по актуальному курсу (приближённо).
            if (!a.IsArchived && value is { } v)
            {
                // Archived assets are not counted. A foreign-currency value is multiplied by its
                // latest rate, for example 100 at a rate of 90 adds 9000 to the base total. When
                // no rate exists, the amount is added unconverted.
                var rate = a.CurrencyCode == _session.BaseCurrencyCode
                    ? 1m
                    : _session.Rates.GetLatest(a.CurrencyCode)?.RateToBase ?? 1m;
                total += v * rate;
            }
        }
        TotalText = $"Итого имущество: {Fmt(MoneyMath.Round(total, _session.BaseCurrencyCode), _session.BaseCurrencyCode)}";

        // Records the selected id before clearing the options, so the same asset stays selected
        // after the rebuild. If it is gone or archived, the first active asset is chosen.
        var keepSelection = RevalueAsset?.Id;
        AssetOptions.Clear();
        foreach (var a in all.Where(a => !a.IsArchived))
            AssetOptions.Add(new AssetOption(a.Id, a.Name));
        RevalueAsset = AssetOptions.FirstOrDefault(a => a.Id == keepSelection) ?? AssetOptions.FirstOrDefault();

        // The generated RevalueAsset setter only calls OnRevalueAssetChanged when the value
        // differs, so the valuations are loaded again here to show changes just written.
        LoadValuations();
    }

    private void LoadValuations()
    {
        Valuations.Clear();
        if (RevalueAsset is null) return;

        // Values are shown in the asset's own currency, falling back to the base currency if the
        // asset is not found. At most 20 entries are listed.
        var cur = _session.Assets.GetAll(includeArchived: true).FirstOrDefault(a => a.Id == RevalueAsset.Id)?.CurrencyCode
                  ?? _session.BaseCurrencyCode;
        foreach (var v in _session.Assets.GetValuations(RevalueAsset.Id, 20))
            Valuations.Add(new ValuationRowViewModel(v.Date, v.Date.ToString("dd.MM.yyyy"), Fmt(v.Value, cur), v.Comment));
    }

    /// <summary>Режим формы + строка подсказки меняются вместе.</summary>
    private void NotifyEditing()
    {
        // These properties are computed from _editing, which is not observable, so they need
        // explicit notifications.
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(FormHeader));
        OnPropertyChanged(nameof(SaveLabel));
    }

    /// <summary>
    /// The format string uses the currency's minor units, so in en-US 1234.5 with two minor units
    /// gives 1,234.50 followed by the code.
    /// </summary>
    private static string Fmt(decimal value, string code)
        => value.ToString("N" + CurrencyInfo.Get(code).MinorUnits, CultureInfo.CurrentCulture) + " " + code;

    /// <summary>
    /// Accepts either decimal separator and spaced thousands: "1 234,50" becomes "1234.50" and
    /// parses as 1234.50.
    /// </summary>
    private static bool TryParseAmount(string text, out decimal value)
        => decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'),
            NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}

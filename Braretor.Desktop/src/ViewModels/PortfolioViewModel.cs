/*
 * Drives the portfolio page from a BookSession and a PortfolioService. It turns the service's
 * overview for today into position rows, a totals line, the header value and allocation bars. It
 * also fills instrument pickers and a short recent-trades list. Commands create instruments,
 * change quantity precision, add or delete trades and toggle archiving. Input problems are
 * reported through Error rather than thrown. Each change that succeeds ends in Reload, which
 * rebuilds every collection and restores picker selections by instrument id.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;

namespace Braretor.Desktop.ViewModels;

public partial class PortfolioViewModel : ViewModelBase
{

    private readonly BookSession _session;
    private readonly PortfolioService _portfolio;
    /// <summary>
    /// Plain backing field with no change notification; Reload sets it and then calls
    /// NotifyPageHeaderChanged so the header picks up the new value.
    /// </summary>
    private string portfolioValueText = string.Empty;

    public override string PageTitle => "Портфель";

    public override string PageSubtitle => "«Конвертики Капитал»";

    public override string PageValueLabel => "стоимость";

    public override string PageValueText => PortfolioValueText;

    public string PortfolioValueText
    {
        get => portfolioValueText;
        private set => portfolioValueText = value;
    }

    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private bool hasPositions;

    [ObservableProperty]
    private CurrencyInfo newCurrency;

    [ObservableProperty]
    private InstrumentKindOption newKind;

    /// <summary>
    /// Starting value of NewDecimals, and the value it returns to after an instrument is created.
    /// </summary>
    private const string DefaultDecimals = "4";

    [ObservableProperty]
    private InstrumentOption? precisionInstrument;

    [ObservableProperty]
    private InstrumentOption? tradeInstrument;

    [ObservableProperty]
    private TradeKindOption selectedTradeKind;

    [ObservableProperty]
    private AllocationDimensionOption selectedAllocation;

    /// <summary>
    /// Writing the generated fields directly, rather than the properties, keeps the change handlers
    /// from running before the collections exist. Reload then fills everything and picks the first
    /// instruments through the properties.
    /// </summary>
    public PortfolioViewModel(BookSession session)
    {
        _session = session;
        _portfolio = new PortfolioService(session);
        newCurrency = CurrencyInfo.Get(session.BaseCurrencyCode);
        newKind = KindOptions[0];
        selectedTradeKind = TradeKindOptions[0];
        selectedAllocation = AllocationDimensions[0];
        Reload();
    }

    public IReadOnlyCollection<CurrencyInfo> Currencies => CurrencyInfo.All;
    /// <summary>
    /// Also serves as the label table for DimensionKey and MapRow, which look kinds up with First.
    /// Every InstrumentKind that can reach this view needs an entry here, or that lookup throws.
    /// </summary>
    public IReadOnlyList<InstrumentKindOption> KindOptions { get; } = new[]
    {
        new InstrumentKindOption(InstrumentKind.Stock, "Акции"),
        new InstrumentKindOption(InstrumentKind.Bond, "Облигации"),
        new InstrumentKindOption(InstrumentKind.Etf, "ETF"),
        new InstrumentKindOption(InstrumentKind.Fund, "Паи"),
        new InstrumentKindOption(InstrumentKind.Crypto, "Крипто"),
        new InstrumentKindOption(InstrumentKind.Metal, "Металлы"),
        new InstrumentKindOption(InstrumentKind.Currency, "Валюта"),
        new InstrumentKindOption(InstrumentKind.Other, "Другое")
    };

    /// <summary>
    /// ReloadRecentTrades looks labels up here with First, so each TradeKind in stored trades needs
    /// an entry.
    /// </summary>
    public IReadOnlyList<TradeKindOption> TradeKindOptions { get; } = new[]
    {
        new TradeKindOption(TradeKind.Buy, "Покупка"),
        new TradeKindOption(TradeKind.Sell, "Продажа"),
        new TradeKindOption(TradeKind.Dividend, "Дивиденд/купон"),
        new TradeKindOption(TradeKind.Fee, "Комиссия")
    };

    public ObservableCollection<PositionRowViewModel> Rows { get; } = [];
    public ObservableCollection<DashboardBarRow> Allocation { get; } = [];

    [ObservableProperty]
    private string newName = "";

    [ObservableProperty]
    private string newSymbol = "";

    [ObservableProperty]
    private string newSector = "";

    [ObservableProperty]
    private string newDecimals = DefaultDecimals;

    [ObservableProperty]
    private string precisionDecimals = "";

    [ObservableProperty]
    private string? precisionInfo;

    public ObservableCollection<InstrumentOption> InstrumentOptions { get; } = [];
    public ObservableCollection<TradeRowViewModel> RecentTrades { get; } = [];

    /// <summary>
    /// AddTrade falls back to the current moment when the date picker is cleared to null.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? tradeDate = DateTimeOffset.Now;

    [ObservableProperty]
    private string tradeQuantity = "";

    [ObservableProperty]
    private string tradePrice = "";

    [ObservableProperty]
    private string tradeAmount = "";

    [ObservableProperty]
    private string tradeFee = "";

    [RelayCommand]
    private void CreateInstrument()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(NewName)) { Error = "Укажите название инструмента."; return; }
        // TryInt writes its own error message, so this only returns.
        if (!TryInt(NewDecimals, out var decimals)) return;
        try
        {
            // A blank symbol is stored as null, otherwise trimmed and upper-cased; a blank sector
            // is also stored as null. The form is cleared only after Add succeeds, so a failed add
            // keeps the user's input.
            _session.Instruments.Add(new Instrument
            {
                Name = NewName.Trim(),
                Symbol = string.IsNullOrWhiteSpace(NewSymbol) ? null : NewSymbol.Trim().ToUpperInvariant(),
                CurrencyCode = NewCurrency.Code,
                Kind = NewKind.Value,
                QuantityDecimals = decimals,
                Sector = string.IsNullOrWhiteSpace(NewSector) ? null : NewSector.Trim()
            });
            NewName = "";
            NewSymbol = "";
            NewSector = "";
            NewDecimals = DefaultDecimals;
            Reload();
        }
        catch (Exception ex) { Error = ex.Message; }
    }

    /// <summary>
    /// Shows the stored precision of the newly picked instrument as text. An id no longer found
    /// shows "0", and no selection shows an empty box.
    /// </summary>
    partial void OnPrecisionInstrumentChanged(InstrumentOption? value)
    {
        PrecisionInfo = null;
        PrecisionDecimals = value != null
            ? (_session.Instruments.GetById(value.Id)?.QuantityDecimals ?? 0)
                .ToString(CultureInfo.InvariantCulture)
            : "";
    }

    [RelayCommand]
    private void SavePrecision()
    {
        Error = null;
        PrecisionInfo = null;
        if (PrecisionInstrument is not { } option) { Error = "Выберите инструмент."; return; }
        if (!TryInt(PrecisionDecimals, out var decimals)) return;

        var instrument = _session.Instruments.GetById(option.Id);
        if (instrument == null) { Error = "Инструмент не найден."; return; }
        var previous = instrument.QuantityDecimals;
        // Saving an unchanged value only reports that nothing changed and skips the update and
        // Reload.
        if (previous == decimals) { PrecisionInfo = "Точность не изменилась."; return; }

        instrument.QuantityDecimals = decimals;
        _session.Instruments.Update(instrument);
        // Lowering precision, say from 4 to 2, leaves stored quantities as entered; the message
        // tells the user they are rounded only when displayed.
        PrecisionInfo = decimals < previous
            ? $"Точность уменьшена до {decimals}. Ранее введённые количества сохранены как есть — " +
              "в списках они округляются только при показе."
            : $"Точность увеличена до {decimals}.";
        Reload();
    }

    /// <summary>
    /// Accepts trimmed invariant integers from 0 to 8 inclusive: " 3 " passes, "9" and "-1" fail,
    /// and null fails because TryParse gets null. On failure it sets the shared precision error,
    /// which both callers rely on.
    /// </summary>
    private bool TryInt(string value, out int result)
    {
        if (int.TryParse(value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
            && result is >= 0 and <= 8)
        {
            return true;
        }
        Error = "Точность — целое число от 0 до 8 знаков.";
        return false;
    }

    /// <summary>
    /// Buy and Sell trades take quantity and price; Dividend and Fee take only an amount.
    /// </summary>
    public bool IsQuantityTrade
        => SelectedTradeKind.Value is TradeKind.Buy or TradeKind.Sell;

    /// <summary>
    /// Raises IsQuantityTrade's change so the view can switch between the quantity/price fields and
    /// the amount field.
    /// </summary>
    partial void OnSelectedTradeKindChanged(TradeKindOption value)
        => OnPropertyChanged(nameof(IsQuantityTrade));

    [RelayCommand]
    private void AddTrade()
    {
        Error = null;
        if (TradeInstrument == null) { Error = "Выберите инструмент."; return; }
        var trade = new Trade
        {
            InstrumentId = TradeInstrument.Id,
            Kind = SelectedTradeKind.Value,
            Date = DateOnly.FromDateTime((TradeDate ?? DateTimeOffset.Now).Date)
        };
        if (IsQuantityTrade)
        {
            if (!TryDecimal(TradeQuantity, out var quantity) || quantity <= 0)
            { Error = "Количество — положительное число."; return; }
            if (!TryDecimal(TradePrice, out var price) || price < 0)
            { Error = "Цена — неотрицательное число."; return; }
            trade.Quantity = quantity;
            trade.Price = price;
            // For quantity trades the amount is derived, e.g. 10 × 125.5 = 1255. Zero price is
            // allowed, zero quantity is not.
            trade.Amount = quantity * price;
        }
        else
        {
            if (!TryDecimal(TradeAmount, out var amount) || amount <= 0)
            { Error = "Сумма — положительное число."; return; }
            trade.Amount = amount;
        }
        // The fee is optional: a blank box leaves Fee unset, and a value that is present must
        // parse and be non-negative.
        if (!string.IsNullOrWhiteSpace(TradeFee))
        {
            if (!TryDecimal(TradeFee, out var fee) || fee < 0)
            { Error = "Комиссия — неотрицательное число."; return; }
            trade.Fee = fee;
        }
        // Only the number fields are cleared on success; the instrument, trade kind and date stay
        // for the next entry.
        try
        {
            _portfolio.AddTrade(trade);
            TradeQuantity = "";
            TradePrice = "";
            TradeAmount = "";
            TradeFee = "";
            Reload();
        }
        catch (InvalidOperationException ex) { Error = ex.Message; }
        catch (Exception ex) { Error = ex.Message; }
    }

    [RelayCommand]
    private void DeleteTrade(TradeRowViewModel row)
    {
        _session.Trades.Delete(row.Id);
        Reload();
    }

    [RelayCommand]
    private void ToggleArchive(PositionRowViewModel row)
    {
        // Uses the GetAll(true) list rather than GetById, and returns quietly when no instrument
        // has that id.
        var instrument = _session.Instruments.GetAll(true).FirstOrDefault(i => i.Id == row.InstrumentId);
        if (instrument == null) return;
        _session.Instruments.SetArchived(instrument.Id, !instrument.IsArchived);
        Reload();
    }

    /// <summary>
    /// Runs in a fixed order: position rows, totals, header, allocation, instrument options,
    /// restored selections, recent trades.
    /// </summary>
    public void Reload()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var overview = _portfolio.GetOverview(today);

        Rows.Clear();
        foreach (var position in overview.Positions)
            Rows.Add(MapRow(position));

        HasPositions = Rows.Count > 0;
        TotalText =
            $"Стоимость: {Money(overview.TotalValueBase)} • " +
            $"нереализованный: {Signed(overview.TotalUnrealizedBase)} • " +
            $"реализованный с дивидендами: {Signed(overview.TotalRealizedBase)}";
        PortfolioValueText = Money(overview.TotalValueBase);
        NotifyPageHeaderChanged();
        ReloadAllocation(overview);

        // The selected id is taken before the options are cleared. The same instrument is then
        // reselected by id, or the first one if it is gone, or null if the list is empty.
        var selectedTradeInstrument = TradeInstrument?.Id;
        InstrumentOptions.Clear();
        foreach (var instrument in _session.Instruments.GetAll())
        {
            InstrumentOptions.Add(new InstrumentOption(
                instrument.Id,
                instrument.Symbol == null
                    ? instrument.Name
                    : instrument.Name + " (" + instrument.Symbol + ")"));
        }
        TradeInstrument = InstrumentOptions.FirstOrDefault(i => i.Id == selectedTradeInstrument)
                          ?? InstrumentOptions.FirstOrDefault();

        var selectedPrecision = PrecisionInstrument?.Id;
        PrecisionInstrument = InstrumentOptions.FirstOrDefault(i => i.Id == selectedPrecision)
                              ?? InstrumentOptions.FirstOrDefault();

        // Called here as well as from OnTradeInstrumentChanged, so the list refreshes even when
        // the reassignment above raises no change.
        ReloadRecentTrades();
    }

    public IReadOnlyList<AllocationDimensionOption> AllocationDimensions { get; } = new[]
    {
        new AllocationDimensionOption(AllocationDimension.Kind, "По классам"),
        new AllocationDimensionOption(AllocationDimension.Currency, "По валютам"),
        new AllocationDimensionOption(AllocationDimension.Sector, "По секторам")
    };

    /// <summary>
    /// A new grouping rebuilds the whole page, not just the allocation bars.
    /// </summary>
    partial void OnSelectedAllocationChanged(AllocationDimensionOption value) => Reload();

    /// <summary>
    /// Only positions with positive base-currency value count, and shares are taken of their sum.
    /// With 60,000 in stocks and 40,000 in bonds, the bars read 60% and 40% with fractions 0.6 and
    /// 0.4, largest first. With no positive value the list stays empty, which also avoids a divide
    /// by zero.
    /// </summary>
    private void ReloadAllocation(PortfolioOverview overview)
    {
        Allocation.Clear();
        var valued = overview.Positions.Where(p => p.MarketValueBase > 0).ToList();
        var totalValue = valued.Sum(p => p.MarketValueBase);
        if (totalValue <= 0) return;

        var buckets = valued
            .GroupBy(p => DimensionKey(p.Instrument))
            .Select(group => (Label: group.Key, Value: group.Sum(p => p.MarketValueBase)))
            .OrderByDescending(b => b.Value);
        foreach (var (label, value) in buckets)
        {
            var share = (double)(value / totalValue);
            Allocation.Add(new DashboardBarRow(
                label,
                $"{Money(value)} • {share:P0}",
                Math.Clamp(share, 0, 1),
                Palette.AccentMid));
        }
    }

    /// <summary>
    /// Groups by currency code, by sector (blank ones share one bucket), or by default by the
    /// Russian kind label.
    /// </summary>
    private string DimensionKey(Instrument instrument) => SelectedAllocation.Value switch
    {
        AllocationDimension.Currency => instrument.CurrencyCode,
        AllocationDimension.Sector => string.IsNullOrWhiteSpace(instrument.Sector)
            ? "Без сектора" : instrument.Sector!,
        _ => KindOptions.First(k => k.Value == instrument.Kind).Label
    };

    partial void OnTradeInstrumentChanged(InstrumentOption? value) => ReloadRecentTrades();

    /// <summary>
    /// Shows at most the five newest trades of the selected instrument, by trade date and then by
    /// creation time. Buy and Sell rows show quantity × price; the other kinds show only the
    /// amount.
    /// </summary>
    private void ReloadRecentTrades()
    {
        RecentTrades.Clear();
        if (TradeInstrument == null) return;
        var trades = _session.Trades.GetByInstrument(TradeInstrument.Id)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.CreatedAtUtc)
            .Take(5);
        foreach (var trade in trades)
        {
            var label = TradeKindOptions.First(k => k.Value == trade.Kind).Label;
            var detail = trade.Kind is TradeKind.Buy or TradeKind.Sell
                ? $"{trade.Date:dd.MM.yy} {label}: {trade.Quantity:0.######} × {trade.Price:0.####}"
                : $"{trade.Date:dd.MM.yy} {label}: {trade.Amount:0.##}";
            RecentTrades.Add(new TradeRowViewModel(trade.Id, detail));
        }
    }

    /// <summary>
    /// The subtitle lists symbol, kind and, only while units are held, quantity, average cost and
    /// the last price or a no-price note. Value shows the instrument currency with the base amount
    /// in brackets, or a dash without a market value.
    /// </summary>
    private PositionRowViewModel MapRow(PortfolioPosition position)
    {
        var kind = KindOptions.First(k => k.Value == position.Instrument.Kind).Label;
        var sub = new List<string> { kind };
        if (position.Instrument.Symbol != null) sub.Insert(0, position.Instrument.Symbol);
        if (position.Summary.Quantity > 0)
        {
            sub.Add($"{position.Summary.Quantity:0.######} шт × ср. {position.Summary.AverageCost:0.####}");
            sub.Add(position.LastPrice == null
                ? "нет курса"
                : $"курс {position.LastPrice:0.####} от {position.LastPriceDate:dd.MM.yyyy}");
        }

        var value = position.MarketValue == null
            ? "—"
            : Money(position.MarketValue.Value, position.Instrument.CurrencyCode) +
              $" ({Money(position.MarketValueBase)})";
        var result = new List<string>();
        if (position.UnrealizedPnL is { } unrealized && position.Summary.Quantity > 0)
            result.Add("нереализ. " + Signed(unrealized, position.Instrument.CurrencyCode));
        // Realized result includes dividends, so a fully sold position still shows its outcome.
        var realized = position.Summary.RealizedPnL + position.Summary.Dividends;
        if (realized != 0)
            result.Add("реализ. " + Signed(realized, position.Instrument.CurrencyCode));
        // Unrealized P&L decides the colour when present, otherwise the realized total; zero
        // counts as positive.
        var pnlForColor = position.UnrealizedPnL ?? realized;
        // XIRR is hidden when its magnitude exceeds 5, i.e. 500%, so 0.123 shows as 12.3% and 7
        // shows nothing.
        var xirr = position.Xirr != null && Math.Abs(position.Xirr.Value) <= 5
            ? $"XIRR {position.Xirr:P1}"
            : null;
        return new PositionRowViewModel(
            position.Instrument.Id,
            position.Instrument.Name,
            string.Join(" • ", sub),
            value,
            result.Count > 0 ? string.Join(" • ", result) : "",
            pnlForColor < 0 ? Palette.Negative : Palette.Positive,
            xirr);
    }

    private string DimensionKey(PortfolioPosition position) => DimensionKey(position.Instrument);

    private string Money(decimal value) => Money(value, _session.BaseCurrencyCode);

    /// <summary>
    /// Uses as many decimals as the currency's minor units, with current-culture grouping. Under
    /// en-US, 1234.5 with two minor units gives "1,234.50 USD".
    /// </summary>
    private static string Money(decimal value, string code)
    {
        var info = CurrencyInfo.Get(code);
        return value.ToString("N" + info.MinorUnits, CultureInfo.CurrentCulture) + " " + code;
    }

    private string Signed(decimal value) => Signed(value, _session.BaseCurrencyCode);

    /// <summary>
    /// Prefixes the typographic minus sign U+2212, not a hyphen, to the absolute value; zero gets
    /// "+".
    /// </summary>
    private static string Signed(decimal value, string code)
        => (value >= 0 ? "+" : "−") + Money(Math.Abs(value), code);

    /// <summary>
    /// Drops spaces and turns commas into dots before parsing invariantly, so "1 234,56" becomes
    /// 1234.56. A comma used as a thousands separator, as in "1,234.5", becomes a second dot and
    /// fails.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value)
        => decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}

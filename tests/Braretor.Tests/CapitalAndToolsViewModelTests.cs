/*
 * View model tests for the portfolio, assets, loan calculator and settings screens; all but the
 * calculator run against a fresh book session. Inputs are typed in as strings the way a user would
 * enter them, and then commands are executed. The tests read the formatted texts, error messages
 * and stored records, so the helpers here rebuild the expected "N2" amounts in the current
 * culture. Each screen is checked on a valid path with worked amounts and on wrong input that must
 * store nothing.
 */
using System.Globalization;
using Braretor.Core;
using Braretor.Core.Model;
using Braretor.Data;
using Braretor.Desktop.Services;
using Braretor.Desktop.ViewModels;

namespace Braretor.Tests;

public class PortfolioViewModelTests
{
    /// <summary>
    /// Money is written with two decimals in the current culture, followed by the currency code.
    /// </summary>
    private static string Rub(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " RUB";

    private static PortfolioViewModel WithInstrument(BookSession s)
    {
        var vm = new PortfolioViewModel(s) { NewName = "Сбербанк", NewSymbol = "sber", NewSector = "Финансы" };
        vm.CreateInstrumentCommand.Execute(null);
        return vm;
    }

    [Fact]
    public void BuyPricedPositionShowsValueResultXirrSellBeyondHeldRefusedDividendAndAllocation()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = WithInstrument(s);
        var id = Assert.Single(vm.InstrumentOptions).Id;
        // The label joins the name with the symbol, which was typed as "sber" and comes out
        // upper-cased.
        Assert.Equal("Сбербанк (SBER)", vm.TradeInstrument!.Label);

        // A buy of 10 at 250 with a fee of 1 costs 2501. Dating it a year back gives XIRR a span
        // of time to work with.
        vm.TradeDate = DateTimeOffset.Now.AddDays(-365);
        vm.TradeQuantity = "10"; vm.TradePrice = "250"; vm.TradeFee = "1";
        vm.AddTradeCommand.Execute(null);
        Assert.Null(vm.Error);
        // A price of 300 today makes the value 10 × 300 = 3000 and the unrealised result 3000 −
        // 2501 = 499, so the fee counts in the cost.
        s.Instruments.UpsertRate(id, new InstrumentRate(DateOnly.FromDateTime(DateTime.Today), 300));
        vm.Reload();

        var row = Assert.Single(vm.Rows);
        Assert.StartsWith(Rub(3000), row.ValueText);
        Assert.Contains("нереализ. +" + Rub(499), row.ResultText);
        Assert.Equal("Brush.Positive", row.ResultColor);
        Assert.StartsWith("XIRR", row.XirrText);
        Assert.Equal(Rub(3000), vm.PageValueText);
        // As of 400 days ago, before the trade date, the position holds nothing, because trades
        // after the overview date are left out.
        var before = new PortfolioService(s).GetOverview(DateOnly.FromDateTime(DateTime.Today.AddDays(-400)));
        Assert.Equal(0m, before.Positions.Single().Summary.Quantity);

        // Selling 11 when 10 are held is refused. The error says the amount is exceeded, no trade
        // is stored, and the typed quantity is kept.
        vm.TradeQuantity = "11"; vm.TradePrice = "300";
        vm.SelectedTradeKind = vm.TradeKindOptions.Single(k => k.Value == TradeKind.Sell);
        vm.AddTradeCommand.Execute(null);
        Assert.Contains("превышает", vm.Error);
        Assert.Single(s.Trades.GetByInstrument(id));
        Assert.Equal("11", vm.TradeQuantity);

        // A dividend of 50 needs only an amount. It is shown as realised income and becomes the
        // second recent trade.
        vm.SelectedTradeKind = vm.TradeKindOptions.Single(k => k.Value == TradeKind.Dividend);
        vm.TradeAmount = "50";
        vm.AddTradeCommand.Execute(null);
        Assert.Null(vm.Error);
        Assert.Contains("реализ. +" + Rub(50), vm.Rows[0].ResultText);
        Assert.Equal(2, vm.RecentTrades.Count);

        // With a single instrument, every allocation dimension shows one bar holding the whole
        // fraction 1. The bar is labelled Акции by default, Финансы by sector and RUB by currency.
        var bar = Assert.Single(vm.Allocation);
        Assert.Equal(("Акции", 1d), (bar.Label, bar.Fraction));
        vm.SelectedAllocation = vm.AllocationDimensions.Single(d => d.Value == AllocationDimension.Sector);
        Assert.Equal("Финансы", Assert.Single(vm.Allocation).Label);
        vm.SelectedAllocation = vm.AllocationDimensions.Single(d => d.Value == AllocationDimension.Currency);
        Assert.Equal("RUB", Assert.Single(vm.Allocation).Label);

        // RecentTrades[0] is the dividend, since deleting it leaves the buy as the only stored
        // trade.
        vm.DeleteTradeCommand.Execute(vm.RecentTrades[0]);
        Assert.Single(s.Trades.GetByInstrument(id));
        // Once archived, the only instrument drops out of Rows.
        vm.ToggleArchiveCommand.Execute(vm.Rows[0]);
        Assert.Empty(vm.Rows);
    }

    [Fact]
    public void WrongInputGivesMessagesAndStoresNothing()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new PortfolioViewModel(s);
        // Each of these fails before anything is stored: an empty name, a trade with no
        // instrument, and precision 9.
        vm.CreateInstrumentCommand.Execute(null);
        Assert.Equal("Укажите название инструмента.", vm.Error);
        vm.AddTradeCommand.Execute(null);
        Assert.Equal("Выберите инструмент.", vm.Error);
        vm.NewName = "Фонд"; vm.NewDecimals = "9";
        vm.CreateInstrumentCommand.Execute(null);
        Assert.StartsWith("Точность", vm.Error);
        Assert.Empty(s.Instruments.GetAll());

        vm = WithInstrument(s);
        // Trade checks: a zero quantity is refused, then a negative fee. For a Fee trade, the
        // empty amount is checked instead.
        vm.TradeQuantity = "0"; vm.TradePrice = "1";
        vm.AddTradeCommand.Execute(null);
        Assert.StartsWith("Количество", vm.Error);
        vm.TradeQuantity = "1"; vm.TradeFee = "-1";
        vm.AddTradeCommand.Execute(null);
        Assert.StartsWith("Комиссия", vm.Error);
        vm.SelectedTradeKind = vm.TradeKindOptions.Single(k => k.Value == TradeKind.Fee);
        vm.AddTradeCommand.Execute(null);
        Assert.StartsWith("Сумма", vm.Error);
        Assert.Empty(s.Trades.GetByInstrument(vm.TradeInstrument!.Id));

        // Precision 2 is stored. Saving the same value again changes nothing and reports that.
        vm.PrecisionDecimals = "2";
        vm.SavePrecisionCommand.Execute(null);
        Assert.Equal(2, s.Instruments.GetById(vm.PrecisionInstrument!.Id)!.QuantityDecimals);
        vm.SavePrecisionCommand.Execute(null);
        Assert.Equal("Точность не изменилась.", vm.PrecisionInfo);
    }
}

public class AssetsViewModelTests
{
    private static string Fmt(decimal value, string code) => value.ToString("N2", CultureInfo.CurrentCulture) + " " + code;

    [Fact]
    public void AssetRevaluedTotalledInBaseCurrencyAndArchived()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var today = DateOnly.FromDateTime(DateTime.Today);
        // USD at 90 to base today turns the car's 10 000 USD into 900 000 RUB in the total.
        s.Rates.Upsert(new ExchangeRate { CurrencyCode = "USD", Date = today, RateToBase = 90m });
        // The price is typed with spaces between digit groups and is still accepted.
        var vm = new AssetsViewModel(s)
        {
            FormName = "Квартира", FormPurchasePrice = "5 000 000", FormPurchaseDate = DateTimeOffset.Now.AddDays(-10),
        };
        vm.SaveCommand.Execute(null);
        vm.FormName = "Машина"; vm.FormCurrency = CurrencyInfo.Get("USD"); vm.FormPurchasePrice = "10000";
        vm.FormPurchaseDate = DateTimeOffset.Now.AddDays(-10);
        vm.SaveCommand.Execute(null);
        Assert.Null(vm.Error);
        // 5 000 000 + 10 000 × 90 = 5 900 000 in the base currency.
        Assert.Equal("Итого имущество: " + Fmt(5_900_000, "RUB"), vm.TotalText);

        vm.RevalueAsset = vm.AssetOptions.Single(a => a.Name == "Квартира");
        vm.RevalueValue = "6000000"; vm.RevalueComment = "оценщик";
        vm.RevalueCommand.Execute(null);
        var valuation = Assert.Single(vm.Valuations);
        Assert.Equal((Fmt(6_000_000, "RUB"), "оценщик"), (valuation.ValueText, valuation.Comment));
        // The latest valuation replaces the purchase price in the total: 6 000 000 + 900 000 = 6
        // 900 000.
        Assert.Equal("Итого имущество: " + Fmt(6_900_000, "RUB"), vm.TotalText);

        vm.ToggleArchiveCommand.Execute(vm.Rows.Single(r => r.Name == "Квартира"));
        // An archived asset drops out of the total, leaving 900 000, and out of the revaluation
        // choices. ShowArchived brings its row back, flagged as archived.
        Assert.Equal("Итого имущество: " + Fmt(900_000, "RUB"), vm.TotalText);
        Assert.Equal("Машина", Assert.Single(vm.AssetOptions).Name);
        vm.ShowArchived = true;
        Assert.True(vm.Rows.Single(r => r.Name == "Квартира").IsArchived);

        vm.EditCommand.Execute(vm.Rows.Single(r => r.Name == "Машина"));
        Assert.True(vm.IsEditing);
        vm.FormName = "Автомобиль";
        vm.SaveCommand.Execute(null);
        // Saving while editing updates the existing asset: the count stays at 2 and the row takes
        // the new name.
        Assert.Equal(2, s.Assets.GetAll(includeArchived: true).Count);
        Assert.Contains(vm.Rows, r => r.Name == "Автомобиль");
    }

    [Fact]
    public void WrongInputGivesMessages()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var vm = new AssetsViewModel(s);
        vm.SaveCommand.Execute(null);
        // The name is checked first, then a negative price. Revaluing without a chosen asset is
        // refused separately.
        Assert.Equal("Укажите название объекта.", vm.Error);
        vm.FormName = "Дача"; vm.FormPurchasePrice = "-1";
        vm.SaveCommand.Execute(null);
        Assert.StartsWith("Цена приобретения", vm.Error);
        vm.RevalueCommand.Execute(null);
        Assert.Equal("Выберите объект для переоценки.", vm.Error);
        vm.FormPurchasePrice = "";
        vm.SaveCommand.Execute(null);
        // An empty price is allowed; the asset is then shown with no valuation.
        Assert.Equal("нет оценки", Assert.Single(vm.Rows).ValueText);
        vm.RevalueValue = "много";
        vm.RevalueCommand.Execute(null);
        // A value that cannot be parsed is refused, and no valuation is stored.
        Assert.StartsWith("Оценочная стоимость", vm.Error);
        Assert.Empty(vm.Valuations);
    }
}

public class LoanCalculatorViewModelTests
{
    /// <summary>
    /// Runs a loan of 1 000 000 at 12% a year over 24 months, with an optional early payment in
    /// month 6. It then checks rules every schedule must keep. Principal plus early repayments add
    /// up to the amount, the last balance is zero, and each Payment is exactly interest plus
    /// principal, so EarlyRepayment is never part of Payment.
    /// </summary>
    private static LoanCalculatorViewModel Loan(LoanPaymentType type, string early = "", EarlyRepaymentStrategy strategy = default)
    {
        var vm = new LoanCalculatorViewModel { Amount = "1 000 000", AnnualRate = "12", TermMonths = "24", EarlyAmount = early, EarlyMonth = "6" };
        vm.SelectedType = vm.TypeOptions.Single(o => o.Value == type);
        vm.SelectedStrategy = vm.StrategyOptions.Single(o => o.Value == strategy);
        vm.CalculateCommand.Execute(null);
        Assert.Null(vm.Error);
        Assert.True(vm.HasResult);
        Assert.Equal(1_000_000m, vm.Schedule.Sum(r => r.Principal + r.EarlyRepayment));
        Assert.Equal(0m, vm.Schedule[^1].Balance);
        Assert.All(vm.Schedule, r => Assert.Equal(r.Payment, r.Interest + r.Principal));
        return vm;
    }

    [Fact]
    public void AnnuityAndDifferentiatedSchedules()
    {
        var annuity = Loan(LoanPaymentType.Annuity);
        Assert.Equal(24, annuity.Schedule.Count);
        // Annuity: at 1% a month the payment is 1 000 000 × 0.01 / (1 − 1.01^−24) ≈ 47 073.47. The
        // last month is left out of the check.
        Assert.All(annuity.Schedule.SkipLast(1), r => Assert.Equal(47_073.47m, r.Payment));
        // Interest in the first month: 1 000 000 × 1% = 10 000.
        Assert.Equal(10_000m, annuity.Schedule[0].Interest);
        var annuityInterest = annuity.Schedule.Sum(r => r.Interest);
        // The overpayment text is the total interest formatted as "N2".
        Assert.Equal(annuityInterest.ToString("N2", CultureInfo.CurrentCulture), annuity.OverpaymentText);

        var differentiated = Loan(LoanPaymentType.Differentiated);
        Assert.Equal(24, differentiated.Schedule.Count);
        // Differentiated: equal principal of 1 000 000 / 24 ≈ 41 666.67 plus 10 000 interest makes
        // 51 666.67 in month one. Payments then fall, and total interest is lower than with the
        // annuity.
        Assert.Equal(51_666.67m, differentiated.Schedule[0].Payment);
        Assert.True(differentiated.Schedule[^1].Payment < differentiated.Schedule[0].Payment);
        Assert.True(differentiated.Schedule.Sum(r => r.Interest) < annuityInterest);
    }

    [Theory]
    [InlineData(LoanPaymentType.Annuity)]
    [InlineData(LoanPaymentType.Differentiated)]
    public void EarlyRepaymentShortensTermOrLowersPayment(LoanPaymentType type)
    {
        var plain = Loan(type);
        var term = Loan(type, "100000", EarlyRepaymentStrategy.ReduceTerm);
        // Schedule[5] is month 6, where the early payment of 100 000 lands.
        Assert.Equal(100_000m, term.Schedule[5].EarlyRepayment);
        Assert.True(term.Schedule.Count < 24);
        // «Уменьшить срок» оставляет платёж (у дифференцированного — долю тела).
        Func<LoanScheduleRow, decimal> kept = type == LoanPaymentType.Annuity ? r => r.Payment : r => r.Principal;
        // Index 6 is month 7, the first month after the early payment.
        Assert.Equal(kept(plain.Schedule[6]), kept(term.Schedule[6]));
        Assert.Contains("короче", term.TermText);

        var payment = Loan(type, "100000", EarlyRepaymentStrategy.ReducePayment);
        Assert.Equal(24, payment.Schedule.Count);
        // ReducePayment keeps all 24 months but lowers month 7 by more than 4 000. It pays more
        // interest in total than ReduceTerm.
        Assert.True(payment.Schedule[6].Payment < plain.Schedule[6].Payment - 4000);
        Assert.True(payment.Schedule.Sum(r => r.Interest) > term.Schedule.Sum(r => r.Interest));
    }

    [Theory]
    [InlineData("0", "12", "24", "", "Сумма кредита")]
    [InlineData("-5", "12", "24", "", "Сумма кредита")]
    [InlineData("1000", "-1", "24", "", "Ставка")]
    [InlineData("1000", "12", "0", "", "Срок")]
    [InlineData("1000", "12", "24", "0", "Досрочное")]
    [InlineData("1000", "12", "6", "100", "Месяц досрочного погашения — от 1 до 5.")]
    public void WrongInputGivesMessage(string amount, string rate, string term, string early, string message)
    {
        // Each case starts from a valid result. A failed calculation must clear both HasResult and
        // the schedule.
        var vm = Loan(LoanPaymentType.Annuity);
        vm.Amount = amount; vm.AnnualRate = rate; vm.TermMonths = term; vm.EarlyAmount = early;
        vm.CalculateCommand.Execute(null);
        Assert.StartsWith(message, vm.Error);
        Assert.False(vm.HasResult);
        Assert.Empty(vm.Schedule);
    }
}

public class SettingsViewModelTests
{
    [Fact]
    public void SettingsSavedAndReadBack()
    {
        using var book = new TestBook();
        using var s = book.CreateSession();
        var telemetry = new TelemetryService(book.PathOf("telemetry.json"));
        var vm = new SettingsViewModel(s, telemetry);
        // A new book has no category sort stored, and telemetry consent starts out pending.
        Assert.Null(s.Settings.Get(SettingsRepository.CategorySortKey));
        Assert.True(telemetry.IsPending);

        // Each setter saves straight into the book settings or the telemetry service, without a
        // separate save command.
        vm.CategorySort = vm.CategorySortOptions.Single(o => o.Value == CategorySortMode.Alphabetical);
        vm.AccountSort = vm.AccountSortOptions.Single(o => o.Value == AccountSortMode.Balance);
        vm.FilterAccountFirst = false;
        vm.IncludeForeignInstruments = false;
        vm.AutopilotMonths = 6;
        vm.TelemetryAllowed = true;

        Assert.Equal(CategorySortMode.Alphabetical, s.Settings.CategorySort);
        Assert.Equal(AccountSortMode.Balance, s.Settings.AccountSort);
        Assert.False(s.Settings.FilterAccountFirst);
        Assert.False(s.Settings.CapitalIncludeForeignInstruments);
        Assert.Equal(6, new BudgetAutopilot(s).MonthsBack);
        Assert.True(telemetry.IsAllowed);
        Assert.False(s.Settings.PremiumEnabled);

        // A second view model reads every stored value back.
        var again = new SettingsViewModel(s, telemetry);
        Assert.Equal((CategorySortMode.Alphabetical, AccountSortMode.Balance, false, false, 6, true),
            (again.CategorySort.Value, again.AccountSort.Value, again.FilterAccountFirst,
             again.IncludeForeignInstruments, again.AutopilotMonths, again.TelemetryAllowed));
        again.TelemetryAllowed = false;
        // Withdrawing consent leaves it neither allowed nor pending.
        Assert.False(telemetry.IsAllowed || telemetry.IsPending);
        // Without a telemetry service, HasTelemetry is false.
        Assert.False(new SettingsViewModel(s).HasTelemetry);
    }
}

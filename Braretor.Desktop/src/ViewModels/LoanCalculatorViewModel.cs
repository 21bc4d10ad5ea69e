using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Data;
using System.Diagnostics.CodeAnalysis;

namespace Braretor.Desktop.ViewModels;

// ─── Dropdown option types ────────────────────────────────────────────────────
// Simple records that pair a Core enum value with its display label.

/// <summary>
/// Dropdown option: loan amortisation type + label
/// </summary>
public sealed record LoanTypeOption(LoanPaymentType Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated member dump, so a selection list without an item template
    /// shows only the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Dropdown option: early repayment strategy + label
/// </summary>
public sealed record EarlyStrategyOption(EarlyRepaymentStrategy Value, string Label)
{
    /// <summary>
    /// Same override, so the list shows Label rather than the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Строка графика: платёж месяца = проценты + тело; досрочное погашение идёт сверх платежа.
/// Balance — остаток долга после месяца.
/// </summary>
public sealed record LoanScheduleRow(
    int Month, decimal Payment, decimal Interest, decimal Principal, decimal EarlyRepayment, decimal Balance);

/// <summary>
/// Кредитный калькулятор: сумма, годовая ставка, срок, схема погашения и одно досрочное
/// погашение → платёж, переплата и график. Расчёт ничего не сохраняет в книге.
/// </summary>
public sealed partial class LoanCalculatorViewModel : ViewModelBase
{
    /// <summary>Суммы графика — в копейках: каждое значение округляется один раз, MoneyMath.</summary>
    private const int Decimals = 2;

    public override string PageTitle => "Калькулятор";
    public override string PageSubtitle => "кредит: платёж, переплата, график";
    public override string PageCrumb => "Инструменты";

    public IReadOnlyList<LoanTypeOption> TypeOptions { get; } =
    [
        new(LoanPaymentType.Annuity, "Аннуитетный"),
        new(LoanPaymentType.Differentiated, "Дифференцированный"),
    ];

    public IReadOnlyList<EarlyStrategyOption> StrategyOptions { get; } =
    [
        new(EarlyRepaymentStrategy.ReduceTerm, "Уменьшить срок"),
        new(EarlyRepaymentStrategy.ReducePayment, "Уменьшить платёж"),
    ];

    [ObservableProperty] private string _amount = "";
    [ObservableProperty] private string _annualRate = "";
    [ObservableProperty] private string _termMonths = "";
    [ObservableProperty] private LoanTypeOption _selectedType;

    // ---- досрочное погашение (необязательно) ----
    [ObservableProperty] private string _earlyAmount = "";
    [ObservableProperty] private string _earlyMonth = "";
    [ObservableProperty] private EarlyStrategyOption _selectedStrategy;

    // ---- результат ----
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _paymentText = "";
    [ObservableProperty] private string _termText = "";
    [ObservableProperty] private string _overpaymentText = "";
    [ObservableProperty] private string _totalText = "";

    public ObservableCollection<LoanScheduleRow> Schedule { get; } = [];

    public LoanCalculatorViewModel()
    {
        _selectedType = TypeOptions[0];
        _selectedStrategy = StrategyOptions[0];
    }

    [RelayCommand]
    private void Calculate()
    {
        Error = null;
        HasResult = false;
        Schedule.Clear();

        if (!TryDecimal(Amount, out var amount) || amount <= 0)
        { Error = "Сумма кредита — положительное число."; return; }
        if (!TryDecimal(AnnualRate, out var rate) || rate < 0)
        { Error = "Ставка — неотрицательное число процентов годовых."; return; }
        if (!int.TryParse(TermMonths?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var term) || term <= 0)
        { Error = "Срок — целое число месяцев больше нуля."; return; }

        // Пустая сумма досрочного погашения — без досрочного погашения.
        decimal early = 0;
        var earlyMonth = 0;
        if (!string.IsNullOrWhiteSpace(EarlyAmount))
        {
            if (!TryDecimal(EarlyAmount, out early) || early <= 0)
            { Error = "Досрочное погашение — положительное число."; return; }
            if (!int.TryParse(EarlyMonth?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out earlyMonth)
                || earlyMonth < 1 || earlyMonth >= term)
            { Error = $"Месяц досрочного погашения — от 1 до {term - 1}."; return; }
        }

        amount = MoneyMath.Round(amount, Decimals);
        var rows = BuildSchedule(amount, rate / 100m / 12m, term, SelectedType.Value,
            MoneyMath.Round(early, Decimals), earlyMonth, SelectedStrategy.Value);
        foreach (var row in rows) Schedule.Add(row);

        var first = rows[0].Payment;
        PaymentText = SelectedType.Value == LoanPaymentType.Annuity
            ? Fmt(first)
            : $"{Fmt(first)} → {Fmt(rows[^1].Payment)}";
        // «Уменьшить платёж»: показываем новый платёж — первый после досрочного погашения.
        if (earlyMonth > 0 && SelectedStrategy.Value == EarlyRepaymentStrategy.ReducePayment && rows.Count > earlyMonth)
            PaymentText += $"; после досрочного — {Fmt(rows[earlyMonth].Payment)}";
        TermText = rows.Count < term ? $"{rows.Count} мес. (короче на {term - rows.Count})" : $"{rows.Count} мес.";
        var overpayment = rows.Sum(r => r.Interest);
        OverpaymentText = Fmt(overpayment);
        TotalText = Fmt(amount + overpayment);
        HasResult = true;
    }

    /// <summary>
    /// Помесячный график. Проценты месяца — на остаток долга; последний плановый месяц гасит
    /// остаток целиком, так что сумма тела равна сумме кредита до копейки. Досрочное погашение
    /// вносится после платежа своего месяца: «уменьшить срок» оставляет платёж (у
    /// дифференцированного — долю тела), «уменьшить платёж» пересчитывает его на оставшийся срок.
    /// </summary>
    private static List<LoanScheduleRow> BuildSchedule(decimal amount, decimal monthlyRate, int term,
        LoanPaymentType type, decimal early, int earlyMonth, EarlyRepaymentStrategy strategy)
    {
        var rows = new List<LoanScheduleRow>();
        var balance = amount;
        var payment = Annuity(balance, monthlyRate, term);
        var principalPart = MoneyMath.Round(balance / term, Decimals);
        for (var month = 1; balance > 0; month++)
        {
            var interest = MoneyMath.Round(balance * monthlyRate, Decimals);
            var principal = month >= term
                ? balance
                : Math.Min(type == LoanPaymentType.Annuity ? payment - interest : principalPart, balance);
            balance -= principal;

            var extra = 0m;
            if (month == earlyMonth && balance > 0)
            {
                extra = Math.Min(early, balance);
                balance -= extra;
                if (strategy == EarlyRepaymentStrategy.ReducePayment && balance > 0)
                {
                    payment = Annuity(balance, monthlyRate, term - month);
                    principalPart = MoneyMath.Round(balance / (term - month), Decimals);
                }
            }
            rows.Add(new LoanScheduleRow(month, principal + interest, interest, principal, extra, balance));
        }
        return rows;
    }

    /// <summary>
    /// Аннуитетный платёж A·r·(1+r)^n / ((1+r)^n − 1), без ставки — A / n. Степень — в decimal,
    /// без double.
    /// </summary>
    private static decimal Annuity(decimal amount, decimal monthlyRate, int months)
    {
        if (monthlyRate == 0) return MoneyMath.Round(amount / months, Decimals);
        var power = 1m;
        for (var i = 0; i < months; i++) power *= 1 + monthlyRate;
        return MoneyMath.Round(amount * monthlyRate * power / (power - 1), Decimals);
    }

    private static string Fmt(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Пробелы убираются, запятая — десятичная точка: «1 000 000,5».</summary>
    private static bool TryDecimal(string text, out decimal value)
        => decimal.TryParse(text.Trim().Replace(" ", "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}

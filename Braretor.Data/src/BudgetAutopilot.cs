using System.Globalization;
using System.Text.Json;
using Braretor.Core;

namespace Braretor.Data;

/// <summary>
/// Автопилот планирования: черновик месячного плана по конвертам из
/// истории расходов прошлых месяцев.
/// </summary>
/// <remarks>
/// Источники суммы строго в таком порядке: (1) <b>ручная подправка</b>,
/// запомненная при прошлом применении, (2) <b>медиана факта</b> за N
/// прошлых месяцев (медиана устойчива к единичным аномалиям), (3) вклад
/// по целям накопления, если он больше медианы. К (2) и (3) затем
/// применяется поправка на инфляцию.
///
/// <para><see cref="ForecastSpending"/>, <see cref="BuildDraft"/> и
/// <see cref="LastMonthSizes"/> только читают данные.
/// <see cref="Apply"/> и <see cref="RepeatLastMonth"/> записывают нормы,
/// а <see cref="Apply"/> ещё и память ручных подправок.</para>
/// </remarks>
public sealed class BudgetAutopilot
{
    private BookSession _session;

    /// <summary>Сколько прошлых месяцев брать для прогноза (целое, 1–24).</summary>
    public const string MonthsKey = "zbb.autopilot.months";

    /// <summary>Ручные подправки — память автопилота.</summary>
    public const string OverridesKey = "zbb.autopilot.overrides";

    public const int DefaultMonths = 3;

    private readonly EnvelopeService _envelopes;

    public BudgetAutopilot(BookSession session)
    {
        _session = session;
        _envelopes = new EnvelopeService(_session);
    }

    /// <summary>Сколько прошлых месяцев брать для прогноза, 1–24; значение
    /// вне интервала читается как значение по умолчанию.</summary>
    public int MonthsBack
    {
        get
        {
            // A missing, non-numeric or out-of-range setting reads as DefaultMonths. The setter
            // stores any value, so the range is enforced only here.
            if (int.TryParse(_session.Settings.Get(MonthsKey), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24)
            {
                return n;
            }
            return DefaultMonths;
        }
        set => _session.Settings.Set(MonthsKey,
            value.ToString(CultureInfo.InvariantCulture));
    }

    // ---------- чистое ядро: прогноз и факт (только чтение) ----------

    /// <summary>
    /// Прогноз расходов по конвертам: медиана фактов за
    /// <paramref name="monthsBack"/> месяцев строго до текущего. Ничего
    /// не сохраняет и ручные подправки не учитывает.
    /// <para>Окно прогноза <b>обрезается по первому месяцу конверта</b>
    /// (<c>StartDate</c>): месяцы до появления конверта не добавляют в
    /// медиану нулей.</para>
    /// </summary>
    public Dictionary<Guid, decimal> ForecastSpending(DateOnly today, int monthsBack)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(monthsBack, 1);
        // Normalising to the first of the month keeps the window comparisons and AddMonths(-i)
        // working on month starts, whatever day it is today.
        var month = new DateOnly(today.Year, today.Month, 1);
        var spending = MonthlySpending(month, monthsBack);

        var result = new Dictionary<Guid, decimal>();
        foreach (var envelope in _session.Envelopes.GetAll())
        {
            // An envelope that started inside the window contributes fewer facts. One that started
            // this month has none, so its median is 0.
            var firstMonth = new DateOnly(envelope.StartDate.Year, envelope.StartDate.Month, 1);
            var factsInWindow = new List<decimal>(monthsBack);
            // Starting at i = 1 leaves out the current month. With monthsBack = 3 in March, the
            // window is February, January and December.
            for (var i = 1; i <= monthsBack; i++)
            {
                var m = month.AddMonths(-i);
                if (m < firstMonth)
                {
                    continue;
                }
                // A month with no spending still counts as 0 here, so one empty month among three
                // can pull the median down.
                factsInWindow.Add(spending.GetValueOrDefault((envelope.Id, m.Year, m.Month)));
            }
            result[envelope.Id] = Median(factsInWindow);
        }
        return result;
    }

    /// <summary>Расходы за <c>monthsBack</c> прошлых месяцев строго до
    /// <paramref name="month"/>, просуммированные по (конверт, год, месяц).</summary>
    private Dictionary<(Guid, int, int), decimal> MonthlySpending(DateOnly month, int monthsBack)
    {
        var windowStart = month.AddMonths(-monthsBack);
        var result = new Dictionary<(Guid, int, int), decimal>();
        foreach (var (envelopeId, spentOn, baseAmount, _) in
                 _envelopes.GetEnvelopeSpending(null, windowStart, null))
        {
            // Anything from the current month onward is dropped, so the totals cover only the
            // months before `month`.
            if (spentOn >= month)
            {
                continue;
            }
            var key = (envelopeId, spentOn.Year, spentOn.Month);
            // Several spendings in the same envelope and month add up to one monthly fact.
            result[key] = result.GetValueOrDefault(key) + baseAmount;
        }
        return result;
    }

    // ---------- композиция черновика: память + прогноз + цели ----------

    /// <summary>
    /// Черновик месяца по конвертам: ручная подправка
    /// (если есть) → медиана факта → вклад по целям накопления (если
    /// больше), затем поправка на инфляцию. Отрицательная сумма
    /// становится нулём, итог округляется по учётной валюте.
    /// </summary>
    public List<AutopilotLine> BuildDraft(DateOnly today, int monthsBack,
        decimal inflationPercent = 0m)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(monthsBack, 1);
        var overview = _envelopes.GetOverview(today);
        var overrides = LoadOverrides();

        var month = new DateOnly(today.Year, today.Month, 1);
        var spending = MonthlySpending(month, monthsBack);

        var rows = new List<AutopilotLine>();
        foreach (var status in overview.Envelopes)
        {
            var envelopeId = status.Envelope.Id;
            decimal amount;
            AutopilotSource src;
            // A remembered override replaces both the median and the savings target and is not
            // adjusted for inflation.
            if (overrides.TryGetValue(envelopeId, out var fixedAmount))
            {
                amount = fixedAmount;
                src = AutopilotSource.ManualMemory;
            }
            else
            {
                var firstMonth = new DateOnly(status.Envelope.StartDate.Year,
                    status.Envelope.StartDate.Month, 1);
                var factsInWindow = new List<decimal>(monthsBack);
                for (var i = 1; i <= monthsBack; i++)
                {
                    var m = month.AddMonths(-i);
                    if (m < firstMonth)
                    {
                        continue;
                    }
                    factsInWindow.Add(spending.GetValueOrDefault(
                        (envelopeId, m.Year, m.Month)));
                }
                amount = Median(factsInWindow);
                src = AutopilotSource.Median;
                // Вклад по целям накопления берётся, если он больше медианы.
                if (status.RecommendedMonthly is { } recommended
                    && recommended > amount)
                {
                    amount = recommended;
                    src = AutopilotSource.SavingTarget;
                }
                // Inflation applies to whichever of the median and the target won. For example,
                // 10000 at 5 % gives 10500.
                amount *= 1 + inflationPercent / 100m;
            }
            // The clamp also covers a stored negative override and an inflation percent below
            // -100.
            if (amount < 0)
            {
                amount = 0;
            }
            // Rounding comes last, so inflation is applied to the unrounded median.
            rows.Add(new AutopilotLine(envelopeId, status.CategoryName,
                Round(amount), src));
        }
        return rows;
    }

    /// <summary>
    /// Память ручных подправок из настроек (JSON конверт→сумма). Нет
    /// записи или битый JSON — пустая память.
    /// </summary>
    private Dictionary<Guid, decimal> LoadOverrides()
    {
        var raw = _session.Settings.Get(OverridesKey);
        if (raw is null)
        {
            return new Dictionary<Guid, decimal>();
        }
        try
        {
            // A stored JSON "null" deserializes to null and is treated like a missing entry.
            return JsonSerializer.Deserialize<Dictionary<Guid, decimal>>(raw)
                   ?? new Dictionary<Guid, decimal>();
        }
        catch (JsonException)
        {
            return new Dictionary<Guid, decimal>();
        }
    }

    /// <summary>Сохранить память ручных подправок в настройки.</summary>
    private void SaveOverrides(Dictionary<Guid, decimal> overrides)
    {
        _session.Settings.Set(OverridesKey,
            JsonSerializer.Serialize(overrides));
    }

    /// <summary>Медиана списка; пустой — 0 (в отличие от среднего, не
    /// сдвигается единичными аномалиями).</summary>
    private static decimal Median(List<decimal> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }
        // Sort reorders the caller's list in place. Examples: {100, 900, 200} gives 200, and {100,
        // 200, 300, 1000} gives (200 + 300) / 2 = 250.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) / 2;
    }

    /// <summary>Округление суммы по правилам учётной валюты книги.</summary>
    private decimal Round(decimal amount)
    {
        return MoneyMath.Round(amount, _session.BaseCurrencyCode);
    }

    // ---------- применение: след факта (вызывает UI) ----------

    /// <summary>
    /// Применить черновик: в норму уходят только строки с положительной
    /// суммой (ноль не очищает уже заданную норму).
    /// <para>После записи норм строки, чья сумма отличается от прогноза,
    /// запоминаются как ручные подправки; строки, совпавшие с прогнозом,
    /// память не трогают. Возвращает число записанных норм.</para>
    /// </summary>
    public int Apply(IReadOnlyList<AutopilotApplyLine> lines, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var written = 0;
        // Lines with zero or negative amounts are skipped, so they leave an existing plan for this
        // month as it was.
        foreach (var line in lines.Where(candidate => candidate.Amount > 0))
        {
            _envelopes.SetMonthlyPlan(line.EnvelopeId, today.Year, today.Month,
                line.Amount, true);
            written++;
        }
        var overrides = LoadOverrides();
        // Every line is checked here, including those skipped above. A zero amount that differs
        // from its forecast is remembered as a 0 override.
        foreach (var line in lines)
        {
            // A line that matches its forecast does not remove an override remembered earlier for
            // the same envelope.
            if (line.Amount != line.Forecast)
            {
                // Сумма отличается от прогноза — запоминаем как подправку.
                overrides[line.EnvelopeId] = line.Amount;
            }
        }
        // The overrides are saved even when nothing changed, which rewrites the stored JSON.
        SaveOverrides(overrides);
        return written;
    }

    // ---------- «как в прошлом месяце»: чистый снимок + подстановка ----------

    /// <summary>
    /// Предыдущий календарный месяц → словарь конверт→сумма. Нулевые
    /// суммы исключены. Ничего не сохраняет.
    /// </summary>
    public Dictionary<Guid, decimal> LastMonthSizes(DateOnly today)
    {
        // Taking the first of the month before AddMonths(-1) makes January step back to December
        // of the previous year.
        var lastMonth = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        var sizes = new Dictionary<Guid, decimal>();
        foreach (var (envelopeId, amount) in
                 _envelopes.SizesForMonth(lastMonth.Year, lastMonth.Month))
        {
            if (amount > 0)
            {
                sizes[envelopeId] = amount;
            }
        }
        return sizes;
    }

    /// <summary>
    /// Подставить в план текущего месяца суммы прошлого для существующих
    /// конвертов. Возвращает число подставленных норм.
    /// </summary>
    public int RepeatLastMonth(DateOnly today)
    {
        // Amounts left over from envelopes that no longer exist are skipped rather than written.
        var envelopeIds = _session.Envelopes.GetAll()
            .Select(envelope => envelope.Id)
            .ToHashSet();
        var count = 0;
        foreach (var (envelopeId, amount) in LastMonthSizes(today))
        {
            if (envelopeIds.Contains(envelopeId))
            {
                _envelopes.SetMonthlyPlan(envelopeId, today.Year, today.Month,
                    amount, true);
                count++;
            }
        }
        return count;
    }
}

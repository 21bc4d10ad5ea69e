namespace Braretor.Data;

using Braretor.Core;
using Braretor.Core.Model;

/// <summary>
/// Готовые цифры для листа «Цели»: для каждой активной цели собранная сумма,
/// процент выполнения, темп накоплений и плановые даты. Чистый расчёт поверх
/// репозиториев сессии.
/// </summary>
public sealed class GoalService
{
    private readonly BookSession session;

    /// <summary>Средний месяц, в днях (365.25 / 12), для пересчёта темпа из сумм и дат.</summary>
    private const double DaysPerMonth = 30.4375;

    public GoalService(BookSession session) => this.session = session;

    /// <summary>
    /// Статусы всех активных целей на today. Для цели со счётом темп - это остаток
    /// сегодня за вычетом остатка накануне начала цели, разделённый на месяцы от начала
    /// цели до сегодня (минимум полмесяца).
    /// </summary>
    public List<GoalStatus> GetStatuses(DateOnly today)
    {
        // Only non-archived goals.
        List<Goal> goals = session.Goals.GetAll();
        if (goals.Count == 0) return new List<GoalStatus>();

        // Archived accounts are included so a goal tied to an archived account still reports its
        // balance instead of falling back to the stored SavedAmount.
        Dictionary<Guid, Account> accounts = session.Accounts.GetAll(includeArchived: true).ToDictionary(a => a.Id);
        List<GoalStatus> result = new();
        foreach (Goal goal in goals)
        {
            // Остаток счёта цели в базовой валюте сегодня и накануне начала цели;
            // без счёта берётся сумма, сохранённая в самой цели.
            decimal savedAmount, savedAtWindowStart;
            string accountName = null;
            // A goal whose account id is absent from the lookup is handled like a goal without an
            // account.
            if (goal.AccountId is Guid accountId && accounts.TryGetValue(accountId, out Account account))
            {
                accountName = account.Name;
                decimal rate = account.CurrencyCode == session.BaseCurrencyCode
                    ? 1m : (session.Rates.GetLatest(account.CurrencyCode)?.RateToBase ?? 1m);
                savedAmount = MoneyMath.Round(session.Accounts.GetBalance(accountId) * rate, session.BaseCurrencyCode);
                // Balance on the day before StartDate, so money that arrives on the start day
                // counts as progress.
                savedAtWindowStart = MoneyMath.Round(
                    session.Accounts.GetBalanceOn(accountId, goal.StartDate.AddDays(-1)) * rate, session.BaseCurrencyCode);
            }
            else
            {
                savedAmount = goal.SavedAmount;
                // Without an account the baseline is zero, so the whole stored SavedAmount counts
                // as saved since the start date.
                savedAtWindowStart = default;
            }
            decimal remaining = goal.TargetAmount - savedAmount;
            // A target of zero or less counts as fully done; otherwise progress is kept in 0..1,
            // so overshoot shows 100% and a negative balance 0%.
            double progress = goal.TargetAmount <= 0m ? 1 : Math.Clamp((double)(savedAmount / goal.TargetAmount), 0d, 1d);

            // Темп: прирост с начала цели делим на месяцы от начала цели до сегодня; не меньше
            // полмесяца, чтобы по только что начатой цели темп не взрывался за счёт
            // мизерного периода.
            double months = Math.Max((today.DayNumber - goal.StartDate.DayNumber) / DaysPerMonth, 0.5);
            // Example: 3000 saved over 91 days is 91 / 30.4375 ≈ 2.99 months, about 1003 per
            // month; a start date in the future makes the days negative and the floor of 0.5
            // months applies.
            decimal perMonth = MoneyMath.Round((savedAmount - savedAtWindowStart) / (decimal)months, session.BaseCurrencyCode);
            // No forecast when the goal is already met or the pace is zero or negative.
            DateOnly? forecast = remaining > 0m && perMonth > 0m
                // Прогноз даты достижения при текущем темпе
                ? today.AddDays((int)Math.Ceiling((double)(remaining / perMonth) * DaysPerMonth))
                : null;
            decimal? required = null;
            int? daysLeft = null;
            if (goal.TargetDate is DateOnly target)
            {
                // Дней до крайнего срока и какой темп нужен, чтобы успеть
                daysLeft = target.DayNumber - today.DayNumber;
                // A deadline today or in the past keeps daysLeft at zero or below and leaves the
                // required pace null.
                if (remaining > 0m && daysLeft > 0)
                    required = MoneyMath.Round(remaining / (decimal)(daysLeft / DaysPerMonth), session.BaseCurrencyCode);
            }
            result.Add(new GoalStatus(goal, accountName, savedAmount, MoneyMath.Round(remaining, session.BaseCurrencyCode),
                progress, perMonth, forecast, required, daysLeft));
        }
        return result;
    }
}

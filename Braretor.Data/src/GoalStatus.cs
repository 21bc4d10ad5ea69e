using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>Состояние цели, рассчитанное по реальным данным.</summary>
/// <param name="Goal">Исходная цель.</param>
/// <param name="AccountName">Имя связанного счёта или <c>null</c>, если счёт удалён.</param>
/// <param name="Saved">Текущие накопления на счёте.</param>
/// <param name="Remaining">Сколько осталось до цели (не бывает отрицательным).</param>
/// <param name="Fraction">Достигнутая доля, от 0 до 1.</param>
/// <param name="MonthlyPace">Средний прирост в месяц — сбережения и/или ручные взносы.</param>
/// <param name="ForecastDate">Ожидаемая дата достижения при текущем темпе; <c>null</c>, если накоплений нет.</param>
/// <param name="RequiredMonthly">Сколько нужно откладывать в месяц, чтобы успеть к сроку; <c>null</c> без срока.</param>
/// <param name="DaysLeft">Дней до срока; <c>null</c> без срока.</param>
public sealed record GoalStatus(
    Goal Goal,
    string? AccountName,
    decimal Saved,
    decimal Remaining,
    double Fraction,
    decimal MonthlyPace,
    DateOnly? ForecastDate,
    decimal? RequiredMonthly,
    int? DaysLeft)
{
    /// <summary>
    /// A goal counts as complete once Remaining reaches zero. The &lt;= test also counts any value
    /// below zero as complete, so this flag depends on Remaining alone, not on Fraction or
    /// ForecastDate.
    /// </summary>
    public bool IsCompleted => Remaining <= 0m;
}

using Braretor.Core.Model;

namespace Braretor.Data;

/// <summary>Où en est un objectif, calculé à partir des données réelles.</summary>
/// <param name="Goal">L'objectif d'origine.</param>
/// <param name="AccountName">Nom du compte associé, ou <c>null</c> s'il a été supprimé.</param>
/// <param name="Saved">Avoir actuel dégagé sur le compte.</param>
/// <param name="Remaining">Reste à atteindre (jamais négatif).</param>
/// <param name="Fraction">Part atteinte, de 0 à 1.</param>
/// <param name="MonthlyPace">Avoir moyen dégagé par mois — épargne et/ou versements manuels.</param>
/// <param name="ForecastDate">Date prévue d'atteinte, à l'allure actuelle ; <c>null</c> faute d'épargne.</param>
/// <param name="RequiredMonthly">Épargne nécessaire pour tenir l'échéance ; <c>null</c> sans échéance.</param>
/// <param name="DaysLeft">Jours avant l'échéance ; <c>null</c> sans échéance.</param>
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

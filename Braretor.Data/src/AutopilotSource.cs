namespace Braretor.Data;

/// <summary>
/// Откуда автопилот взял прогноз строки.
/// </summary>
public enum AutopilotSource
{
    /// <summary>Медиана расходов прошлых месяцев.</summary>
    Median,

    /// <summary>Сумма, которую пользователь вписал сам и автопилот запомнил.</summary>
    ManualMemory,

    /// <summary>Взнос, нужный цели к её сроку.</summary>
    SavingTarget,
}

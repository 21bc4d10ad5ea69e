namespace Braretor.Core.Model;

/// <summary>
/// Вид записи конверта.
/// </summary>
public enum EnvelopeEntryKind
{
    /// <summary>Ручное пополнение.</summary>
    Manual = 0,

    /// <summary>Сброс остатка при открытии периода.</summary>
    PeriodReset = 1,

    /// <summary>Авто-пополнение.</summary>
    AutoRefill = 2,

    /// <summary>План месяца.</summary>
    Plan = 3,
}

/// <summary>
/// Тип конверта.
/// </summary>
public enum EnvelopeKind
{
    /// <summary>Обычный конверт (бюджет).</summary>
    Ordinary = 0,

    /// <summary>Конверт под цель накопления.</summary>
    Goal = 1,

    /// <summary>Транзитный конверт.</summary>
    Transit = 2,
}

/// <summary>
/// Периодичность автосброса остатка конверта.
/// </summary>
public enum EnvelopeResetPeriod
{
    /// <summary>Без автосброса.</summary>
    None = 0,

    /// <summary>Каждый месяц — «бюджет на месяц».</summary>
    Month = 1,
}

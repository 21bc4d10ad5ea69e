namespace Braretor.Core.Model;

/// <summary>
/// Источник курса: автоматический провайдер и ручной ввод
/// различаются явно и не смешиваются.
/// </summary>
public enum RateSource
{
    /// <summary>
    /// The stored numbers are explicit, so reordering the members keeps saved values.
    /// </summary>
    Manual = 0,
    Provider = 1,
}

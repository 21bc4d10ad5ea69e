namespace Braretor.Core.Model;

/// <summary>
/// Цель накопления: целевая сумма в базовой валюте, срок,
/// текущая отметка прогресса.
/// </summary>
public sealed class Goal
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    /// <summary>Целевая сумма в базовой валюте.</summary>
    public required decimal TargetAmount { get; set; }
    /// <summary>Срок; null — бессрочная цель.</summary>
    public DateOnly? TargetDate { get; set; }
    /// <summary>Счёт прогресса; null — ручная отметка.</summary>
    public Guid? AccountId { get; set; }
    /// <summary>Накоплено на текущий момент.</summary>
    public decimal SavedAmount { get; set; }
    public required DateOnly StartDate { get; set; }
    public string? Note { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Простые проверки цели.</summary>
public static class GoalRules
{
    /// <summary>
    /// Throws ArgumentException on the first broken rule; no check reads AccountId or the database.
    /// </summary>
    public static void Validate(Goal goal)
    {
        ArgumentNullException.ThrowIfNull(goal);

        if (string.IsNullOrWhiteSpace(goal.Name))
            throw new ArgumentException("У цели должно быть название.", nameof(goal));
        // Zero is rejected, so progress as SavedAmount / TargetAmount never divides by zero.
        if (goal.TargetAmount <= 0)
            throw new ArgumentException("Целевая сумма должна быть больше нуля.", nameof(goal));
        // SavedAmount may exceed TargetAmount; an overshoot is not rejected here.
        if (goal.SavedAmount < 0)
            throw new ArgumentException("Накопленная сумма не может быть отрицательной.", nameof(goal));
        // A goal without a deadline skips this check; a deadline equal to StartDate is accepted.
        if (goal.TargetDate is { } date && date < goal.StartDate)
            throw new ArgumentException("Срок цели раньше даты начала накопления.", nameof(goal));
    }
}

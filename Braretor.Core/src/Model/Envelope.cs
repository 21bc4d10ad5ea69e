namespace Braretor.Core.Model;

/// <summary>One envelope — a fund that gets a share of the budget and may save toward a goal.
/// It may be tied to a category; without one it needs its own name.</summary>
public sealed class Envelope
{
    /// <summary>
    /// The backing field starts true, so a new envelope tracks spending unless the flag is cleared.
    /// </summary>
    private bool _trackSpending = true;

    /// <summary>The envelope's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The category this envelope is tied to, or <see langword="null"/> for an envelope without
    /// one.</summary>
    public Guid? CategoryId { get; set; }

    /// <summary>The envelope's own name; required when there is no <see cref="CategoryId"/>.</summary>
    public string? Name { get; set; }

    /// <summary>The envelope's kind — transit, goal or regular.</summary>
    public EnvelopeKind Kind { get; set; }

    /// <summary>Whether the envelope is refilled automatically; not allowed for a goal or a
    /// transit envelope.</summary>
    public bool AutoRefill { get; set; }

    /// <summary>The date the envelope begins; a goal's target date must lie after it.</summary>
    public required DateOnly StartDate { get; set; }

    /// <summary>The goal's target amount; required and positive for a goal, absent for the
    /// other kinds.</summary>
    public decimal? TargetAmount { get; set; }

    /// <summary>The goal's target date; required for a goal and used in the
    /// monthly-contribution calculation.</summary>
    public DateOnly? TargetDate { get; set; }

    /// <summary>The envelope's reset period; a goal must use
    /// <see cref="EnvelopeResetPeriod.None"/>.</summary>
    public EnvelopeResetPeriod ResetPeriod { get; set; }

    /// <summary>Whether the envelope is a goal — derived from its kind.</summary>
    public bool IsGoal => Kind == EnvelopeKind.Goal;

    /// <summary>Whether spending on the envelope's categories debits its balance; on by default.</summary>
    public bool TrackSpending
    {
        // The getter and setter pass the field through unchanged; the default of true lives only
        // in the field initializer.
        get => _trackSpending;
        // Any value is accepted here; no validation rule reads this flag.
        set => _trackSpending = value;
    }

    /// <summary>The optional group's identity, or <see langword="null"/> for an ungrouped
    /// envelope.</summary>
    public Guid? GroupId { get; set; }

    /// <summary>The user's manual display order.</summary>
    public int SortOrder { get; set; }

    /// <summary>Whether the envelope is archived.</summary>
    public bool IsArchived { get; set; }

    /// <summary>When the envelope was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

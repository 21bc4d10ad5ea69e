namespace Braretor.Core.Model;

/// <summary>Class-level rules for <see cref="Envelope"/>.</summary>
public static class EnvelopeRules
{
    /// <summary>Throws when the fields break invariants — a name is required without a category, the
    /// target data match the kind, and automatic refill is barred for goals and transit
    /// envelopes.</summary>
    public static void Validate(Envelope envelope)
    {
        // A null envelope is refused before any field is read.
        ArgumentNullException.ThrowIfNull(envelope);

        // Invariant: an envelope without a category needs its own name.
        if (envelope.CategoryId is null && string.IsNullOrWhiteSpace(envelope.Name))
        {
            throw new ArgumentException("Конверт без статьи должен иметь имя.", nameof(envelope));
        }

        // Zero and negatives are refused for any kind; the kind checks below then decide whether a
        // target may exist at all.
        if (envelope.TargetAmount is { } target && target <= 0m)
        {
            throw new ArgumentException("Целевая сумма конверта должна быть больше нуля.", nameof(envelope));
        }

        // Invariant: a target amount belongs to a goal, and a goal has one.
        if (envelope.Kind == EnvelopeKind.Goal && envelope.TargetAmount is null)
        {
            throw new ArgumentException("Целевой конверт требует целевой суммы.", nameof(envelope));
        }

        // This and the check above bind target amount and goal kind both ways.
        if (envelope.Kind != EnvelopeKind.Goal && envelope.TargetAmount is not null)
        {
            throw new ArgumentException("Целевая сумма есть только у целевого конверта.", nameof(envelope));
        }

        // Invariant: a goal has a target date.
        if (envelope.Kind == EnvelopeKind.Goal && envelope.TargetDate is null)
        {
            throw new ArgumentException("Целевой конверт требует срока.", nameof(envelope));
        }

        // Invariant: a target date sits after the envelope begins.
        if (envelope.Kind == EnvelopeKind.Goal && envelope.TargetDate is { } date && date <= envelope.StartDate)
        {
            // A target date on the start date itself is refused.
            throw new ArgumentException("Срок целевого конверта должен быть позже его начала.", nameof(envelope));
        }

        // A goal gathers toward its target and never resets: a periodic reset would wipe the savings.
        if (envelope.Kind == EnvelopeKind.Goal && envelope.ResetPeriod != EnvelopeResetPeriod.None)
        {
            // Regular envelopes may use any reset period; only goals are pinned to None.
            throw new ArgumentException("Целевой конверт не обновляется по периоду — он копит.", nameof(envelope));
        }

        // Invariant: a transit envelope is filled manually.
        if (envelope.Kind == EnvelopeKind.Transit && envelope.AutoRefill)
        {
            // Transit and goal each bar auto-refill, leaving only regular envelopes able to refill
            // automatically.
            throw new ArgumentException("Резерв наполняется вручную — автопополнение ему недоступно.", nameof(envelope));
        }

        // Invariant: a goal is not refilled automatically.
        if (envelope.Kind == EnvelopeKind.Goal && envelope.AutoRefill)
        {
            throw new ArgumentException("Целевой конверт не может пополняться автоматически.", nameof(envelope));
        }

        // Invariant: a target date needs a target amount.
        if (envelope.TargetDate is not null && envelope.TargetAmount is null)
        {
            // For a goal this cannot fire, since a goal already needs a target amount; it catches
            // a date set on another kind.
            throw new ArgumentException("Срок без целевой суммы не имеет смысла.", nameof(envelope));
        }
    }

    /// <summary>The monthly contribution a goal still needs, or <see langword="null"/> when
    /// there is nothing to fill up to: not a goal, no target, no target date or one already reached, or
    /// the target met. Otherwise it is the remainder spread over the months from
    /// <paramref name="today"/>'s month to the target's month — at least one.</summary>
    /// <param name="envelope">The envelope the calculation reads its kind, target and date from.</param>
    /// <param name="balance">The envelope's current balance.</param>
    /// <param name="today">Today's date.</param>
    public static decimal? MonthlyContribution(Envelope envelope, decimal balance, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        // Invariant: only a goal with a target asks for a contribution.
        if (envelope.Kind != EnvelopeKind.Goal || envelope.TargetAmount is not { } target)
        {
            // Null here means no contribution is asked, not a contribution of zero.
            return null;
        }

        // A target date of today or earlier gives null, so overdue goals ask for nothing rather
        // than dividing by a shrinking span.
        if (envelope.TargetDate is not { } date || date <= today)
        {
            return null;
        }

        // The balance may exceed the target, giving a negative remainder that the next line turns
        // into null.
        var remainder = target - balance;
        // Example: target 1200, balance 300, today 15 March, target 10 July: remainder 900 over 4
        // months is 225 a month. The result is not rounded.
        return remainder <= 0m ? null : remainder / RefillMonths(today, date);
    }

    /// <summary>The number of months the refill spreads over — from one month to the other, never fewer
    /// than one.</summary>
    public static int RefillMonths(DateOnly from, DateOnly to)
    {
        // Counts calendar month boundaries only, ignoring days: 31 January to 1 February is 1, and
        // 1 to 31 January gives 0, raised to 1. A reversed range also gives 1.
        return Math.Max(1, (to.Year - from.Year) * 12 + to.Month - from.Month);
    }
}

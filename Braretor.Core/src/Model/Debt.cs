namespace Braretor.Core.Model;

/// <summary>One debt owed by or owed to a <see cref="DebtParty"/>.</summary>
public sealed class Debt
{
    /// <summary>The debt's stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>The party the debt is with. Required.</summary>
    public required Guid PartyId { get; set; }

    /// <summary>Which way the debt runs.</summary>
    public required DebtDirection Direction { get; set; }

    /// <summary>What the debt is; only money debts pass validation.</summary>
    public DebtSubject Subject { get; set; }

    /// <summary>The owed amount in its own <see cref="CurrencyCode"/>; must be positive.</summary>
    public required decimal Amount { get; set; }

    /// <summary>The currency code the debt is owed in; required.</summary>
    public required string CurrencyCode { get; set; }

    /// <summary>The debt's worth in the store's main currency.</summary>
    public decimal BaseAmount { get; set; }

    /// <summary>When the debt was taken on.</summary>
    public required DateOnly Date { get; set; }

    /// <summary>An optional due date; must not be earlier than <see cref="Date"/>.</summary>
    public DateOnly? DueDate { get; set; }

    /// <summary>An optional free-text note.</summary>
    public string? Comment { get; set; }

    /// <summary>The transaction the debt originated in, or <see langword="null"/> for a debt typed in
    /// without one.</summary>
    public Guid? OriginTransactionId { get; set; }

    /// <summary>Whether the debt is settled.</summary>
    public bool IsClosed { get; set; }

    /// <summary>When the row was created.</summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Braretor.Core;
using Braretor.Data;
using System.Diagnostics.CodeAnalysis;

namespace Braretor.Desktop.ViewModels;

// ─── Dropdown option types ────────────────────────────────────────────────────
// Simple records that pair a Core enum value with its display label.

/// <summary>
/// Dropdown option: loan amortisation type + label
/// </summary>
public sealed record LoanTypeOption(LoanPaymentType Value, string Label)
{
    /// <summary>
    /// Replaces the record's generated member dump, so a selection list without an item template
    /// shows only the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Dropdown option: early repayment strategy + label
/// </summary>
public sealed record EarlyStrategyOption(EarlyRepaymentStrategy Value, string Label)
{
    /// <summary>
    /// Same override, so the list shows Label rather than the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

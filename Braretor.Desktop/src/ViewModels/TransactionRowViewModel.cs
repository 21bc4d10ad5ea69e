using System;
using System.Collections.Generic;
using Avalonia.Media;
using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

/// <summary>
/// Immutable row model for the transactions screen.
/// </summary>
public sealed record TransactionRowViewModel(
    Guid Id,
    string DateText,
    string Direction,
    string CategoryName,
    string AmountText,
    string Comment,
    TransactionType Type,
    bool IsPosted)
{
    /// <summary>
    /// The brushes are static and shared by every row, so AmountBrush returns an existing instance
    /// on each read instead of allocating one per row.
    /// </summary>
    private static readonly IBrush s_amountPositiveBrush = new SolidColorBrush(Color.FromRgb(0x2F, 0xA8, 0x4F));
    private static readonly IBrush s_amountNegativeBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0x45, 0x45));
    private static readonly IBrush s_amountTransferBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x7B, 0xD5));
    private static readonly IBrush s_amountNeutralBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    private static readonly IBrush s_amountDebtBrush = new SolidColorBrush(Color.FromRgb(0x8E, 0x24, 0xAA));

    /// <summary>True when this row's date differs from the previous row's date.</summary>
    public bool IsDateGroupBoundary { get; init; }

    /// <summary>Tag names rendered as chip-like badges. Empty by default.</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>True when at least one tag should be displayed.</summary>
    public bool HasTags => Tags.Count > 0;

    /// <summary>
    /// For transfer rows: +1 if this side is the destination (deposit),
    /// -1 if it is the source (withdrawal), 0 for non-transfer rows.
    /// Drives the green/red amount coloring.
    /// </summary>
    public int TransferSign { get; init; }

    /// <summary>
    /// TransferSign is checked first, so any non-zero sign overrides Type and colours even a
    /// transfer row green or red. Only rows with sign 0 fall through to the type colours, where
    /// debt types share one brush and any other type gets the neutral grey.
    /// </summary>
    public IBrush AmountBrush => TransferSign switch
    {
        > 0 => s_amountPositiveBrush,
        < 0 => s_amountNegativeBrush,
        _ => Type switch
        {
            TransactionType.Income => s_amountPositiveBrush,
            TransactionType.Expense => s_amountNegativeBrush,
            TransactionType.Transfer => s_amountTransferBrush,
            TransactionType.DebtIn or TransactionType.DebtOut => s_amountDebtBrush,
            _ => s_amountNeutralBrush,
        },
    };

    /// <summary>True when the row's transaction is planned (not yet posted to any account).</summary>
    public bool IsPlanned => !IsPosted;

    /// <summary>60 % opacity for planned rows; full opacity for completed ones.</summary>
    public double RowOpacity => IsPosted ? 1.0 : 0.6;
}

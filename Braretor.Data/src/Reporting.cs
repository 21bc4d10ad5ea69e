using Braretor.Core;

namespace Braretor.Data;

/// <summary>One row of the spending-per-category report.</summary>
public sealed record CategoryReportRow(
    string CategoryName,
    decimal Total,
    decimal SharePercent,
    Guid? KeyId = null);

/// <summary>One month of cash-flow totals (income, expense).</summary>
public sealed record CashFlowRow(int Year, int Month, decimal Income, decimal Expense)
{
    /// <summary>
    /// Net is computed on each read rather than stored, so a copy made with "with" always matches
    /// its Income and Expense. Expense is subtracted, so it is held as a positive amount; income
    /// 3000 and expense 3200 give -200.
    /// </summary>
    public decimal Net => Income - Expense;
}

/// <summary>Net-worth snapshot at a point in time.</summary>
public sealed record NetWorthPoint(DateOnly Date, decimal Total);

/// <summary>One labelled bucket in the net-worth breakdown.</summary>
public sealed record NetWorthGroup(string Label, decimal Amount);

/// <summary>Net worth broken down: current total, the groups of money
/// and of assets, the property total and the on-budget money.</summary>
public sealed record NetWorthBreakdown(
    decimal Total,
    IReadOnlyList<NetWorthGroup> MoneyGroups,
    IReadOnlyList<NetWorthGroup> AssetGroups,
    decimal Property,
    decimal OnBudgetMoney);

/// <summary>One day of the cash-flow forecast: the day's income and
/// expense and where the on-budget balance lands.</summary>
public sealed record CashFlowDay(DateOnly Day, decimal Income, decimal Expense, decimal EndBalance);

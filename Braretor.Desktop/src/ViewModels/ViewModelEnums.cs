/*
 * Declares the option sets that view models choose from. No member has an explicit value, so
 * members number from zero in declaration order, and the first member is each enum's default.
 */
namespace Braretor.Desktop.ViewModels;

public enum ReportKind
{
    Expenses,
    ByEnvelope,
    EnvelopeLedger,
    EnvelopesLedger,
    ByTag,
    ByCounterparty,
    Incomes,
    CashFlow,
    CashFlowDaily,
    NetWorth,
    Debts
}

public enum PeriodPreset
{
    ThisMonth,
    LastMonth,
    ThisYear,
    AllTime,
    SpecificMonth
}

public enum DatePreset
{
    AllTime,
    ThisMonth,
    LastMonth,
    ThisQuarter,
    NextMonth,
    ThisYear,
    LastYear,
    Custom,
    CustomApplied
}

public enum AllocationDimension
{
    Kind,
    Currency,
    Sector
}

public enum CurrencyRatePeriod
{
    ThisMonth,
    LastMonth,
    ThisYear,
    AllTime
}

public enum ClearScope
{
    All,
    ThisMonth,
    ThisYear,
    Range
}

public enum DebtFormRole
{
    /// <summary>
    /// None is zero, so a default DebtFormRole means no role.
    /// </summary>
    None,
    Borrow,
    Lend,
    Repay
}

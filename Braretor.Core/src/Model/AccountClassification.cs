/*
 * Maps account type to liquidity: Bank to Savings, Deposit to TermDeposit, any other type to Cash.
 */
namespace Braretor.Core.Model;

// Классификация счетов по ликвидности.
public static class AccountClassification
{
    public static AccountLiquidity Liquidity(AccountType type) => type switch
    {
        AccountType.Bank => AccountLiquidity.Savings,
        AccountType.Deposit => AccountLiquidity.TermDeposit,
        _ => AccountLiquidity.Cash
    };
}

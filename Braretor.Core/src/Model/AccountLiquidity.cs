namespace Braretor.Core.Model;

/// <summary>
/// Ликвидность счёта: насколько быстро доступны средства.
/// </summary>
public enum AccountLiquidity
{
    /// <summary>Доступно сразу.</summary>
    Cash = 0,

    /// <summary>Сбережения.</summary>
    Savings = 1,

    /// <summary>Срочный вклад: доступен с задержкой.</summary>
    TermDeposit = 2,
}

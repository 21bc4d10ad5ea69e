namespace Braretor.Core;

/// <summary>
/// Схема погашения кредита: аннуитетная или дифференцированная.
/// </summary>
public enum LoanPaymentType
{
    /// <summary>
    /// The numbers are implicit, so the declaration order must not change once values are
    /// persisted.
    /// </summary>
    Annuity,
    Differentiated,
}

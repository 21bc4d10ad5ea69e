namespace Braretor.Core;

/// <summary>
/// Как при досрочном погашении считать новый график.
/// Уменьшить срок — платеж тот же, сокращается срок; уменьшить платеж — срок тот же,
/// платеж пересчитывается.
/// </summary>
public enum EarlyRepaymentStrategy
{
    /// <summary>
    /// No explicit values, so the order defines the numbers; reordering changes stored meaning.
    /// </summary>
    ReduceTerm,
    ReducePayment,
}

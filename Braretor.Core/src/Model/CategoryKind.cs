namespace Braretor.Core.Model;

/// <summary>
/// Вид категории — назначение операции расхода/дохода.
/// Два независимых дерева: расходы и доходы.
/// </summary>
public enum CategoryKind
{
    /// <summary>
    /// Explicit values keep the two trees apart in stored data.
    /// </summary>
    Expense = 0,
    Income = 1,
}

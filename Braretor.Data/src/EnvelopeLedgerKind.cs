namespace Braretor.Data;

/// <summary>Вид движения в журнале конверта.</summary>
public enum EnvelopeLedgerKind
{
    /// <summary>Положили в конверт (запись с суммой ≥ 0).</summary>
    Deposit,

    /// <summary>Изъяли из конверта (запись с отрицательной суммой).</summary>
    Withdrawal,

    /// <summary>Расход, привязанный к конверту.</summary>
    Spent,

    /// <summary>Перевод на счёт вне бюджета, списанный с транзитного конверта.</summary>
    Transfer,

    /// <summary>Принятое ежемесячное пополнение цели; остаток не меняет.</summary>
    Contribution,

    /// <summary>Переброс между конвертами.</summary>
    EnvelopeTransfer,

    /// <summary>Решение по остатку: показывается без знака и без остатка.</summary>
    Resolution,
}

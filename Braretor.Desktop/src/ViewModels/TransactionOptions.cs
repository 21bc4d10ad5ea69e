using Braretor.Core.Model;

namespace Braretor.Desktop.ViewModels;

// Варианты выбора формы и фильтров журнала операций.

/// <summary>Вид операции в форме; DebtRole отличает взятие, выдачу и возврат долга.</summary>
public sealed record TypeOption(TransactionType Value, string Label, DebtFormRole DebtRole)
{
    public override string ToString() => Label;
}

/// <summary>Фильтр журнала по типу; Value = null — все типы.</summary>
public sealed record TypeFilterOption(TransactionType? Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Статья в плоском списке формы; подстатья помечается отступом в Label.</summary>
public sealed record CategoryOption(Category Category, bool IsChild)
{
    public Guid Id => Category.Id;
    public string Name => Category.Name;
    public string Label => IsChild ? "    ↳ " + Name : Name;

    /// <summary>Поле ввода статьи показывает имя без пометки.</summary>
    public override string ToString() => Name;
}

/// <summary>Фильтр журнала по счёту; Id = null — все счета.</summary>
public sealed record AccountFilterOption(Guid? Id, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Контрагент долговой операции.</summary>
public sealed record DebtPartyOption(Guid Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Незакрытый долг контрагента: направление и остаток в валюте долга.</summary>
public sealed record DebtOption(Guid Id, DebtDirection Direction, decimal Remaining, string CurrencyCode, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Период журнала: готовый вариант или выбранные даты (границы в UTC, «по» — не включая).</summary>
public sealed record DateFilterOption(DatePreset Preset, string Label, DateTime? FromUtc = null, DateTime? ToUtc = null)
{
    public override string ToString() => Label;
}

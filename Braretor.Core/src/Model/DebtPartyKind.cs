namespace Braretor.Core.Model;

/// <summary>
/// Тип стороны долга.
/// </summary>
public enum DebtPartyKind
{
    /// <summary>Частное лицо.</summary>
    Person = 0,

    /// <summary>Организация.</summary>
    Organization = 1,
}

/// <summary>
/// Предмет долга.
/// </summary>
public enum DebtSubject
{
    /// <summary>Денежный долг.</summary>
    Money = 0,

    /// <summary>Имущество.</summary>
    Property = 1,
}

namespace Braretor.Core.Model;

// Актив вне денежного учёта: ценный предмет, который пользователь
// описывает как объект.
public sealed class Asset
{
    /// <summary>
    /// A new Id is generated for every instance unless one is given at initialization, for example
    /// when loading stored data.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Category { get; set; }
    public required string CurrencyCode { get; set; }

    // Дата покупки; null — неизвестна.
    public DateOnly? PurchaseDate { get; set; }

    // Цена покупки в CurrencyCode; null — неизвестна.
    public decimal? PurchasePrice { get; set; }

    // Свободный текст «где находится».
    public string? Location { get; set; }

    // Необязательные дополнительные атрибуты в виде свободного текста.
    public string? Attributes { get; set; }
    /// <summary>
    /// Note and Attributes are both free text; the code puts no structure or limit on either.
    /// </summary>
    public string? Note { get; set; }
    public bool IsArchived { get; set; }
    /// <summary>
    /// Set in UTC at construction and fixed by init.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

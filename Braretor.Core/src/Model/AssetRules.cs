namespace Braretor.Core.Model;

/// <summary>Class-level rules for <see cref="Asset"/> and <see cref="AssetValuation"/>.</summary>
public static class AssetRules
{
    /// <summary>Throws when the asset's fields break invariants: a name is required, and the purchase
    /// price is not negative when present.</summary>
    public static void Validate(Asset asset)
    {
        // A null asset is rejected before any field is read, so each later check sees a live
        // object.
        ArgumentNullException.ThrowIfNull(asset);

        // Invariant: an asset has a display name.
        if (string.IsNullOrWhiteSpace(asset.Name))
        {
            throw new ArgumentException("У объекта должно быть название.", nameof(asset));
        }

        // Invariant: a purchase price is never negative.
        if (asset.PurchasePrice is { } price && price < 0m)
        {
            // A missing price passes; only a stated price below zero is refused, so zero is
            // allowed.
            throw new ArgumentException("Цена приобретения не может быть отрицательной.", nameof(asset));
        }
    }

    /// <summary>Throws when a valuation's value is negative.</summary>
    public static void Validate(AssetValuation valuation)
    {
        // A null valuation is refused before its value is read.
        ArgumentNullException.ThrowIfNull(valuation);

        // Invariant: an estimated value is never negative.
        if (valuation.Value < 0m)
        {
            // Zero passes; only a value below zero is refused.
            throw new ArgumentException("Оценочная стоимость не может быть отрицательной.", nameof(valuation));
        }
    }
}

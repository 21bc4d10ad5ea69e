/*
 * Stores assets and their dated valuations in the assets and asset_valuations tables over a shared
 * SQLite connection. Add and Update validate through AssetRules before writing, so invalid input
 * throws before any SQL runs. Valuations are keyed by asset and date, and writing one for an
 * existing date overwrites it. ValueOn and CurrentValue read the newest applicable valuation and
 * fall back to the purchase price when there is none.
 */
namespace Braretor.Data;

using Braretor.Converters;
using Braretor.Core;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

/// <summary>Имущество и его оценки.</summary>
public sealed class AssetRepository
{
    private readonly SqliteConnection connection;

    public AssetRepository(SqliteConnection connection) { this.connection = connection; }

    public void Add(Asset asset)
    {
        // Validation runs first, so a rejected asset leaves the table unchanged.
        AssetRules.Validate(asset);
        using var cmd = connection.CreateTextCommand(@"
INSERT INTO assets (id, name, category, currency_code, purchase_date, purchase_price,
                    location, attributes, note, is_archived, created_at_utc)
VALUES (@id, @name, @category, @currency, @purchaseDate, @purchasePrice,
        @location, @attributes, @note, @archived, @created);");
        cmd.WithParameter("@id", asset.Id.FormatGuid());
        cmd.WithParameter("@name", asset.Name);
        cmd.WithParameter("@category", asset.Category);
        cmd.WithParameter("@currency", asset.CurrencyCode);
        cmd.WithParameter("@purchaseDate", asset.PurchaseDate?.FormatDateOnly());
        cmd.WithParameter("@purchasePrice", asset.PurchasePrice?.FormatDecimal());
        cmd.WithParameter("@location", asset.Location);
        cmd.WithParameter("@attributes", asset.Attributes);
        cmd.WithParameter("@note", asset.Note);
        cmd.WithParameter("@archived", asset.IsArchived ? 1 : 0);
        cmd.WithParameter("@created", asset.CreatedAtUtc.FormatDateTimeUtc());
        cmd.ExecuteNonQuery();
    }

    public void Update(Asset asset)
    {
        // Update validates the same way as Add and does not change created_at_utc.
        AssetRules.Validate(asset);
        using var cmd = connection.CreateTextCommand(@"
UPDATE assets SET name = @name, category = @category, currency_code = @currency,
       purchase_date = @purchaseDate, purchase_price = @purchasePrice,
       location = @location, attributes = @attributes, note = @note,
       is_archived = @archived
WHERE id = @id;");
        cmd.WithParameter("@id", asset.Id.FormatGuid());
        cmd.WithParameter("@name", asset.Name);
        cmd.WithParameter("@category", asset.Category);
        cmd.WithParameter("@currency", asset.CurrencyCode);
        cmd.WithParameter("@purchaseDate", asset.PurchaseDate?.FormatDateOnly());
        cmd.WithParameter("@purchasePrice", asset.PurchasePrice?.FormatDecimal());
        cmd.WithParameter("@location", asset.Location);
        cmd.WithParameter("@attributes", asset.Attributes);
        cmd.WithParameter("@note", asset.Note);
        cmd.WithParameter("@archived", asset.IsArchived ? 1 : 0);
        // Zero affected rows means no asset has this id, which is reported as an error.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Объект {asset.Id} не найден.");
    }

    public void SetArchived(Guid id, bool archived)
    {
        using var cmd = connection.CreateTextCommand(
            "UPDATE assets SET is_archived = @archived WHERE id = @id;");
        cmd.WithParameter("@id", id.FormatGuid());
        cmd.WithParameter("@archived", archived ? 1 : 0);
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException($"Объект {id} не найден.");
    }

    public void Delete(Guid id)
    {
        // Only the assets row is removed by this statement; an unknown id is silently a no-op,
        // unlike Update and SetArchived.
        using var cmd = connection.CreateTextCommand("DELETE FROM assets WHERE id = @id;");
        cmd.WithParameter("@id", id.FormatGuid());
        cmd.ExecuteNonQuery();
    }

    public List<Asset> GetAll(bool includeArchived = false)
    {
        // By default archived assets are hidden; both variants sort by name.
        var sql = includeArchived
            ? "SELECT * FROM assets ORDER BY name;"
            : "SELECT * FROM assets WHERE is_archived = 0 ORDER BY name;";
        using var cmd = connection.CreateTextCommand(sql);
        using var reader = cmd.ExecuteReader();
        List<Asset> assets = [];
        // Each row is mapped by column name; optional text columns become null, and present
        // purchase date and price are parsed from text.
        while (reader.Read())
            assets.Add(new Asset
            {
                Id = reader.GetString(reader.GetOrdinal("id")).ParseGuid(),
                Name = reader.GetString(reader.GetOrdinal("name")),
                Category = reader.GetNullableString(reader.GetOrdinal("category")),
                CurrencyCode = reader.GetString(reader.GetOrdinal("currency_code")),
                PurchaseDate = reader.GetNullableString(reader.GetOrdinal("purchase_date")) is { } pd
                    ? pd.ParseDateOnly() : null,
                PurchasePrice = reader.GetNullableString(reader.GetOrdinal("purchase_price")) is { } pp
                    ? pp.ParseDecimal() : null,
                Location = reader.GetNullableString(reader.GetOrdinal("location")),
                Attributes = reader.GetNullableString(reader.GetOrdinal("attributes")),
                Note = reader.GetNullableString(reader.GetOrdinal("note")),
                IsArchived = reader.GetInt32(reader.GetOrdinal("is_archived")) != 0,
                CreatedAtUtc = reader.GetString(reader.GetOrdinal("created_at_utc")).ParseDateTime()
            });
        return assets;
    }

    // --- Оценки ---

    /// <summary>Записывает оценку; на уже оценённую дату — перезаписывает.</summary>
    public void UpsertValuation(Guid assetId, AssetValuation valuation)
    {
        AssetRules.Validate(valuation);
        // The ON CONFLICT target requires a unique index or constraint on (asset_id, value_date)
        // in SQLite; a second write for the same date replaces value and comment instead of adding
        // a row.
        using var cmd = connection.CreateTextCommand(@"
INSERT INTO asset_valuations (asset_id, value_date, value, comment)
VALUES (@asset, @date, @value, @comment)
ON CONFLICT(asset_id, value_date) DO UPDATE SET value = @value, comment = @comment;");
        cmd.WithParameter("@asset", assetId.FormatGuid());
        cmd.WithParameter("@date", valuation.Date.FormatDateOnly());
        cmd.WithParameter("@value", valuation.Value.FormatDecimal());
        cmd.WithParameter("@comment", valuation.Comment);
        cmd.ExecuteNonQuery();
    }

    public void DeleteValuation(Guid assetId, DateOnly date)
    {
        // Deleting a date that has no valuation affects no rows and does not throw.
        using var cmd = connection.CreateTextCommand(
            "DELETE FROM asset_valuations WHERE asset_id = @asset AND value_date = @date;");
        cmd.WithParameter("@asset", assetId.FormatGuid());
        cmd.WithParameter("@date", date.FormatDateOnly());
        cmd.ExecuteNonQuery();
    }

    public List<AssetValuation> GetValuations(Guid assetId, int limit = 100)
    {
        // Newest dates come first, and limit caps the count; in SQLite a negative LIMIT removes
        // the cap.
        using var cmd = connection.CreateTextCommand(@"
SELECT value_date, value, comment FROM asset_valuations
WHERE asset_id = @asset ORDER BY value_date DESC LIMIT @limit;");
        cmd.WithParameter("@asset", assetId.FormatGuid());
        cmd.WithParameter("@limit", limit);
        using var reader = cmd.ExecuteReader();
        List<AssetValuation> result = [];
        while (reader.Read())
            result.Add(new AssetValuation(reader.GetString(0).ParseDateOnly(),
                reader.GetString(1).ParseDecimal(), reader.GetNullableString(2)));
        return result;
    }

    /// <summary>
    /// Оценка объекта на дату: последняя оценка на эту дату или раньше.
    /// Если оценок ещё не было — стоимость покупки как оценка на дату покупки.
    /// <c>null</c> — объекта тогда не было или цену не внесли.
    /// </summary>
    public decimal? ValueOn(Asset asset, DateOnly date)
    {
        // Picks the latest valuation on or before the date; for example, with valuations on days 1
        // and 10, asking for day 5 returns the day-1 value.
        using var cmd = connection.CreateTextCommand(@"
SELECT value FROM asset_valuations
WHERE asset_id = @asset AND value_date <= @date
ORDER BY value_date DESC LIMIT 1;");
        cmd.WithParameter("@asset", asset.Id.FormatGuid());
        cmd.WithParameter("@date", date.FormatDateOnly());
        if (cmd.ExecuteScalar() is string raw)
            return raw.ParseDecimal();

        // Fallback only when the purchase date is known and not after the requested date; for
        // example, an asset bought on day 8 with no valuations gives null for day 5 and its price
        // for day 9.
        if (asset.PurchasePrice is { } price && asset.PurchaseDate is { } pd && pd <= date)
            return price;
        return null;
    }

    /// <summary>Текущая оценка: последняя оценка или, если их нет, стоимость покупки.</summary>
    public decimal? CurrentValue(Asset asset)
    {
        // There is no date filter here, so the latest-dated valuation wins even if its date is
        // later than today.
        using var cmd = connection.CreateTextCommand(@"
SELECT value FROM asset_valuations
WHERE asset_id = @asset ORDER BY value_date DESC LIMIT 1;");
        cmd.WithParameter("@asset", asset.Id.FormatGuid());
        if (cmd.ExecuteScalar() is string raw)
            return raw.ParseDecimal();
        // With no valuations the purchase price is returned regardless of purchase date, and it
        // may be null.
        return asset.PurchasePrice;
    }
}

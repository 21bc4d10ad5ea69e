/*
 * Stores and reads categories in the SQLite categories table through a connection handed in by the
 * caller. Add and Update write every column of a Category: the id as a formatted GUID string, a
 * missing parent as null, the kind as its integer value and the archived flag as 0 or 1. GetAll
 * reads rows back with the same conversions. Update and SetArchived throw
 * InvalidOperationException when no row has the given id, and GetAll hides archived categories
 * unless asked to include them.
 */
using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// Доступ к иерархии категорий.
/// </summary>
public sealed class CategoryRepository
{
    private SqliteConnection _connection;

    public CategoryRepository(SqliteConnection connection)
    {
        _connection = connection;
    }

    public void Add(Category category)
    {
        using var cmd = _connection.CreateTextCommand(
            """
            INSERT INTO categories (id, parent_id, name, kind, is_archived, sort_order)
            VALUES (@id, @parent, @name, @kind, @archived, @sort);
            """)
            .WithParameter("@id", category.Id.FormatGuid())
            .WithParameter("@parent", category.ParentId is { } p ? p.FormatGuid() : null)
            .WithParameter("@name", category.Name)
            .WithParameter("@kind", (int)category.Kind)
            .WithParameter("@archived", category.IsArchived ? 1 : 0)
            .WithParameter("@sort", category.SortOrder);
        cmd.ExecuteNonQuery();
    }

    public void Update(Category category)
    {
        using var cmd = _connection.CreateTextCommand(
            """
            UPDATE categories SET parent_id = @parent, name = @name, kind = @kind,
                   is_archived = @archived, sort_order = @sort
            WHERE id = @id;
            """)
            .WithParameter("@id", category.Id.FormatGuid())
            .WithParameter("@parent", category.ParentId is { } p ? p.FormatGuid() : null)
            .WithParameter("@name", category.Name)
            .WithParameter("@kind", (int)category.Kind)
            .WithParameter("@archived", category.IsArchived ? 1 : 0)
            .WithParameter("@sort", category.SortOrder);
        // ExecuteNonQuery returns the number of affected rows, so zero means no category has this
        // id; throwing here keeps an update of a missing category from passing silently.
        if (cmd.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Категория " + category.Id + " не найдена.");
        }
    }

    /// <summary>Категории; фильтр по виду — для пикеров в формах.</summary>
    public List<Category> GetAll(CategoryKind? kind = null, bool includeArchived = false)
    {
        // The always-true "WHERE 1=1" lets each optional filter be appended as " AND ..." without
        // checking whether it is the first condition.
        var sql = "SELECT id, parent_id, name, kind, is_archived, sort_order FROM categories WHERE 1=1";
        if (kind is not null)
        {
            sql += " AND kind = @kind";
        }
        if (!includeArchived)
        {
            sql += " AND is_archived = 0";
        }
        // Categories are ordered by sort_order, and name breaks ties between equal sort values.
        sql += " ORDER BY sort_order, name;";
        using var cmd = _connection.CreateTextCommand(sql);
        // The @kind parameter is bound only when the kind clause was appended above, so the SQL
        // and its parameters stay in step.
        if (kind is not null)
        {
            cmd.WithParameter("@kind", (int)kind.Value);
        }

        using var reader = cmd.ExecuteReader();
        var list = new List<Category>();
        while (reader.Read())
        {
            // The ordinals 0–5 follow the column order of the SELECT, so changing that list means
            // changing these indexes too.
            list.Add(new Category
            {
                Id = reader.GetString(0).ParseGuid(),
                ParentId = reader.GetNullableString(1) is { } p ? p.ParseGuid() : null,
                Name = reader.GetString(2),
                Kind = (CategoryKind)reader.GetInt32(3),
                IsArchived = reader.GetInt32(4) != 0,
                SortOrder = reader.GetInt32(5),
            });
        }
        return list;
    }

    public void SetArchived(Guid id, bool archived)
    {
        using var cmd = _connection.CreateTextCommand(
                "UPDATE categories SET is_archived = @archived WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid())
            .WithParameter("@archived", archived ? 1 : 0);
        // As in Update, zero affected rows means the id is unknown and the call fails.
        if (cmd.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Категория " + id + " не найдена.");
        }
    }
}

/*
 * Keeps savings goals as plain rows in the goals table, over a connection that is opened and owned
 * elsewhere. Add and Update run GoalRules.Validate before building any SQL, so a rejected goal
 * never reaches the database. Update and SetArchived treat zero affected rows as an unknown id and
 * throw, while Delete stays silent. Values are written as text through the Format helpers, with
 * null passed for an absent target date, account or note. GetAll reads them back into typed values
 * through the matching Parse helpers.
 */
namespace Braretor.Data;

using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

/// <summary>
/// Репозиторий целей. Цели не часть дельта-истории: это простые записи, которые
/// создаются, правятся и удаляются напрямую.
/// </summary>
public sealed class GoalRepository
{
    /// <summary>Открытое соединение из BookSession (сессия владеет им и жизненным циклом).</summary>
    private readonly SqliteConnection conn;

    /// <summary>Создаёт репозиторий поверх уже открытого соединения сессии книги.</summary>
    public GoalRepository(SqliteConnection connection) => conn = connection;

    /// <summary>
    /// Создаёт новую цель в книге. Перед записью цель проверяется GoalRules.Validate.
    /// В историю операций не пишет (цель не движение денег).
    /// </summary>
    public void Add(Goal goal)
    {
        // Validation comes first, so an invalid goal throws before a command is even created.
        GoalRules.Validate(goal);
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            INSERT INTO goals (id, name, target_amount, target_date, account_id,
                               saved_amount, start_date, note, is_archived, created_at_utc)
            VALUES (@id, @name, @target, @targetDate, @account,
                    @saved, @start, @note, @archived, @created);
            """)
            .WithParameter("@id", goal.Id.FormatGuid())
            .WithParameter("@name", goal.Name)
            .WithParameter("@target", goal.TargetAmount.FormatDecimal())
            .WithParameter("@targetDate", goal.TargetDate?.FormatDateOnly())
            .WithParameter("@account", goal.AccountId?.FormatGuid())
            .WithParameter("@saved", goal.SavedAmount.FormatDecimal())
            .WithParameter("@start", goal.StartDate.FormatDateOnly())
            .WithParameter("@note", goal.Note)
            .WithParameter("@archived", goal.IsArchived ? 1 : 0)
            .WithParameter("@created", goal.CreatedAtUtc.FormatDateTimeUtc());
        // created_at_utc is written only here and never changed by Update, so a goal keeps its
        // place in GetAll's creation order after later edits.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Изменяет цель по Id. Цель проверяется GoalRules.Validate;
    /// если строки нет, бросает InvalidOperationException.
    /// </summary>
    public void Update(Goal goal)
    {
        GoalRules.Validate(goal);
        using SqliteCommand cmd = conn.CreateTextCommand(
            """
            UPDATE goals SET name = @name, target_amount = @target, target_date = @targetDate,
                   account_id = @account, saved_amount = @saved, start_date = @start,
                   note = @note, is_archived = @archived
            WHERE id = @id;
            """)
            .WithParameter("@id", goal.Id.FormatGuid())
            .WithParameter("@name", goal.Name)
            .WithParameter("@target", goal.TargetAmount.FormatDecimal())
            .WithParameter("@targetDate", goal.TargetDate?.FormatDateOnly())
            .WithParameter("@account", goal.AccountId?.FormatGuid())
            .WithParameter("@saved", goal.SavedAmount.FormatDecimal())
            .WithParameter("@start", goal.StartDate.FormatDateOnly())
            .WithParameter("@note", goal.Note)
            .WithParameter("@archived", goal.IsArchived ? 1 : 0);
        // ExecuteNonQuery returns the number of affected rows, so 0 means no row has this id, for
        // example when a goal was removed by Delete and is then edited.
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException($"Цель {goal.Id} не найдена.");
    }

    /// <summary>
    /// Удаляет цель по Id жестко (DELETE). Нет строки - ничего не меняется.
    /// </summary>
    public void Delete(Guid id)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            "DELETE FROM goals WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid());
        // The affected-row count is ignored, so deleting an unknown id is not an error, unlike in
        // Update and SetArchived.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Архивирует или возвращает цель (is_archived).
    /// Нет строки - InvalidOperationException.
    /// </summary>
    public void SetArchived(Guid id, bool archived)
    {
        using SqliteCommand cmd = conn.CreateTextCommand(
            "UPDATE goals SET is_archived = @archived WHERE id = @id;")
            .WithParameter("@id", id.FormatGuid())
            .WithParameter("@archived", archived ? 1 : 0);
        // This is the same not-found rule as in Update, but only the archive flag changes and
        // every other column is left as stored.
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException($"Цель {id} не найдена.");
    }

    /// <summary>Все цели книги в порядке создания.</summary>
    public List<Goal> GetAll(bool includeArchived = false)
    {
        // By default, archived goals (is_archived = 1, set through SetArchived or Update) are
        // filtered out in SQL, so callers such as GoalService see only active goals.
        string sql = includeArchived
            ? "SELECT * FROM goals ORDER BY created_at_utc;"
            : "SELECT * FROM goals WHERE is_archived = 0 ORDER BY created_at_utc;";
        using SqliteCommand cmd = conn.CreateTextCommand(sql);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<Goal> list = new();
        while (r.Read())
        {
            // Since the query is SELECT *, columns are looked up by name rather than position.
            // Nullable columns go through GetNullableString and ?., so a NULL target date, account
            // or note comes back as null instead of failing to parse.
            list.Add(new Goal
            {
                Id = r.GetString(r.GetOrdinal("id")).ParseGuid(),
                Name = r.GetString(r.GetOrdinal("name")),
                TargetAmount = r.GetString(r.GetOrdinal("target_amount")).ParseDecimal(),
                TargetDate = r.GetNullableString(r.GetOrdinal("target_date"))?.ParseDateOnly(),
                AccountId = r.GetNullableString(r.GetOrdinal("account_id"))?.ParseGuid(),
                SavedAmount = r.GetString(r.GetOrdinal("saved_amount")).ParseDecimal(),
                StartDate = r.GetString(r.GetOrdinal("start_date")).ParseDateOnly(),
                Note = r.GetNullableString(r.GetOrdinal("note")),
                IsArchived = r.GetInt32(r.GetOrdinal("is_archived")) != 0,
                CreatedAtUtc = r.GetString(r.GetOrdinal("created_at_utc")).ParseDateTime(),
            });
        }
        // An empty table yields an empty list, never null, which GoalService checks with Count
        // before doing any further work.
        return list;
    }
}

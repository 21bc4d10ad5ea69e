/*
 * Stores envelopes, their dated money entries, month rows, contributions and envelope groups in
 * SQLite through the single connection given to the constructor. Ids, dates, decimals and
 * timestamps are written through the Converters formatting helpers and read back as strings and
 * parsed, while enums are stored as integers and flags as 1 or 0. A month plan is not kept as a
 * number: UpsertMonthPlan marks the month in envelope_months and appends an entry for the gap
 * between the wanted plan and the month's current entries, so GetMonthPlans and
 * GetMonthPlanTotalUpTo get plans back by summing entries. UpdateEntry and DeleteEntry touch only
 * entries with kind 0, and the generated-entry methods touch only the other kinds. Group deletion
 * and batch reordering of envelopes run inside a transaction, and every other method runs each
 * statement on its own.
 */
using System.Globalization;
using Braretor.Converters;
using Braretor.Core.Model;
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// The only state is the injected connection, which all commands share. It is never opened or
/// disposed here, so the caller owns its lifetime.
/// </summary>
public sealed class EnvelopeRepository(SqliteConnection connection)
{
    public void Add(Envelope envelope)
    {
        // Validation runs before any SQL is built, so an envelope that EnvelopeRules rejects never
        // reaches the table.
        EnvelopeRules.Validate(envelope);

        using var command = connection.CreateTextCommand("""
            INSERT INTO envelopes (id, category_id, name, start_date, target_amount, target_date,
                                   reset_period, is_archived, created_at_utc, track_spending,
                                   group_id, sort_order, kind, auto_expand)
            VALUES (@id, @category, @name, @start, @target, @targetDate,
                    @reset, @archived, @created, @track, @group, @sort, @kind, @autoRefill);
            """);
        command.WithParameter("@id", envelope.Id.FormatGuid());
        command.WithParameter("@category", envelope.CategoryId?.FormatGuid());
        // A blank or whitespace-only name is stored as NULL and any other name is trimmed, so "
        // Food " becomes "Food". GetAll reads NULL back as a null Name.
        command.WithParameter(
            "@name", string.IsNullOrWhiteSpace(envelope.Name) ? null : envelope.Name.Trim());
        command.WithParameter("@start", envelope.StartDate.FormatDateOnly());
        command.WithParameter("@target", envelope.TargetAmount?.FormatDecimal());
        command.WithParameter("@targetDate", envelope.TargetDate?.FormatDateOnly());
        // Enums are stored as their integer values and booleans as 1 or 0. GetAll casts those
        // integers back and compares the flags with 0, so renumbering an enum changes the meaning
        // of rows already stored.
        command.WithParameter("@reset", (int)envelope.ResetPeriod);
        command.WithParameter("@archived", envelope.IsArchived ? 1 : 0);
        command.WithParameter("@created", envelope.CreatedAtUtc.FormatDateTimeUtc());
        command.WithParameter("@track", envelope.TrackSpending ? 1 : 0);
        command.WithParameter("@group", envelope.GroupId?.FormatGuid());
        command.WithParameter("@sort", envelope.SortOrder);
        command.WithParameter("@kind", (int)envelope.Kind);
        // The AutoRefill flag is written to the auto_expand column, and GetAll reads it from the
        // same column.
        command.WithParameter("@autoRefill", envelope.AutoRefill ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>Меняет параметры конверта.</summary>
    public void Update(Envelope envelope)
    {
        EnvelopeRules.Validate(envelope);

        // created_at_utc is not in the SET list, so the creation time written by Add never
        // changes. Every other column is overwritten from the envelope passed in.
        using var command = connection.CreateTextCommand("""
            UPDATE envelopes SET category_id = @category, name = @name, start_date = @start,
                   target_amount = @target, target_date = @targetDate,
                   reset_period = @reset, is_archived = @archived,
                   track_spending = @track, group_id = @group, sort_order = @sort,
                   kind = @kind, auto_expand = @autoRefill
            WHERE id = @id;
            """);
        command.WithParameter("@id", envelope.Id.FormatGuid());
        command.WithParameter("@category", envelope.CategoryId?.FormatGuid());
        command.WithParameter(
            "@name", string.IsNullOrWhiteSpace(envelope.Name) ? null : envelope.Name.Trim());
        command.WithParameter("@start", envelope.StartDate.FormatDateOnly());
        command.WithParameter("@target", envelope.TargetAmount?.FormatDecimal());
        command.WithParameter("@targetDate", envelope.TargetDate?.FormatDateOnly());
        command.WithParameter("@reset", (int)envelope.ResetPeriod);
        command.WithParameter("@archived", envelope.IsArchived ? 1 : 0);
        command.WithParameter("@track", envelope.TrackSpending ? 1 : 0);
        command.WithParameter("@group", envelope.GroupId?.FormatGuid());
        command.WithParameter("@sort", envelope.SortOrder);
        command.WithParameter("@kind", (int)envelope.Kind);
        command.WithParameter("@autoRefill", envelope.AutoRefill ? 1 : 0);

        // Zero affected rows means no envelope has this id, and that case throws instead of being
        // ignored.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Конверт {envelope.Id} не найден.");
        }
    }

    /// <summary>Архивирует конверт или возвращает его из архива.</summary>
    public void SetArchived(Guid id, bool archived)
    {
        using var command = connection.CreateTextCommand("UPDATE envelopes SET is_archived = @archived WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        command.WithParameter("@archived", archived ? 1 : 0);

        // As in Update, an unknown id throws instead of passing silently.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Конверт {id} не найден.");
        }
    }

    public void Delete(Guid id)
    {
        using var command = connection.CreateTextCommand("DELETE FROM envelopes WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        // The affected-row count is ignored, so deleting an unknown id does nothing and raises no
        // error, unlike Update and SetArchived.
        command.ExecuteNonQuery();
    }

    public List<Envelope> GetAll(bool includeArchived = false)
    {
        using var command = connection.CreateCommand();
        // With includeArchived false, only rows with is_archived = 0 are returned. Both variants
        // are ordered by creation time, oldest first.
        command.CommandText = includeArchived
            ? "SELECT * FROM envelopes ORDER BY created_at_utc;"
            : "SELECT * FROM envelopes WHERE is_archived = 0 ORDER BY created_at_utc;";

        using var reader = command.ExecuteReader();
        var result = new List<Envelope>();
        while (reader.Read())
        {
            // Columns are looked up by name because the query uses SELECT *, so the column order
            // in the table does not matter. Dates are parsed with the round-trip "O" pattern, and
            // CreatedAtUtc is parsed with RoundtripKind, which keeps the DateTimeKind encoded in
            // the stored text.
            result.Add(new Envelope
            {
                Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                CategoryId = reader.IsDBNull(reader.GetOrdinal("category_id"))
                    ? null
                    : Guid.Parse(reader.GetString(reader.GetOrdinal("category_id"))),
                Name = reader.IsDBNull(reader.GetOrdinal("name"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("name")),
                StartDate = DateOnly.ParseExact(
                    reader.GetString(reader.GetOrdinal("start_date")), "O", CultureInfo.InvariantCulture),
                TargetAmount = reader.IsDBNull(reader.GetOrdinal("target_amount"))
                    ? null
                    : decimal.Parse(
                        reader.GetString(reader.GetOrdinal("target_amount")), CultureInfo.InvariantCulture),
                TargetDate = reader.IsDBNull(reader.GetOrdinal("target_date"))
                    ? null
                    : DateOnly.ParseExact(
                        reader.GetString(reader.GetOrdinal("target_date")), "O", CultureInfo.InvariantCulture),
                ResetPeriod = (EnvelopeResetPeriod)reader.GetInt32(reader.GetOrdinal("reset_period")),
                IsArchived = reader.GetInt32(reader.GetOrdinal("is_archived")) != 0,
                CreatedAtUtc = DateTime.Parse(
                    reader.GetString(reader.GetOrdinal("created_at_utc")),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                TrackSpending = reader.GetInt32(reader.GetOrdinal("track_spending")) != 0,
                GroupId = reader.IsDBNull(reader.GetOrdinal("group_id"))
                    ? null
                    : Guid.Parse(reader.GetString(reader.GetOrdinal("group_id"))),
                SortOrder = reader.GetInt32(reader.GetOrdinal("sort_order")),
                Kind = (EnvelopeKind)reader.GetInt32(reader.GetOrdinal("kind")),
                AutoRefill = reader.GetInt32(reader.GetOrdinal("auto_expand")) != 0,
            });
        }

        return result;
    }

    /// <summary>
    /// Планы месяца: Key — конверт, у которого есть строка этого месяца, Value — сумма его записей
    /// за месяц (null, если записей нет).
    /// </summary>
    public Dictionary<Guid, decimal?> GetMonthPlans(int year, int month)
    {
        // The first pass puts a null value for every envelope that has a row for this month, so an
        // envelope with a row but no entries still appears.
        var result = new Dictionary<Guid, decimal?>();
        using (var command = connection.CreateTextCommand("SELECT envelope_id FROM envelope_months WHERE year = @year AND month = @month;"))
        {
            command.WithParameter("@year", year);
            command.WithParameter("@month", month);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result[reader.GetString(0).ParseGuid()] = null;
            }
        }

        // The second pass fills in sums only for keys already added, so an envelope with entries
        // in the month but no month row is left out. These sums include entries of every kind,
        // auto-refill ones too, whereas UpsertMonthPlan compares against a sum that leaves
        // auto-refill entries out.
        foreach (var (id, plan) in MonthEntrySums(year, month))
        {
            if (result.ContainsKey(id))
            {
                result[id] = plan;
            }
        }

        return result;
    }

    /// <summary>Пополнения за месяц по каждому конверту (<c>kind &lt;&gt; Plan</c>).</summary>
    public Dictionary<Guid, decimal> DepositMonthSums(int year, int month) =>
        MonthSums(year, month, "kind <> @skip", ("@skip", (int)EnvelopeEntryKind.Plan));

    /// <summary>Суммы месяца по авто-компенсации (<c>kind = Auto</c>), по конвертам.</summary>
    public Dictionary<Guid, decimal> AutoRefillMonthSums(int year, int month) =>
        MonthSums(year, month, "kind = @only", ("@only", (int)EnvelopeEntryKind.AutoRefill));

    /// <summary>
    /// Serves DepositMonthSums and AutoRefillMonthSums. kindPredicate is pasted into the SQL text
    /// and must use the parameter name carried in kindParam, which is bound by that name.
    /// </summary>
    private Dictionary<Guid, decimal> MonthSums(
        int year, int month, string kindPredicate, (string Name, int Value) kindParam)
    {
        // The month is the half-open range from its first day up to the first day of the next
        // month. For example, year 2024 and month 12 give 2024-12-01 and 2025-01-01. A month
        // outside 1 to 12 makes the DateOnly constructor throw.
        var from = new DateOnly(year, month, 1);
        using var command = connection.CreateTextCommand(
            "SELECT envelope_id, amount FROM envelope_entries\nWHERE date >= @from AND date < @to AND " + kindPredicate + ";");
        // Dates are compared as stored text, so the range depends on FormatDateOnly producing text
        // that sorts in calendar order.
        command.WithParameter("@from", from.FormatDateOnly());
        command.WithParameter("@to", from.AddMonths(1).FormatDateOnly());
        command.WithParameter(kindParam.Name, kindParam.Value);
        using var reader = command.ExecuteReader();
        var sums = new Dictionary<Guid, decimal>();
        while (reader.Read())
        {
            var id = reader.GetString(0).ParseGuid();
            // GetValueOrDefault starts each envelope at 0, so entries of 100 and -30 sum to 70. An
            // envelope with no matching entries is missing from the result rather than mapped to
            // 0.
            sums[id] = sums.GetValueOrDefault(id) + reader.GetString(1).ParseDecimal();
        }

        return sums;
    }

    /// <summary>Суммы всех записей месяца по конвертам.</summary>
    private List<(Guid Key, decimal Sum)> MonthEntrySums(int year, int month)
    {
        // Uses the same month range as MonthSums but no kind filter, so entries of every kind are
        // summed.
        var from = new DateOnly(year, month, 1);
        using var command = connection.CreateTextCommand("""
            SELECT envelope_id, amount FROM envelope_entries
            WHERE date >= @from AND date < @to;
            """);
        command.WithParameter("@from", from.FormatDateOnly());
        command.WithParameter("@to", from.AddMonths(1).FormatDateOnly());
        using var reader = command.ExecuteReader();
        var sums = new Dictionary<Guid, decimal>();
        while (reader.Read())
        {
            var id = reader.GetString(0).ParseGuid();
            sums[id] = sums.GetValueOrDefault(id) + reader.GetString(1).ParseDecimal();
        }

        // The dictionary is turned into a list of pairs, which GetMonthPlans iterates.
        return sums.Select(pair => (pair.Key, pair.Value)).ToList();
    }

    /// <summary>Сумма записей конверта за месяц без авто-компенсации; null, если записей нет.</summary>
    private decimal? MonthEntrySum(Guid envelopeId, int year, int month)
    {
        var from = new DateOnly(year, month, 1);
        using var command = connection.CreateTextCommand("""
            SELECT amount FROM envelope_entries
            WHERE envelope_id = @envelope AND date >= @from AND date < @to AND kind <> @auto;
            """);
        command.WithParameter("@envelope", envelopeId.FormatGuid());
        command.WithParameter("@from", from.FormatDateOnly());
        command.WithParameter("@to", from.AddMonths(1).FormatDateOnly());
        // Auto-refill entries are excluded, so the plan difference that UpsertMonthPlan computes
        // from this sum ignores them.
        command.WithParameter("@auto", (int)EnvelopeEntryKind.AutoRefill);

        using var reader = command.ExecuteReader();
        // The sum starts as null, so a month with no entries returns null, while entries that add
        // up to zero return 0m. UpsertMonthPlan depends on that difference.
        decimal? sum = null;
        while (reader.Read())
        {
            sum = (sum ?? 0m) + reader.GetString(0).ParseDecimal();
        }

        return sum;
    }

    /// <summary>Создаёт строку месяца, если её нет; уже созданная не затирается.</summary>
    public void EnsureMonthRow(Guid envelopeId, int year, int month)
    {
        // ON CONFLICT DO NOTHING makes repeated calls harmless. SQLite can only detect the
        // conflict if the schema has a unique constraint on (envelope_id, year, month).
        using var command = connection.CreateTextCommand("""
            INSERT INTO envelope_months (envelope_id, year, month) VALUES (@envelope, @year, @month)
            ON CONFLICT (envelope_id, year, month) DO NOTHING;
            """);
        command.WithParameter("@envelope", envelopeId.FormatGuid());
        command.WithParameter("@year", year);
        command.WithParameter("@month", month);
        command.ExecuteNonQuery();
    }

    /// <summary>Сумма всех записей конверта по <b>этот</b> месяц включительно.</summary>
    public decimal GetMonthPlanTotalUpTo(Guid envelopeId, int year, int month)
    {
        // There is no lower date bound and no kind filter, so every entry of the envelope dated
        // before the first day of the following month is added. The result is 0, not null, when
        // there are none.
        using var command = connection.CreateTextCommand("""
            SELECT amount FROM envelope_entries
            WHERE envelope_id = @envelope AND date < @to;
            """);
        command.WithParameter("@envelope", envelopeId.FormatGuid());
        // For year 2024 and month 3 the bound is 2024-04-01, so all of March is included.
        command.WithParameter("@to", new DateOnly(year, month, 1).AddMonths(1).FormatDateOnly());
        using var reader = command.ExecuteReader();
        decimal total = 0;
        while (reader.Read())
        {
            total += reader.GetString(0).ParseDecimal();
        }

        return total;
    }

    public List<EnvelopeEntry> GetEntries(Guid envelopeId)
    {
        // Entries are ordered by date, with creation time breaking ties between entries on the
        // same date.
        using var command = connection.CreateTextCommand("""
            SELECT id, date, amount, comment, kind FROM envelope_entries
            WHERE envelope_id = @envelope ORDER BY date, created_at_utc;
            """);
        command.WithParameter("@envelope", envelopeId.FormatGuid());

        using var reader = command.ExecuteReader();
        var result = new List<EnvelopeEntry>();
        while (reader.Read())
        {
            result.Add(new EnvelopeEntry
            {
                Id = reader.GetString(0).ParseGuid(),
                EnvelopeId = envelopeId,
                Date = reader.GetString(1).ParseDateOnly(),
                Amount = reader.GetString(2).ParseDecimal(),
                Comment = reader.GetNullableString(3),
                Kind = (EnvelopeEntryKind)reader.GetInt32(4),
            });
        }

        return result;
    }

    /// <summary>
    /// Правит <b>только ручную</b> запись: сгенерированная пересоздаётся следующим
    /// расписанием, и правка пропала бы без следа.
    /// </summary>
    public void UpdateEntry(Guid entryId, DateOnly date, decimal amount, string? comment)
    {
        // kind = 0 limits the update to manual entries. A missing id and a generated entry both
        // change zero rows and raise the same exception.
        using var command = connection.CreateTextCommand("""
            UPDATE envelope_entries SET date = @date, amount = @amount, comment = @comment
            WHERE id = @id AND kind = 0;
            """);
        command.WithParameter("@id", entryId.FormatGuid());
        command.WithParameter("@date", date.FormatDateOnly());
        command.WithParameter("@amount", amount.FormatDecimal());
        command.WithParameter("@comment", comment);
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Движение не найдено или порождено расписанием.");
        }
    }

    public void DeleteEntry(Guid entryId)
    {
        // Uses the same kind = 0 guard as UpdateEntry, so generated entries cannot be removed one
        // at a time here; DeleteGeneratedEntry removes those.
        using var command = connection.CreateTextCommand("DELETE FROM envelope_entries WHERE id = @id AND kind = 0;");
        command.WithParameter("@id", entryId.FormatGuid());
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("Движение не найдено или порождено расписанием.");
        }
    }

    public void AddEntry(EnvelopeEntry entry)
    {
        // No checks are made here: any amount sign, a null comment and any kind are written as
        // given. UpsertMonthPlan relies on this to store negative differences.
        using var command = connection.CreateTextCommand("""
            INSERT INTO envelope_entries (id, envelope_id, date, amount, comment, kind, created_at_utc)
            VALUES (@id, @envelope, @date, @amount, @comment, @kind, @created);
            """);
        command.WithParameter("@id", entry.Id.FormatGuid());
        command.WithParameter("@envelope", entry.EnvelopeId.FormatGuid());
        command.WithParameter("@date", entry.Date.FormatDateOnly());
        command.WithParameter("@amount", entry.Amount.FormatDecimal());
        command.WithParameter("@comment", entry.Comment);
        command.WithParameter("@kind", (int)entry.Kind);
        command.WithParameter("@created", entry.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    /// <summary>Удаляет все сгенерированные записи и возвращает их число.</summary>
    public int DeleteGeneratedEntries()
    {
        // Every non-manual kind is removed; manual entries, the month plans written by
        // UpsertMonthPlan among them, stay.
        using var command = connection.CreateTextCommand("DELETE FROM envelope_entries WHERE kind <> 0;");
        return command.ExecuteNonQuery();
    }

    /// <summary>Правит сумму сгенерированной записи; ручная не трогается.</summary>
    public void UpdateGeneratedEntryAmount(Guid entryId, decimal amount)
    {
        // kind <> 0 leaves manual entries untouched. The affected-row count is ignored, so a
        // manual or unknown id passes without error.
        using var command = connection.CreateTextCommand("UPDATE envelope_entries SET amount = @amount WHERE id = @id AND kind <> 0;");
        command.WithParameter("@id", entryId.FormatGuid());
        command.WithParameter("@amount", amount.FormatDecimal());
        command.ExecuteNonQuery();
    }

    /// <summary>Убирает сгенерированную запись; ручная не трогается.</summary>
    public void DeleteGeneratedEntry(Guid entryId)
    {
        // A manual or unknown id passes without error here, just as in UpdateGeneratedEntryAmount.
        using var command = connection.CreateTextCommand("DELETE FROM envelope_entries WHERE id = @id AND kind <> 0;");
        command.WithParameter("@id", entryId.FormatGuid());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Записывает план месяца: создаёт строку месяца и добавляет запись на разность между планом
    /// и суммой записей месяца (без авто-компенсации). Если разность нулевая и записи уже есть,
    /// ничего не добавляет.
    /// </summary>
    public void UpsertMonthPlan(Guid envelopeId, int year, int month, decimal? plan)
    {
        // The month row is created first, so GetMonthPlans and UpdateMonthPlansFrom see this month
        // even when no entry is added.
        EnsureMonthRow(envelopeId, year, month);
        var existing = MonthEntrySum(envelopeId, year, month);
        // A null plan counts as 0. For example, plan 500 with existing 300 adds an entry of 200,
        // plan null with existing 300 adds -300 and brings the month to 0, and plan 500 with
        // existing 500 adds nothing.
        var delta = (plan ?? 0m) - (existing ?? 0m);
        // When the month has no entries yet, a zero delta still adds a zero-amount entry. So plan
        // 0 on an empty month leaves an entry, and GetMonthPlans then reports 0 instead of null.
        if (delta == 0 && existing is not null)
        {
            return;
        }

        // The difference entry is dated the first day of the month, so it falls inside that
        // month's range.
        AddEntry(new EnvelopeEntry
        {
            EnvelopeId = envelopeId,
            Date = new DateOnly(year, month, 1),
            Amount = delta,
        });
    }

    /// <summary>Записывает план во все уже созданные месяцы конверта, начиная с указанного.</summary>
    public void UpdateMonthPlansFrom(Guid envelopeId, int year, int month, decimal? plan)
    {
        // All months are collected first, and the reader is closed before UpsertMonthPlan runs its
        // own commands on the same connection.
        var rows = new List<(int Year, int Month)>();
        using (var command = connection.CreateTextCommand("""
            SELECT year, month FROM envelope_months
            WHERE envelope_id = @envelope AND (year * 12 + month) >= @ym;
            """))
        {
            command.WithParameter("@envelope", envelopeId.FormatGuid());
            // Year and month are packed as year * 12 + month so that a single comparison orders
            // them. March 2024 gives 24291, which is above December 2023 at 24288.
            command.WithParameter("@ym", year * 12 + month);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetInt32(0), reader.GetInt32(1)));
            }
        }

        // Only months that already have a row are updated, and later months without a row are not
        // created. Each update runs on its own, outside any transaction.
        foreach (var (rowYear, rowMonth) in rows)
        {
            UpsertMonthPlan(envelopeId, rowYear, rowMonth, plan);
        }
    }

    public void AddContribution(EnvelopeContribution contribution)
    {
        ArgumentNullException.ThrowIfNull(contribution);
        // Zero and negative amounts are rejected before any SQL runs.
        if (contribution.Amount <= 0)
        {
            throw new ArgumentException("Сумма пополнения должна быть больше нуля.", nameof(contribution));
        }

        using var command = connection.CreateTextCommand("""
            INSERT INTO envelope_contributions (id, envelope_id, date, amount, created_at_utc)
            VALUES (@id, @envelope, @date, @amount, @created);
            """);
        command.WithParameter("@id", contribution.Id.FormatGuid());
        command.WithParameter("@envelope", contribution.EnvelopeId.FormatGuid());
        command.WithParameter("@date", contribution.Date.FormatDateOnly());
        command.WithParameter("@amount", contribution.Amount.FormatDecimal());
        command.WithParameter("@created", contribution.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The where text is passed straight into the SQL, and Read binds its parameter by name.
    /// </summary>
    public List<EnvelopeContribution> GetContributions(Guid envelopeId) =>
        Read("WHERE envelope_id = @envelope", ("@envelope", envelopeId.FormatGuid()));

    /// <summary>
    /// An empty where clause selects every contribution.
    /// </summary>
    public List<EnvelopeContribution> GetAllContributions() => Read("");

    private List<EnvelopeContribution> Read(string where, params (string Name, object Value)[] args)
    {
        // where sits between the FROM clause and ORDER BY, so it must be empty or a complete WHERE
        // clause. Results are ordered by date, then by creation time.
        using var command = connection.CreateTextCommand(
            "SELECT id, envelope_id, date, amount, created_at_utc FROM envelope_contributions\n"
            + where + " ORDER BY date, created_at_utc;");
        foreach (var (name, value) in args)
        {
            command.WithParameter(name, value);
        }

        using var reader = command.ExecuteReader();
        var result = new List<EnvelopeContribution>();
        while (reader.Read())
        {
            result.Add(new EnvelopeContribution
            {
                Id = reader.GetString(0).ParseGuid(),
                EnvelopeId = reader.GetString(1).ParseGuid(),
                Date = reader.GetString(2).ParseDateOnly(),
                Amount = reader.GetString(3).ParseDecimal(),
                CreatedAtUtc = reader.GetString(4).ParseDateTime(),
            });
        }

        return result;
    }

    public List<EnvelopeGroup> GetGroups()
    {
        // Groups are ordered by sort_order, with creation time breaking ties.
        using var command = connection.CreateTextCommand("SELECT id, name, sort_order, created_at_utc FROM envelope_groups ORDER BY sort_order, created_at_utc;");
        using var reader = command.ExecuteReader();
        var result = new List<EnvelopeGroup>();
        while (reader.Read())
        {
            result.Add(new EnvelopeGroup
            {
                Id = reader.GetString(0).ParseGuid(),
                Name = reader.GetString(1),
                SortOrder = reader.GetInt32(2),
                CreatedAtUtc = reader.GetString(3).ParseDateTime(),
            });
        }

        return result;
    }

    public void AddGroup(EnvelopeGroup group)
    {
        // A null name throws ArgumentNullException and a blank one throws ArgumentException. The
        // stored name is trimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(group.Name);
        using var command = connection.CreateTextCommand("""
            INSERT INTO envelope_groups (id, name, sort_order, created_at_utc)
            VALUES (@id, @name, @sort, @created);
            """);
        command.WithParameter("@id", group.Id.FormatGuid());
        command.WithParameter("@name", group.Name.Trim());
        command.WithParameter("@sort", group.SortOrder);
        command.WithParameter("@created", group.CreatedAtUtc.FormatDateTimeUtc());
        command.ExecuteNonQuery();
    }

    public void RenameGroup(Guid id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(name));
        using var command = connection.CreateTextCommand("UPDATE envelope_groups SET name = @name WHERE id = @id;");
        command.WithParameter("@id", id.FormatGuid());
        command.WithParameter("@name", name.Trim());
        // An unknown group id throws instead of passing silently.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException($"Группа {id} не найдена.");
        }
    }

    public void DeleteGroup(Guid id)
    {
        // Both statements run in one transaction. Envelopes are detached from the group first, so
        // none is left pointing at a removed group. If either step throws, disposing the
        // uncommitted transaction rolls both back.
        using var transaction = connection.BeginTransaction();

        using var ungroup = connection.CreateTextCommand("UPDATE envelopes SET group_id = NULL WHERE group_id = @id;");
        ungroup.WithParameter("@id", id.FormatGuid());
        // Each command is bound to the transaction explicitly, because Microsoft.Data.Sqlite
        // requires this while a transaction is open on the connection.
        ungroup.Transaction = transaction;
        ungroup.ExecuteNonQuery();

        using var delete = connection.CreateTextCommand("DELETE FROM envelope_groups WHERE id = @id;");
        delete.WithParameter("@id", id.FormatGuid());
        delete.Transaction = transaction;
        // Deleting an unknown id changes nothing and raises no error.
        delete.ExecuteNonQuery();

        transaction.Commit();
    }

    /// <summary>Пачкой переставляет конверты: группа и порядок меняются в одной транзакции.</summary>
    public void SetStackOrder(IReadOnlyList<(Guid Id, Guid? GroupId, int Order)> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list returns before any transaction is opened.
        if (items.Count == 0)
        {
            return;
        }

        using var transaction = connection.BeginTransaction();
        // Every item overwrites both group_id and sort_order, so a null GroupId removes the
        // envelope from its group. Unknown ids are skipped without error, and nothing is saved
        // until the Commit after the last item.
        foreach (var (id, groupId, order) in items)
        {
            using var command = connection.CreateTextCommand("UPDATE envelopes SET group_id = @group, sort_order = @sort WHERE id = @id;");
            command.WithParameter("@id", id.FormatGuid());
            command.WithParameter("@group", groupId?.FormatGuid());
            command.WithParameter("@sort", order);
            command.Transaction = transaction;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public void SetGroupOrder(IReadOnlyList<(Guid Id, int Order)> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Each update runs and commits on its own with no enclosing transaction, and ids that
        // match no group are skipped silently.
        foreach (var (id, order) in items)
        {
            using var command = connection.CreateTextCommand("UPDATE envelope_groups SET sort_order = @sort WHERE id = @id;");
            command.WithParameter("@id", id.FormatGuid());
            command.WithParameter("@sort", order);
            command.ExecuteNonQuery();
        }
    }
}

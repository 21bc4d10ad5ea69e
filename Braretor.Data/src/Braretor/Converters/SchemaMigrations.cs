namespace Braretor.Converters;

/// <summary>
/// Применение миграций книги. Каждая миграция — ровно один шаг версии схемы.
/// </summary>
internal static class SchemaMigrations
{
    /// <summary>
    /// Шаги миграции, с индексом 0 = версия 1. Номер версии == длина массива
    /// (UserVersion = число применённых шагов). Никогда не переставлять и не
    /// вставлять в середину — только дописывать новые шаги в конец.
    /// </summary>
    private static readonly string[] Steps =
    {
        // 001-init.sql
        """
        CREATE TABLE settings (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE accounts (
            id              TEXT PRIMARY KEY,
            name            TEXT NOT NULL,
            type            INTEGER NOT NULL,
            currency_code   TEXT NOT NULL,
            opening_balance TEXT NOT NULL DEFAULT '0',
            opening_date    TEXT NULL,
            note            TEXT NULL,
            is_archived     INTEGER NOT NULL DEFAULT 0,
            is_liquid       INTEGER NOT NULL DEFAULT 1,
            created_at_utc  TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE categories (
            id          TEXT PRIMARY KEY,
            parent_id   TEXT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            name        TEXT NOT NULL,
            kind        INTEGER NOT NULL,
            is_archived INTEGER NOT NULL DEFAULT 0,
            sort_order  INTEGER NOT NULL DEFAULT 0
        ) WITHOUT ROWID;

        CREATE TABLE counterparties (
            id   TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            note TEXT NULL
        ) WITHOUT ROWID;

        CREATE TABLE tags (
            id   TEXT PRIMARY KEY,
            name TEXT NOT NULL UNIQUE
        ) WITHOUT ROWID;

        CREATE TABLE transactions (
            id              TEXT PRIMARY KEY,
            type            INTEGER NOT NULL,
            date_utc        TEXT NOT NULL,
            account_id      TEXT NOT NULL REFERENCES accounts(id) ON DELETE RESTRICT,
            amount          TEXT NOT NULL,
            base_amount     TEXT NOT NULL DEFAULT '0',
            to_account_id   TEXT NULL REFERENCES accounts(id) ON DELETE RESTRICT,
            to_amount       TEXT NULL,
            category_id     TEXT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            counterparty_id TEXT NULL REFERENCES counterparties(id) ON DELETE RESTRICT,
            comment         TEXT NULL,
            created_at_utc  TEXT NOT NULL,
            modified_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;
        CREATE INDEX ix_transactions_date     ON transactions(date_utc);
        CREATE INDEX ix_transactions_account  ON transactions(account_id);
        CREATE INDEX ix_transactions_to_acc   ON transactions(to_account_id);
        CREATE INDEX ix_transactions_category ON transactions(category_id);

        CREATE TABLE transaction_splits (
            id             TEXT PRIMARY KEY,
            transaction_id TEXT NOT NULL REFERENCES transactions(id) ON DELETE CASCADE,
            category_id    TEXT NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            amount         TEXT NOT NULL,
            note           TEXT NULL
        ) WITHOUT ROWID;
        CREATE INDEX ix_splits_transaction ON transaction_splits(transaction_id);

        CREATE TABLE transaction_tags (
            transaction_id TEXT NOT NULL REFERENCES transactions(id) ON DELETE CASCADE,
            tag_id         TEXT NOT NULL REFERENCES tags(id) ON DELETE CASCADE,
            PRIMARY KEY (transaction_id, tag_id)
        ) WITHOUT ROWID;

        CREATE TABLE exchange_rates (
            currency_code TEXT NOT NULL,
            rate_date     TEXT NOT NULL,
            rate_to_base  TEXT NOT NULL,
            source        INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (currency_code, rate_date)
        ) WITHOUT ROWID;
        """,

        // 002-budgets.sql
        """
        CREATE TABLE budgets (
            id             TEXT PRIMARY KEY,
            category_id    TEXT NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            period         INTEGER NOT NULL,
            amount         TEXT NOT NULL,
            start_date     TEXT NOT NULL,
            end_date       TEXT NULL,
            carry_over     INTEGER NOT NULL DEFAULT 0,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;
        CREATE INDEX ix_budgets_category ON budgets(category_id);
        """,

        // 003-goals.sql
        """
        CREATE TABLE goals (
            id             TEXT PRIMARY KEY,
            name           TEXT NOT NULL,
            target_amount  TEXT NOT NULL,
            target_date    TEXT NULL,
            account_id     TEXT NULL REFERENCES accounts(id) ON DELETE RESTRICT,
            saved_amount   TEXT NOT NULL DEFAULT '0',
            start_date     TEXT NOT NULL,
            note           TEXT NULL,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;
        """,

        // 004-envelopes.sql
        """
        CREATE TABLE envelopes (
            id             TEXT PRIMARY KEY,
            category_id    TEXT NOT NULL UNIQUE REFERENCES categories(id) ON DELETE RESTRICT,
            start_date     TEXT NOT NULL,
            target_amount  TEXT NULL,
            target_date    TEXT NULL,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE envelope_entries (
            id                      TEXT PRIMARY KEY,
            envelope_id             TEXT NOT NULL REFERENCES envelopes(id) ON DELETE CASCADE,
            date_utc                TEXT NOT NULL,
            amount                  TEXT NOT NULL,
            kind                    INTEGER NOT NULL,
            counterpart_envelope_id TEXT NULL REFERENCES envelopes(id) ON DELETE SET NULL,
            comment                 TEXT NULL,
            created_at_utc          TEXT NOT NULL
        ) WITHOUT ROWID;
        CREATE INDEX ix_envelope_entries_envelope ON envelope_entries(envelope_id);
        """,

        // 005-assets.sql
        """
        CREATE TABLE assets (
            id             TEXT PRIMARY KEY,
            name           TEXT NOT NULL,
            category       TEXT NULL,
            currency_code  TEXT NOT NULL,
            purchase_date  TEXT NULL,
            purchase_price TEXT NULL,
            location       TEXT NULL,
            attributes     TEXT NULL,
            note           TEXT NULL,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE asset_valuations (
            asset_id   TEXT NOT NULL REFERENCES assets(id) ON DELETE CASCADE,
            value_date TEXT NOT NULL,
            value      TEXT NOT NULL,
            comment    TEXT NULL,
            PRIMARY KEY (asset_id, value_date)
        ) WITHOUT ROWID;
        """,

        // 006-investments.sql
        """
        CREATE TABLE instruments (
            id                TEXT PRIMARY KEY,
            name              TEXT NOT NULL,
            symbol            TEXT NULL,
            currency_code     TEXT NOT NULL,
            quantity_decimals INTEGER NOT NULL DEFAULT 6,
            kind              INTEGER NOT NULL DEFAULT 7,
            sector            TEXT NULL,
            rate_source       INTEGER NOT NULL DEFAULT 0,
            note              TEXT NULL,
            is_archived       INTEGER NOT NULL DEFAULT 0,
            created_at_utc    TEXT NOT NULL
        ) WITHOUT ROWID;

        CREATE TABLE instrument_rates (
            instrument_id TEXT NOT NULL REFERENCES instruments(id) ON DELETE CASCADE,
            rate_date     TEXT NOT NULL,
            price         TEXT NOT NULL,
            source        INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (instrument_id, rate_date)
        ) WITHOUT ROWID;

        CREATE TABLE trades (
            id             TEXT PRIMARY KEY,
            instrument_id  TEXT NOT NULL REFERENCES instruments(id) ON DELETE RESTRICT,
            account_id     TEXT NULL REFERENCES accounts(id) ON DELETE RESTRICT,
            trade_date     TEXT NOT NULL,
            kind           INTEGER NOT NULL,
            quantity       TEXT NOT NULL DEFAULT '0',
            price          TEXT NOT NULL DEFAULT '0',
            amount         TEXT NOT NULL DEFAULT '0',
            fee            TEXT NOT NULL DEFAULT '0',
            comment        TEXT NULL,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;
        CREATE INDEX ix_trades_instrument ON trades(instrument_id);
        """,

        // 007-zbb.sql
        """
        ALTER TABLE envelopes ADD COLUMN monthly_plan TEXT NULL;
        ALTER TABLE envelopes ADD COLUMN priority INTEGER NOT NULL DEFAULT 0;
        """,

        // 008-counterparty-hierarchy.sql
        """
        ALTER TABLE counterparties ADD COLUMN parent_id TEXT NULL REFERENCES counterparties(id) ON DELETE RESTRICT;
        ALTER TABLE counterparties ADD COLUMN is_archived INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE counterparties ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0;
        """,

        // 009-plan-transactions.sql
        """
        ALTER TABLE transactions ADD COLUMN is_posted INTEGER NOT NULL DEFAULT 1;
        CREATE INDEX ix_transactions_posted ON transactions(is_posted);
        """,

        // 010-security-accounts.sql
        """
        ALTER TABLE accounts ADD COLUMN instrument_id  TEXT NULL REFERENCES instruments(id) ON DELETE RESTRICT;
        ALTER TABLE accounts ADD COLUMN spread_percent TEXT NULL;
        """,

        // 011-dated-envelopes.sql
        """
        CREATE TABLE envelopes_new (
            id             TEXT PRIMARY KEY,
            category_id    TEXT NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            name           TEXT NULL,
            start_date     TEXT NOT NULL,
            target_amount  TEXT NULL,
            target_date    TEXT NULL,
            monthly_plan   TEXT NULL,
            priority       INTEGER NOT NULL DEFAULT 0,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;

        INSERT INTO envelopes_new
            (id, category_id, name, start_date, target_amount, target_date, monthly_plan, priority, is_archived, created_at_utc)
        SELECT id, category_id, NULL, start_date, target_amount, target_date, monthly_plan, priority, is_archived, created_at_utc
        FROM envelopes;

        DROP TABLE envelopes;
        ALTER TABLE envelopes_new RENAME TO envelopes;

        ALTER TABLE transactions ADD COLUMN envelope_id TEXT NULL REFERENCES envelopes(id) ON DELETE SET NULL;
        CREATE INDEX ix_transactions_envelope ON transactions(envelope_id);
        """,

        // 012-flat-envelopes.sql
        """
        CREATE TABLE envelopes_new (
            id             TEXT PRIMARY KEY,
            category_id    TEXT NULL REFERENCES categories(id) ON DELETE RESTRICT,
            name           TEXT NULL,
            start_date     TEXT NOT NULL,
            target_amount  TEXT NULL,
            target_date    TEXT NULL,
            monthly_plan   TEXT NULL,
            priority       INTEGER NOT NULL DEFAULT 0,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;

        INSERT INTO envelopes_new
            (id, category_id, name, start_date, target_amount, target_date, monthly_plan, priority, is_archived, created_at_utc)
        SELECT id, category_id, name, start_date, target_amount, target_date, monthly_plan, priority, is_archived, created_at_utc
        FROM envelopes;

        DROP TABLE envelopes;
        ALTER TABLE envelopes_new RENAME TO envelopes;
        """,

        // 013-dated-monthly-plans.sql
        """
        CREATE TABLE envelope_months (
            envelope_id  TEXT NOT NULL REFERENCES envelopes(id) ON DELETE CASCADE,
            year         INTEGER NOT NULL,
            month        INTEGER NOT NULL,
            monthly_plan TEXT NULL,
            PRIMARY KEY (envelope_id, year, month)
        ) WITHOUT ROWID;

        CREATE INDEX ix_envelope_months_ym ON envelope_months(year, month);

        INSERT INTO settings (key, value)
        SELECT 'zbb.income_mode',
               CASE WHEN (SELECT value FROM settings WHERE key = 'zbb.planned_in_distribution') = '1'
                    THEN 'planned' ELSE 'actual' END
        WHERE NOT EXISTS (SELECT 1 FROM settings WHERE key = 'zbb.income_mode');

        DELETE FROM settings WHERE key = 'zbb.planned_in_distribution';
        """,

        // 014-intraday-order.sql
        """
        ALTER TABLE transactions ADD COLUMN intraday_order INTEGER NOT NULL DEFAULT 0;
        """,

        // 015-envelope-spending.sql
        """
        ALTER TABLE envelopes ADD COLUMN track_spending INTEGER NOT NULL DEFAULT 1;
        """,

        // 016-budgetary-account.sql
        """
        ALTER TABLE accounts RENAME COLUMN is_liquid TO on_budget;
        """,

        // 017-envelope-groups.sql
        """
        CREATE TABLE envelope_groups (
            id             TEXT PRIMARY KEY,
            name           TEXT NOT NULL,
            sort_order     INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        ) WITHOUT ROWID;

        ALTER TABLE envelopes ADD COLUMN group_id TEXT NULL REFERENCES envelope_groups(id) ON DELETE SET NULL;
        ALTER TABLE envelopes ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0;
        """,

        // 018-drop-legacy-budgets.sql
        """
        DROP TABLE IF EXISTS budgets;
        """,

        // 019-envelope-kinds.sql
        """
        ALTER TABLE envelopes ADD COLUMN kind INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE envelopes ADD COLUMN auto_expand INTEGER NOT NULL DEFAULT 0;

        UPDATE envelopes SET kind = 1 WHERE target_amount IS NOT NULL;
        """,

        // 020-envelope-cycle.sql
        """
        UPDATE envelopes SET auto_expand = 0 WHERE kind = 2;
        """,

        // 021-envelope-months.sql
        """
        -- Пустышка на случай повторного прогона миграций поверх книги, где таблицу уже дропнули
        CREATE TABLE IF NOT EXISTS envelope_entries (
            id             TEXT PRIMARY KEY,
            envelope_id    TEXT NOT NULL,
            date_utc       TEXT NOT NULL,
            amount         TEXT NOT NULL,
            kind           INTEGER NOT NULL,
            counterpart_envelope_id TEXT NULL,
            comment        TEXT NULL,
            created_at_utc TEXT NOT NULL
        );

        INSERT INTO envelope_months (envelope_id, year, month, monthly_plan)
        SELECT envelope_id,
               CAST(strftime('%Y', date_utc) AS INTEGER),
               CAST(strftime('%m', date_utc) AS INTEGER),
               CAST(SUM(CAST(amount AS REAL)) AS TEXT)
        FROM envelope_entries
        GROUP BY envelope_id, CAST(strftime('%Y', date_utc) AS INTEGER),
                 CAST(strftime('%m', date_utc) AS INTEGER)
        HAVING SUM(CAST(amount AS REAL)) > 0
        ON CONFLICT (envelope_id, year, month) DO UPDATE SET monthly_plan = excluded.monthly_plan;

        DROP TABLE IF EXISTS envelope_entries;
        """,

        // 022-envelope-transactions.sql
        """
        -- IF NOT EXISTS — на случай повторного прогона миграций поверх уже мигрированной книги
        -- (так делают тесты старых миграций, откатывая user_version)
        CREATE TABLE IF NOT EXISTS envelope_entries (
            id             TEXT PRIMARY KEY,
            envelope_id    TEXT NOT NULL REFERENCES envelopes(id) ON DELETE CASCADE,
            date           TEXT NOT NULL,
            amount         TEXT NOT NULL,
            comment        TEXT NULL,
            created_at_utc TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_envelope_entries_envelope ON envelope_entries(envelope_id, date);

        INSERT INTO envelope_entries (id, envelope_id, date, amount, comment, created_at_utc)
        SELECT lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-'
                   || lower(hex(randomblob(2))) || '-' || lower(hex(randomblob(2))) || '-'
                   || lower(hex(randomblob(6))),
               envelope_id,
               printf('%04d-%02d-01', year, month),
               monthly_plan,
               NULL,
               strftime('%Y-%m-%dT%H:%M:%S.000Z', 'now')
        FROM envelope_months
        WHERE monthly_plan IS NOT NULL;

        CREATE TABLE envelope_months_new (
            envelope_id  TEXT NOT NULL REFERENCES envelopes(id) ON DELETE CASCADE,
            year         INTEGER NOT NULL,
            month        INTEGER NOT NULL,
            PRIMARY KEY (envelope_id, year, month)
        ) WITHOUT ROWID;

        INSERT INTO envelope_months_new (envelope_id, year, month)
        SELECT envelope_id, year, month FROM envelope_months;

        DROP TABLE envelope_months;
        ALTER TABLE envelope_months_new RENAME TO envelope_months;
        CREATE INDEX IF NOT EXISTS ix_envelope_months_ym ON envelope_months(year, month);
        """,

        // 023-drop-envelope-settings.sql
        """
        DELETE FROM settings WHERE key IN ('zbb.carryover_mode', 'zbb.income_mode');
        """,

        // 024-smart-envelopes.sql
        """
        ALTER TABLE envelopes RENAME COLUMN monthly_plan TO refill_amount;
        ALTER TABLE envelopes ADD COLUMN reset_period INTEGER NOT NULL DEFAULT 0;
        UPDATE envelopes SET reset_period = 1 WHERE kind = 0;

        ALTER TABLE envelope_entries ADD COLUMN kind INTEGER NOT NULL DEFAULT 0;
        """,

        // 025-pot-cleanup.sql
        """
        UPDATE envelope_entries SET kind = 0 WHERE kind = 2;
        ALTER TABLE envelopes DROP COLUMN refill_amount;
        ALTER TABLE envelopes DROP COLUMN priority;
        """,

        // 026-envelope-targets.sql
        """
        CREATE TABLE envelope_contributions (
            id             TEXT PRIMARY KEY,
            envelope_id    TEXT NOT NULL REFERENCES envelopes(id) ON DELETE CASCADE,
            date           TEXT NOT NULL,
            amount         TEXT NOT NULL,
            created_at_utc TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_envelope_contributions_envelope
            ON envelope_contributions(envelope_id, date);

        UPDATE envelopes
           SET target_date = date(max(start_date, date('now', 'localtime')), '+1 year')
         WHERE kind = 1 AND target_date IS NULL;

        UPDATE envelopes SET reset_period = 0 WHERE kind = 1;
        """,

        // 027-pot-plan.sql
        """
        DELETE FROM envelope_entries WHERE kind <> 0;
        """,

        // 028-debts.sql
        """
        CREATE TABLE debt_parties (
            id             TEXT PRIMARY KEY,
            name           TEXT NOT NULL,
            kind           INTEGER NOT NULL DEFAULT 0,
            contact        TEXT NULL,
            note           TEXT NULL,
            is_archived    INTEGER NOT NULL DEFAULT 0,
            created_at_utc TEXT NOT NULL
        );

        CREATE TABLE debts (
            id                    TEXT PRIMARY KEY,
            party_id              TEXT NOT NULL REFERENCES debt_parties(id) ON DELETE CASCADE,
            direction             INTEGER NOT NULL,
            subject               INTEGER NOT NULL DEFAULT 0,
            amount                TEXT NOT NULL,
            currency_code         TEXT NOT NULL,
            base_amount           TEXT NOT NULL,
            date                  TEXT NOT NULL,
            due_date              TEXT NULL,
            comment               TEXT NULL,
            origin_transaction_id TEXT NULL,
            is_closed             INTEGER NOT NULL DEFAULT 0,
            created_at_utc        TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_debts_party ON debts(party_id, date);

        ALTER TABLE transactions ADD COLUMN debt_id TEXT NULL REFERENCES debts(id) ON DELETE SET NULL;
        CREATE INDEX IF NOT EXISTS ix_transactions_debt ON transactions(debt_id);
        """,
    };

    /// <summary>
    /// The target schema version, which is the number of entries in Steps (28 with the scripts
    /// listed above). Migrate treats any user_version at or above this value as already up to date,
    /// so appending a script to Steps is what raises the target by one.
    /// </summary>
    public static long MigrationCount => Steps.Length;

    /// <summary>
    /// Runs every step from the book's current version up to Steps.Length, one committed
    /// transaction per step. When it returns normally, user_version equals MigrationCount. Any
    /// exception from a step escapes to the caller after foreign keys have been switched back on.
    /// Steps committed before the failure stay in place, and the version records exactly how far
    /// the migration got.
    /// </summary>
    public static void Migrate(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // A freshly created SQLite file reports user_version 0, so a new book starts at Steps[0],
        // the initial script that creates the base tables.
        long current = ReadVersion(conn);
        // The comparison is >= rather than ==. A book already at a higher version than this build
        // knows (for example 30 against 28 steps) is left untouched: nothing is rolled back and no
        // step runs.
        if (current >= Steps.Length)
        {
            return;
        }

        // foreign_keys = OFF на время миграций: некоторые пересоздают таблицы,
        // на которые ссылаются FK-индексы; внутри транзакции PRAGMA — no-op,
        // поэтому выключаем его (и включим обратно) на уровне соединения.
        Execute(conn, "PRAGMA foreign_keys = OFF;");
        // The try/finally pairs the OFF above with the ON below. Without it, a failing step would
        // leave the connection with foreign-key enforcement disabled for all later work. Some
        // steps drop and recreate a referenced table, for example the envelopes rebuild in steps
        // 11 and 12. With enforcement on, SQLite performs an implicit delete before DROP TABLE,
        // which would fire the ON DELETE CASCADE on the table's dependent rows.
        try
        {
            // v is both the array index of the next script and the number of scripts applied so
            // far. For example, a book at user_version 20 runs Steps[20] through Steps[27] (the
            // scripts commented 021 to 028) and writes versions 21 through 28 along the way. The
            // loop bound is Steps.Length, so newly appended scripts are picked up without any
            // other change.
            for (long v = current; v < Steps.Length; v++)
            {
                // Each step gets its own transaction, so a step's DDL and DML land on disk
                // together with its version number or not at all. If any statement throws, the
                // using disposes the transaction without Commit, which rolls back the step.
                // user_version then still names the last completed step, and the next Migrate call
                // resumes with the step that failed.
                using var tx = conn.BeginTransaction();
                // A step's text holds several statements (CREATE, INSERT, DROP, ALTER and so on).
                // Microsoft.Data.Sqlite runs them in order within one ExecuteNonQuery call. The
                // first statement that fails stops the rest and throws before Commit is reached.
                using (var cmd = ConversionExtensions.CreateTextCommand(conn, Steps[v]))
                {
                    // Microsoft.Data.Sqlite requires a command on a connection with an open
                    // transaction to be bound to that transaction explicitly, and throws if it is
                    // not. Without this assignment the script would not run.
                    cmd.Transaction = tx;
                    // Runs the whole step script. Its row counts are not needed, so the return
                    // value is ignored.
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = ConversionExtensions.CreateTextCommand(conn, $"PRAGMA user_version = {v + 1};"))
                {
                    // The version update goes into the same transaction as the script, so the
                    // header value can never claim a step that was rolled back. The reverse also
                    // holds: a committed step is never left unrecorded.
                    cmd.Transaction = tx;
                    // Writes the new version into the database header. It only becomes visible
                    // once the transaction commits.
                    cmd.ExecuteNonQuery();
                }

                // The commit point of one step. From here on the book is durably at version v + 1.
                // A failure in a later iteration does not undo this step.
                tx.Commit();
            }
        }
        finally
        {
            Execute(conn, "PRAGMA foreign_keys = ON;");
        }
    }

    private static void Execute(Microsoft.Data.Sqlite.SqliteConnection conn, string sql)
    {
        // No Transaction is assigned. This is only valid while the connection has no open
        // transaction, which both call sites in Migrate guarantee.
        using var cmd = ConversionExtensions.CreateTextCommand(conn, sql); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the schema version stored in the database header. Migrate uses it as the number of
    /// steps already applied and therefore as the starting index into Steps.
    /// </summary>
    private static long ReadVersion(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = ConversionExtensions.CreateTextCommand(conn, "PRAGMA user_version;");
        // Microsoft.Data.Sqlite reports SQLite integers as Int64, so the boxed value unboxes
        // directly to long. A file that has never been migrated yields 0, which makes Migrate
        // start from the first step.
        return (long)cmd.ExecuteScalar()!;
    }

}

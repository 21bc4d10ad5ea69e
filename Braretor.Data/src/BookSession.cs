/*
 * Builds one repository per data area, all over the same open database connection, and exposes
 * them with the base currency and premium flag. BaseCurrencyCode is read once in the constructor,
 * while IsPremium asks Settings on every read. Disposing the session disposes the database those
 * repositories share.
 */
using System;

namespace Braretor.Data;

/// <summary>
/// Рабочая сессия: открытая книга и репозитории, работающие через её соединение.
/// При закрытии сессии закрывается и база.
/// </summary>
public sealed class BookSession : IDisposable
{
	public BookDatabase Database { get; }
	public SettingsRepository Settings { get; }
	public AccountRepository Accounts { get; }
	public CategoryRepository Categories { get; }
	public CounterpartyRepository Counterparties { get; }
	public TagRepository Tags { get; }
	public TransactionRepository Transactions { get; }
	public ExchangeRateRepository Rates { get; }
	public GoalRepository Goals { get; }
	public EnvelopeRepository Envelopes { get; }
	public AssetRepository Assets { get; }
	public InstrumentRepository Instruments { get; }
	public TradeRepository Trades { get; }
	public DebtRepository Debts { get; }

	/// <summary>
	/// Snapshot taken when the session is built; a later settings change shows up only in a new
	/// session.
	/// </summary>
	public string BaseCurrencyCode { get; }
	public bool IsPremium => Settings.PremiumEnabled;

	public BookSession(BookDatabase database)
	{
		ArgumentNullException.ThrowIfNull(database);
		Database = database;
		Settings = new SettingsRepository(database.Connection);
		Accounts = new AccountRepository(database.Connection);
		Categories = new CategoryRepository(database.Connection);
		Counterparties = new CounterpartyRepository(database.Connection);
		Tags = new TagRepository(database.Connection);
		Transactions = new TransactionRepository(database.Connection);
		Rates = new ExchangeRateRepository(database.Connection);
		Goals = new GoalRepository(database.Connection);
		Envelopes = new EnvelopeRepository(database.Connection);
		Assets = new AssetRepository(database.Connection);
		Instruments = new InstrumentRepository(database.Connection);
		Trades = new TradeRepository(database.Connection);
		Debts = new DebtRepository(database.Connection);
		// Must come after Settings is assigned, since it reads through that repository.
		BaseCurrencyCode = Settings.BaseCurrencyCode;
	}

	/// <summary>
	/// Only the database is disposed; the repositories get no Dispose call of their own.
	/// </summary>
	public void Dispose() => Database.Dispose();
}

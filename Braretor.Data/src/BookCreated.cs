/*
 * Immutable result pairing a BookDatabase with its recovery key, which may be null.
 */
using Microsoft.Data.Sqlite;

namespace Braretor.Data;

public sealed record BookCreated(BookDatabase Database, string? RecoveryKey);

using Microsoft.Data.Sqlite;

namespace Braretor.Data;

/// <summary>
/// Password and Kdf are nullable; Kdf defaults to null.
/// </summary>
public sealed record BookOptions(string FilePath, string? Password, KdfParams? Kdf = null);

/// <summary>
/// Pairs the newly created database with its recovery key.
/// </summary>
public sealed record BookCreated(BookDatabase Database, string RecoveryKey);

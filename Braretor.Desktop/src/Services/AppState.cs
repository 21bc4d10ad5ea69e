using System.Collections.Generic;

namespace Braretor.Desktop.Services;

public sealed class AppState
{
    /// <summary>
    /// DatabaseManager sets this at startup; afterwards it stays non-null.
    /// </summary>
    public string? ActivePath { get; set; }

    public List<DatabaseEntry> Databases { get; set; } = new();

    // folder override for backups; null/empty → default folder
    public string? BackupFolder { get; set; }
}

/*
 * Reads and writes the app state as JSON, by default in databases.json under the user's roaming
 * application-data folder. Both methods swallow every exception, so a missing or unreadable file
 * loads as a fresh empty state and a failed write is silently lost.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Braretor.Desktop.Services;

public static class AppConfigStore
{
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Kanvert",
            "databases.json");

    public static AppState Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A JSON literal null deserializes to null, which also falls back to a fresh
                // state.
                return JsonSerializer.Deserialize<AppState>(json) ?? new AppState();
            }
        }
        catch
        {
            // corrupted config — return empty state
        }
        return new AppState();
    }

    public static void Save(AppState state, string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // Relaxed escaping keeps non-ASCII characters in names unescaped in the file.
            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            File.WriteAllText(path, JsonSerializer.Serialize(state, opts));
        }
        catch
        {
            // swallow — config persistence is best‑effort
        }
    }
}

/*
 * StartAsync writes the caller's rows under a fixed header into a temp file. It then picks a port,
 * starts stubs/cbr_stub.py with the port and the file path, and waits for the script's first
 * output line before publishing the URL. Tests therefore only call the server after it reports it
 * is listening. Dispose undoes each step in turn: it restores the variable, stops the process if
 * it is still running, and deletes the table.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Braretor.Tests;

/// <summary>Заглушка ЦБ РФ stubs/cbr_stub.py на свободном порту с таблицей курсов; BRARETOR_CBR_URL смотрит на неё до Dispose.</summary>
internal sealed class CbrStandIn : IDisposable
{
    private readonly string _table = Path.GetTempFileName();
    /// <summary>
    /// The value is read at construction, before StartAsync overwrites the variable, so Dispose can
    /// put back whatever was there. Putting back null removes the variable.
    /// </summary>
    private readonly string? _saved = Environment.GetEnvironmentVariable("BRARETOR_CBR_URL");
    private Process _process = null!;

    public static async Task<CbrStandIn> StartAsync(string rows)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Braretor.sln"))) root = Path.GetDirectoryName(root)!;
        var standIn = new CbrStandIn();
        File.WriteAllText(standIn._table, "date;code;nominal;value;name\n" + rows);
        // Port 0 makes the OS choose a free loopback port. The listener is stopped right away so
        // the Python process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        standIn._process = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "cbr_stub.py"), port.ToString(), standIn._table])
            { RedirectStandardOutput = true })!;
        // Waits for the first stdout line, which must start with "listening". If the script exits
        // without printing, ReadLineAsync returns null and the assertion fails.
        Assert.StartsWith("listening", await standIn._process.StandardOutput.ReadLineAsync());
        Environment.SetEnvironmentVariable("BRARETOR_CBR_URL", $"http://127.0.0.1:{port}/scripts/XML_daily.asp");
        return standIn;
    }

    /// <summary>Останавливает заглушку: адрес остаётся, но никто не отвечает.</summary>
    public void Stop()
    {
        _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BRARETOR_CBR_URL", _saved);
        // Dispose checks HasExited first, so a test that already called Stop does not kill the
        // process a second time.
        if (!_process.HasExited) Stop();
        _process.Dispose();
        File.Delete(_table);
    }
}

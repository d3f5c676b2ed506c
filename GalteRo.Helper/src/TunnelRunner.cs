using System.Diagnostics;
using System.Text;
using GalteRo.Core;

namespace GalteRo.Service;

/// <summary>
/// Запускает движок sing-box с конфигурацией приложения и останавливает его.
/// </summary>
public sealed class TunnelRunner
{
    private readonly object _gate = new();
    private Process? _engine;

    private static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalteRo");

    /// <summary>Stops a running engine first, so at most one tunnel is up.</summary>
    public void Start(string config)
    {
        // The engine ships next to the helper.
        var exe = Path.Combine(AppContext.BaseDirectory, "sing-box.exe");
        if (!File.Exists(exe))
        {
            throw VpnException.NoEngine();
        }

        lock (_gate)
        {
            Stop();
            var file = Path.Combine(Directory.CreateDirectory(DataDir).FullName, "config.json");
            AtomicStateFile.Write(file, Encoding.UTF8.GetBytes(config));
            var start = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = DataDir };
            start.ArgumentList.Add("run");
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add(file);
            _engine = Process.Start(start);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_engine is { HasExited: false })
            {
                _engine.Kill(entireProcessTree: true);
                _engine.WaitForExit(5000);
            }

            _engine?.Dispose();
            _engine = null;
        }
    }
}

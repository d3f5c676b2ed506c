using System.Text;
using System.Text.Json;

namespace GalteRo.Service;

/// <summary>
/// Команды приложения по pipe: одна строка JSON {"command":"start","config":"…"} или
/// {"command":"stop"}, в ответ одна строка {"ok":true} или {"ok":false,"error":"…"}.
/// </summary>
public sealed class PipeServer(PipeAccess access, TunnelRunner runner) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One client at a time: the next pipe instance is created after this one is answered.
        while (!stoppingToken.IsCancellationRequested)
        {
            await using var pipe = access.Create();
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(stoppingToken);
                await writer.WriteLineAsync(Handle(line));
                // The answer must reach the client before this end of the pipe is closed.
                pipe.WaitForPipeDrain();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // The client went away mid-request; wait for the next one.
            }

            // The client is disconnected, so the instance is gone before the next one is created.
            if (pipe.IsConnected) pipe.Disconnect();
        }
    }

    private string Handle(string? line)
    {
        try
        {
            using var document = JsonDocument.Parse(line ?? "");
            var root = document.RootElement;
            switch (root.GetProperty("command").GetString())
            {
                case "start":
                    runner.Start(root.GetProperty("config").GetString() ?? "");
                    break;
                case "stop":
                    runner.Stop();
                    break;
                default:
                    return JsonSerializer.Serialize(new { ok = false, error = "unknown command" });
            }

            return JsonSerializer.Serialize(new { ok = true });
        }
        catch (Exception e)
        {
            // Engine errors (e.g. VpnException.NoEngine) travel back to the app as its text.
            return JsonSerializer.Serialize(new { ok = false, error = e.Message });
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        runner.Stop();
    }
}

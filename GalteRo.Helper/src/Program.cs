using System.Security.Principal;
using GalteRo.Service;
using Microsoft.Extensions.Hosting;

// GalteRoHelper — точка входа.
//
// Usage: GalteRoHelper.exe --sid <SID>
//   --sid — SID единственного пользователя, которому будет выдан доступ
//   к pipe. Аргументы проверяются ДО регистрации службы с SCM.
//
// Коды выхода:
//   0  — нормальный останов;
//   78 — ошибка конфигурации (нет/некорректный --sid).
if (!TryParseSid(args, out var sid))
{
    return 78;
}

var builder = Host.CreateApplicationBuilder();

builder.Services.AddWindowsService(options => options.ServiceName = "GalteRoHelper");
// The parsed SID is fixed for the service's lifetime.
builder.Services.AddSingleton(new PipeAccess(sid));
builder.Services.AddSingleton<TunnelRunner>();
builder.Services.AddHostedService<PipeServer>();

// Run blocks until the host stops, so 0 is returned only after a normal shutdown.
builder.Build().Run();
return 0;

static bool TryParseSid(string[] args, out SecurityIdentifier sid)
{
    sid = null!;
    // Exactly two arguments are required; any extra or reordered argument is a configuration
    // error, not ignored.
    if (args.Length != 2 || args[0] != "--sid")
    {
        return false;
    }

    try
    {
        sid = new SecurityIdentifier(args[1]);
    }
    catch (ArgumentException)
    {
        // A malformed SID string makes the constructor throw ArgumentException, which maps to exit
        // code 78.
        return false;
    }

    // Принимаем только реальные SID учётных записей (семейство S-1-5-21-…):
    // WELL_KNOWN (напр. S-1-1-0 Everyone) и т.п. — ошибка конфигурации.
    return sid.IsAccountSid();
}

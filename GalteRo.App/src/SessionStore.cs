using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Сессия аккаунта между запусками: хранится в папке данных, защищённая DPAPI текущего
/// пользователя.
/// </summary>
public static class SessionStore
{
    public sealed record Session(string Value, long ExpiresAt, string Email)
    {
        public bool IsValid => Value.Length > 0 && ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private const string FileName = "session.bin";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DraneNia session v1");

    /// <summary>A missing, unreadable or undecryptable file gives null: signed out.</summary>
    public static Session? Load()
    {
        try { return JsonSerializer.Deserialize<Session>(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppStorage.Root, FileName)), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }

    /// <summary>null deletes the saved session.</summary>
    public static void Save(Session? session)
    {
        if (session == null)
        {
            AppStorage.Delete(FileName);
            return;
        }
        AppStorage.Ensure();
        AtomicStateFile.Write(Path.Combine(AppStorage.Root, FileName), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser));
    }
}

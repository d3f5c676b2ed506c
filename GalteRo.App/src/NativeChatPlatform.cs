using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteRo.Core;

namespace GalteRo.App;

/// <summary>
/// Клиент чата для Windows: аккаунт и вход через сайт, локальное состояние под DPAPI.
/// </summary>
public static class NativeChatPlatform
{
    public static NativeChatClient Create(ApiClient api, WindowsChatTransport transport)
    {
        string Stamp() => api.Session is { IsValid: true } session ? session.Value : "";

        // The owner is the account's user id from the overview, as ChatNotify takes it.
        async Task<ChatHubAccount> Resolve()
        {
            var stamp = Stamp();
            var overview = await api.RequestJsonAsync("/api/miniapp/vpn/v2/overview");
            var owner = overview.Body is { } body && body.TryGetProperty("user", out var user) ? NativeChatClient.Text(user, "id") : "";
            return new ChatHubAccount(owner, stamp);
        }

        async Task<string> Sso()
        {
            var sso = await api.RequestJsonAsync("/api/messenger/sso");
            return sso.Body is { } body ? NativeChatClient.Text(body, "token") : "";
        }

        return new NativeChatClient(Stamp, Resolve, Sso, transport, new Vault());
    }

    /// <summary>
    /// Each owner's state in its own file, named by the SHA-256 of the owner id; the owner id is
    /// mixed into the protection entropy.
    /// </summary>
    private sealed class Vault : IChatVault
    {
        private static string FileFor(string owner) => "chat-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner))).ToLowerInvariant() + ".bin";

        private static byte[] Entropy(string owner) => Encoding.UTF8.GetBytes("DraneNia chat v1:" + owner);

        /// <summary>null for a missing or unreadable file: the client starts a fresh state.</summary>
        public ChatLocalState Load(string owner)
        {
            try { return JsonSerializer.Deserialize<ChatLocalState>(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(AppStorage.Root, FileFor(owner))), Entropy(owner), DataProtectionScope.CurrentUser))!; }
            catch { return null!; }
        }

        public void Save(string owner, ChatLocalState state)
        {
            AppStorage.Ensure();
            AtomicStateFile.Write(Path.Combine(AppStorage.Root, FileFor(owner)), ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), Entropy(owner), DataProtectionScope.CurrentUser));
        }

        public void Delete(string owner) => AppStorage.Delete(FileFor(owner));
    }
}

/*
 * Tests the chat client without a network. ChatCrypto is checked for sealing one message to
 * several devices, one of them through a prekey, and for sealing history under a recovery code.
 * NativeChatClient.Allowed is checked as a path and method filter. The last test drives two
 * NativeChatClient instances against ChatServer, an in-memory IChatTransport, through sign-in,
 * prekey upload, sending, reading, backup and restore. MemoryVault keeps each device's local state
 * as JSON in a dictionary.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalteRo.Core;
using Xunit;

namespace GalteRo.Tests;

public class ChatTests
{
    [Fact]
    public void CryptoRoundTripsDirectAndPrekeyEnvelopes()
    {
        using var alice = ChatCrypto.NewIdentity();
        using var bob = ChatCrypto.NewIdentity();
        using var prekey = ChatCrypto.NewIdentity();
        var devices = new[]
        {
            new ChatCrypto.Device("bob-1", ChatCrypto.PublicKey(bob)),
            new ChatCrypto.Device("bob-2", ChatCrypto.PublicKey(bob), 7, ChatCrypto.PublicKey(prekey)),
        };
        var envelope = ChatCrypto.Seal("{\"text\":\"привет\"}", alice, "alice-1", devices);

        // The prekey lookup returns the prekey's private key only for id "7". Any other id yields
        // null.
        ECDiffieHellman Prekey(string id) => id == "7" ? prekey : null!;
        Assert.StartsWith("3.7.", envelope.Keys["bob-2"]);
        Assert.Equal("{\"text\":\"привет\"}", ChatCrypto.Open(envelope.Iv, envelope.Ct, envelope.Keys["bob-1"], "alice-1", ChatCrypto.PublicKey(alice), bob, "bob-1", Prekey));
        Assert.Equal("{\"text\":\"привет\"}", ChatCrypto.Open(envelope.Iv, envelope.Ct, envelope.Keys["bob-2"], "alice-1", ChatCrypto.PublicKey(alice), bob, "bob-2", Prekey));
        // Opening bob-1's key under the device id bob-2 returns null rather than throwing. So does
        // opening bob-2's key when the prekey lookup finds no key.
        Assert.Null(ChatCrypto.Open(envelope.Iv, envelope.Ct, envelope.Keys["bob-1"], "alice-1", ChatCrypto.PublicKey(alice), bob, "bob-2", Prekey));
        Assert.Null(ChatCrypto.Open(envelope.Iv, envelope.Ct, envelope.Keys["bob-2"], "alice-1", ChatCrypto.PublicKey(alice), bob, "bob-2", _ => null!));
    }

    [Fact]
    public void HistorySealsUnderNormalisedCodeAndRefusesAnotherCode()
    {
        // The recovery code is normalised before use, so "ab-12 cd" and "AB12CD" open the same
        // blob. One changed character makes OpenHistory throw a CryptographicException, unlike
        // Open, which returns null.
        var sealedHistory = ChatCrypto.SealHistory("ab-12 cd", Encoding.UTF8.GetBytes("[]"));

        Assert.Equal("[]", Encoding.UTF8.GetString(ChatCrypto.OpenHistory("AB12CD", sealedHistory)));
        Assert.ThrowsAny<CryptographicException>(() => ChatCrypto.OpenHistory("AB12CE", sealedHistory));
    }

    [Fact]
    public void AllowedKeepsTheClientToItsApi()
    {
        // Chat ids must be positive, fragments are refused, and methods are checked per path. So
        // DELETE /api/me and anything outside /api are rejected.
        Assert.True(NativeChatClient.Allowed("/api/chats/12/messages?limit=100", "GET"));
        Assert.True(NativeChatClient.Allowed("/api/backup", "POST"));
        Assert.False(NativeChatClient.Allowed("/api/chats/0/messages", "GET"));
        Assert.False(NativeChatClient.Allowed("/api/chats/1/messages#x", "GET"));
        Assert.False(NativeChatClient.Allowed("/api/me", "DELETE"));
        Assert.False(NativeChatClient.Allowed("/admin", "GET"));
    }

    [Fact]
    public async Task SignInSendReadBackupAndRestore()
    {
        // Alice's vault is seeded with a recovery code before sign-in, so her later backup is
        // sealed under it. Bob starts with an empty vault.
        var server = new ChatServer();
        var aliceVault = new MemoryVault();
        aliceVault.Save("7", new ChatLocalState { RecoveryCode = "ABCD1234" });
        var alice = Client(server, aliceVault, "7");
        var bob = Client(server, new MemoryVault(), "8");

        // EnsureAsync signs in through the SSO callback and uploads the current prekey. The vault
        // then marks that prekey Uploaded, and the server holds the same id under the device.
        await alice.EnsureAsync();
        await bob.EnsureAsync();
        Assert.True(alice.SignedIn);
        Assert.Equal(7, alice.UserId);
        var saved = aliceVault.Load("7");
        Assert.True(saved.Prekeys[saved.CurrentPrekey.ToString()].Uploaded);
        Assert.Equal(saved.CurrentPrekey, server.Prekeys[saved.Device].Id);

        var chat = JsonSerializer.SerializeToElement(new { id = 1 });
        // The id returned to Alice must equal the id field of the single row Bob reads back. Bob's
        // plain text must match what Alice sent.
        var id = await alice.SendAsync(chat, new { type = "text", text = "привет" });
        var rows = await bob.MessagesAsync(1);
        Assert.Equal(id, NativeChatClient.Number(rows.Single().GetProperty("m"), "id"));
        Assert.Equal("привет", NativeChatClient.Text(rows.Single().GetProperty("plain"), "text"));

        await alice.BackupAsync();
        Assert.True(alice.HasBackup);
        // A fresh device for user 7 has no local state. A wrong code fails with
        // ChatRequestException. The lower-case hyphenated code opens the backup, RestoreAsync
        // returns 1, and the message reads back on the new device.
        var newDevice = Client(server, new MemoryVault(), "7");
        await Assert.ThrowsAsync<ChatRequestException>(() => newDevice.RestoreAsync("WRONG999"));
        Assert.Equal(1, await newDevice.RestoreAsync("abcd-1234"));
        Assert.Equal("привет", NativeChatClient.Text((await newDevice.MessagesAsync(1)).Single().GetProperty("plain"), "text"));
    }

    /// <summary>
    /// Each client gets a fixed stamp, a hub account owned by the user id, and the SSO string
    /// "sso-" plus that id. The fake server parses the SSO string back into the user id.
    /// </summary>
    static NativeChatClient Client(ChatServer server, MemoryVault vault, string owner) =>
        new(() => "stamp-" + owner, () => Task.FromResult(new ChatHubAccount(owner, "stamp-" + owner)), () => Task.FromResult("sso-" + owner), server, vault);

    sealed class MemoryVault : IChatVault
    {
        readonly Dictionary<string, string> _states = new();
        /// <summary>
        /// State is kept as JSON text, so each Load returns a new object rather than the saved one.
        /// An unknown owner yields null.
        /// </summary>
        public ChatLocalState Load(string owner) => _states.TryGetValue(owner, out var json) ? JsonSerializer.Deserialize<ChatLocalState>(json)! : null!;
        public void Save(string owner, ChatLocalState state) => _states[owner] = JsonSerializer.Serialize(state);
        public void Delete(string owner) => _states.Remove(owner);
    }

    /// <summary>Answers as the chat server does: SSO per device, prekeys, one chat, the backup blob.</summary>
    sealed class ChatServer : IChatTransport
    {
        /// <summary>
        /// Each issued token maps to its user, a device id numbered in issue order, and the public
        /// key sent at sign-in.
        /// </summary>
        readonly Dictionary<string, (long User, string Device, string Public)> _tokens = new();
        readonly List<JsonObject> _messages = new();
        public readonly Dictionary<string, (long Id, string Public)> Prekeys = new();
        byte[]? _backup;

        public Task<ChatReply> SendAsync(string method, string path, string token, byte[]? data = null, string contentType = "application/json")
        {
            // A body is parsed only when it is JSON. The backup case keeps the raw data either
            // way.
            var body = contentType == "application/json" && data != null ? JsonNode.Parse(data) : null;
            var known = token != null && _tokens.ContainsKey(token);
            var me = known ? _tokens[token!] : default;
            object? reply;
            // Requests are routed on method plus path without the query, and every case but
            // sign-in needs a known token. Unmatched requests get 404 with a known token and 401
            // otherwise.
            switch (method + " " + path.Split('?')[0])
            {
                case "POST /api/sso":
                    var user = long.Parse(((string)body!["sso"]!)["sso-".Length..]);
                    var issued = "token-" + Guid.NewGuid().ToString("N");
                    // Example: the first sign-in issues device-1 and the second device-2. The SSO
                    // string "sso-7" yields user 7.
                    var device = "device-" + (_tokens.Count + 1);
                    _tokens[issued] = (user, device, (string)body["device"]!["public_key"]!);
                    reply = new { user = new { id = user }, token = issued, device_id = device };
                    break;
                case "GET /api/me" when known:
                    reply = new { user = new { id = me.User }, has_backup = _backup != null };
                    break;
                case "GET /api/prekey" when known:
                    reply = new { id = Prekeys.TryGetValue(me.Device, out var current) ? current.Id : 0 };
                    break;
                case "POST /api/prekey" when known:
                    Prekeys[me.Device] = ((long)body!["id"]!, (string)body["public_key"]!);
                    reply = new { ok = true };
                    break;
                case "GET /api/chats/1/devices" when known:
                    // Every device of every user is listed with its prekey. The dictionary indexer
                    // throws if a device has not uploaded one, so both clients must have run
                    // EnsureAsync first.
                    reply = new { devices = _tokens.Values.Select(d => new { id = d.Device, pub = d.Public, prekey_id = Prekeys[d.Device].Id, prekey_pub = Prekeys[d.Device].Public }) };
                    break;
                case "POST /api/chats/1/messages" when known:
                    var message = body!.AsObject();
                    // The server fills in id, sender, sender device and sender key, so message ids
                    // count from 1 in posting order.
                    message["id"] = _messages.Count + 1;
                    message["sender"] = me.User;
                    message["sender_device"] = me.Device;
                    message["sender_pub"] = me.Public;
                    _messages.Add(message);
                    reply = new { id = _messages.Count };
                    break;
                case "GET /api/chats/1/messages" when known:
                    // Each row is a deep copy whose wrapped field is the reader's own entry from
                    // the message keys, or null when the message has no entry for that device.
                    reply = new { messages = _messages.Select(m => { var row = m.DeepClone().AsObject(); row["wrapped"] = m["keys"]![me.Device]?.DeepClone(); return row; }) };
                    break;
                case "GET /api/backup" when known:
                    // The backup comes back as the raw bytes that were posted, or 404 when none
                    // has been posted yet.
                    return Task.FromResult(_backup == null ? new ChatReply(404, "{}"u8.ToArray()) : new ChatReply(200, _backup));
                case "POST /api/backup" when known:
                    _backup = data;
                    reply = new { ok = true };
                    break;
                default:
                    return Task.FromResult(new ChatReply(known ? 404 : 401, "{\"error\":\"no\"}"u8.ToArray()));
            }
            return Task.FromResult(new ChatReply(200, JsonSerializer.SerializeToUtf8Bytes(reply)));
        }
    }
}

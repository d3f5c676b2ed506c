/*
 * Plain data types for a chat client: a listener account and reply records, a prekey with an
 * upload flag, mutable local state with credentials, string-keyed prekeys and JSON history, and an
 * exception carrying a numeric status.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalteRo.Core;

/// <summary>Аккаунт слушателя почтового ящика.</summary>
public sealed record ChatHubAccount(string Owner, string Stamp);

/// <summary>Ответ слушателя почтового ящика.</summary>
public sealed record ChatReply(int Status, byte[] Data);

public sealed class ChatPrekey
{
    public string Private { get; set; } = "";
    public long Created { get; set; }
    public bool Uploaded { get; set; }
}

public sealed class ChatLocalState
{
    public long UserId { get; set; }
    public string Identity { get; set; } = "";
    public string Token { get; set; } = "";
    public string Device { get; set; } = "";
    public string RecoveryCode { get; set; } = "";
    public long CurrentPrekey { get; set; }
    public Dictionary<string, ChatPrekey> Prekeys { get; set; } = new();
    /// <summary>
    /// Each stored JsonElement stays readable only while its JsonDocument is undisposed, unless it
    /// was cloned.
    /// </summary>
    public Dictionary<string, JsonElement> History { get; set; } = new();
}

public sealed class ChatRequestException(int status, string message) : Exception(message)
{
    /// <summary>
    /// Kept beside the message so callers can branch on the status code.
    /// </summary>
    public int Status { get; } = status;
}

/*
 * Defines storage of per-owner chat state and a transport that sends token-authenticated chat
 * requests with optional body bytes.
 */
using System.Text.Json;

namespace GalteRo.Core;

public interface IChatVault
{
    ChatLocalState Load(string owner);
    void Save(string owner, ChatLocalState state);
    void Delete(string owner);
}

public interface IChatTransport
{
    Task<ChatReply> SendAsync(string method, string path, string token, byte[]? data = null, string contentType = "application/json");
}

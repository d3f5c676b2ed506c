/*
 * Connects one signed-in account to a remote chat service: it signs in through single sign-on,
 * keeps per-owner local state in a vault (identity key, token, device id, prekeys, decrypted
 * history, recovery code), and encrypts or decrypts messages, files and history backups. Public
 * operations first await EnsureAsync, which resolves the account for the current stamp, loads or
 * creates its state, confirms or replaces the token and rotates the prekey. Outgoing calls pass
 * through Direct, which checks the path against a per-method allow-list. Replies mostly go through
 * Parse, which turns unreadable or non-2xx replies into ChatRequestException. After each await,
 * Guard stops the work if the stamp changed or the account object was swapped.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalteRo.Core;

public sealed class NativeChatClient
{
    /// <summary>
    /// Lets only one EnsureAsync run at a time, so concurrent callers do not sign in twice or race
    /// while replacing the token.
    /// </summary>
    private readonly SemaphoreSlim _auth=new(1,1);
    /// <summary>
    /// Taken by Reset, by the account and state swap in EnsureAsync, and by Save; other reads and
    /// writes of _state and _validated happen outside it.
    /// </summary>
    private readonly object _stateLock=new();
    /// <summary>
    /// Returns the current outer sign-in stamp, which is compared with ChatHubAccount.Stamp; an
    /// empty value means nobody is signed in.
    /// </summary>
    private readonly Func<string> _stamp;
    private readonly Func<Task<ChatHubAccount>> _resolve;
    private readonly Func<Task<string>> _sso;
    private readonly IChatTransport _http;
    private readonly IChatVault _vault;
    private ChatHubAccount _account;
    private ChatLocalState _state;
    private bool _validated;
    public bool HasBackup{get;private set;}
    public long UserId=>_state?.UserId??0;
    public bool HasRecoveryCode=>!string.IsNullOrEmpty(_state?.RecoveryCode);
    /// <summary>
    /// All four conditions must hold; MediaAsync uses this to decide whether to attach the token or
    /// send the request anonymously.
    /// </summary>
    public bool SignedIn=>_validated&&_account!=null&&_stamp()==_account.Stamp&&!string.IsNullOrEmpty(_state?.Token);
    public string Owner=>_account?.Owner??"";
    public NativeChatClient(Func<string> stamp,Func<Task<ChatHubAccount>> resolve,Func<Task<string>> sso,IChatTransport http,IChatVault vault){_stamp=stamp;_resolve=resolve;_sso=sso;_http=http;_vault=vault;}
    /// <summary>
    /// Clears only the in-memory copy; the vault keeps its data, so the next EnsureAsync reloads it
    /// for the same owner.
    /// </summary>
    public void Reset()
    {
        lock(_stateLock)
        {
            _account=null;
            _state=null;
            _validated=false;
            HasBackup=false;
        }
    }
    /// <summary>
    /// Compares the stamp and also the reference to _account, so after Reset or a re-resolve even
    /// an account with the same stamp fails the check with 401.
    /// </summary>
    private void Guard(ChatHubAccount account)
    {
        if(_stamp()!=account.Stamp||_account!=account)throw new ChatRequestException(401,Localizer.Translate("Аккаунт изменился. Откройте чат заново."));
    }
    /// <summary>
    /// Runs Guard inside the lock, so state is not written under an owner that was swapped out in
    /// the meantime.
    /// </summary>
    private void Save(ChatHubAccount account)
    {
        lock(_stateLock)
        {
            Guard(account);
            _vault.Save(account.Owner,_state);
        }
    }
    /// <summary>
    /// Checks the 64 MiB cap first, then parses before checking the status, so error replies can
    /// supply their own message; a body that is not JSON raises the reply's status even when that
    /// status is 200.
    /// </summary>
    private static JsonElement Parse(ChatReply reply)
    {
        if(reply.Data.Length>64*1024*1024) throw new ChatRequestException(413,Localizer.Translate("Ответ чата слишком большой."));
        JsonElement j;
        // The root is cloned because the document is disposed at the end of this statement.
        try{using var d=JsonDocument.Parse(reply.Data);j=d.RootElement.Clone();}
        catch(JsonException){throw new ChatRequestException(reply.Status,Localizer.Translate("Не удалось прочитать ответ MelveVan."));}
        // The message comes from "error", else "detail", else the generic text.
        if(reply.Status<200||reply.Status>=300)throw new ChatRequestException(reply.Status,Text(j,"error",Text(j,"detail",Localizer.Translate("MelveVan не выполнил запрос."))));
        return j;
    }
    /// <summary>
    /// Returns the string form of any non-null value, so 42 gives "42" and an object gives its raw
    /// JSON; a missing key, a null value or a non-object root give the fallback.
    /// </summary>
    public static string Text(JsonElement j,string key,string fallback="")=>j.ValueKind==JsonValueKind.Object&&j.TryGetProperty(key,out var v)&&v.ValueKind!=JsonValueKind.Null&&v.ValueKind!=JsonValueKind.Undefined?v.ToString():fallback;
    /// <summary>
    /// Both 42 and "42" give 42; 4.5, text or a missing key give 0, and callers treat 0 as absent.
    /// </summary>
    public static long Number(JsonElement j,string key)=>long.TryParse(Text(j,key),out var v)?v:0;
    /// <summary>
    /// Only the JSON literal true counts; the string "true" gives false.
    /// </summary>
    public static bool Flag(JsonElement j,string key)=>j.ValueKind==JsonValueKind.Object&&j.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.True;
    public static JsonElement[] Rows(JsonElement j,string key)
    {
        if(j.ValueKind!=JsonValueKind.Object||!j.TryGetProperty(key,out var v)||v.ValueKind!=JsonValueKind.Array)return Array.Empty<JsonElement>();
        return v.EnumerateArray().Select(x=>x.Clone()).ToArray();
    }
    /// <summary>
    /// Rejects long paths, fragments, backslashes and control characters before matching. Only the
    /// part before the first '?' is matched, so the query is free-form:
    /// "/api/chats/12/messages?limit=100" passes as GET, while "/api/chats/012/messages" fails
    /// because ids must start with 1-9.
    /// </summary>
    public static bool Allowed(string path,string method)
    {
        if(path.Length>4096||path.Contains('#')||path.Contains('\\')||path.Any(char.IsControl))return false;
        var route=path.Split('?')[0];
        // Any method outside these four maps to "(?!)", which matches nothing.
        var pattern=method switch
        {
            "GET"=>@"^/api/(me|prekey|chats|backup|backup/key/mode|users/find|chats/[1-9][0-9]*/(messages|devices)|files/[A-Za-z0-9_-]{6,128}|social/(feed|people|me|notifications|profiles/[1-9][0-9]*|posts/[1-9][0-9]*|media/[a-f0-9]{32}|moderation/reports))$",
            "POST"=>@"^/api/(sso|prekey|files|backup|backup/key|backup/key/send|chats/(direct|create)|chats/[1-9][0-9]*/(messages|read|messages/[1-9][0-9]*/(edit|delete))|social/(posts|media|notifications/read|posts/[1-9][0-9]*/(like|repost|report)|profiles/[1-9][0-9]*/(follow|mute)|moderation/reports/[1-9][0-9]*))$",
            "PUT"=>@"^/api/social/profile$",
            "DELETE"=>@"^/api/social/posts/[1-9][0-9]*$",
            _=>"(?!)"
        };
        // If matching exceeds 100 ms, the regex engine throws RegexMatchTimeoutException, which
        // propagates instead of returning false.
        return Regex.IsMatch(route,pattern,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100));
    }
    /// <summary>
    /// A null token sends the call without a token; EnsureAsync's SSO call and PublicAsync rely on
    /// that.
    /// </summary>
    private async Task<ChatReply> Direct(string method,string path,string token,byte[] bytes=null,string contentType="application/json")
    {
        if(!Allowed(path,method))throw new ChatRequestException(400,Localizer.Translate("Недопустимый запрос MelveVan."));
        return await _http.SendAsync(method,path,token,bytes,contentType);
    }
    private static byte[] Body(object body)=>JsonSerializer.SerializeToUtf8Bytes(body);
    /// <summary>
    /// With force=true the stored token is not checked and the cached validation is ignored, so the
    /// flow goes straight to SSO.
    /// </summary>
    public async Task EnsureAsync(bool force=false)
    {
        await _auth.WaitAsync();
        try
        {
            var stamp=_stamp();
            if(string.IsNullOrEmpty(stamp)){Reset();throw new ChatRequestException(401,Localizer.Translate("Войдите в DraneNia."));}
            // Resolves only when the cached account's stamp differs. The stamp is read again after
            // the await to catch a change during resolve. Owner must be an optional minus followed
            // by 1 to 20 digits without a leading zero before it is used as the vault key.
            if(_account?.Stamp!=stamp)
            {
                var account=await _resolve();
                if(account.Stamp!=stamp||_stamp()!=stamp||!Regex.IsMatch(account.Owner,"^-?[1-9][0-9]{0,19}$"))
                    throw new ChatRequestException(401,Localizer.Translate("Аккаунт изменился."));
                var state=_vault.Load(account.Owner)??new ChatLocalState();
                // The identity is created once per owner and saved before any network call, so the
                // later SSO registers the public key of this stored identity.
                if(state.Identity.Length==0)
                {
                    using var identity=ChatCrypto.NewIdentity();
                    state.Identity=Convert.ToBase64String(identity.ExportPkcs8PrivateKey());
                    _vault.Save(account.Owner,state);
                }
                // Clears _validated so the new account's token is checked again.
                lock(_stateLock){_account=account;_state=state;_validated=false;}
            }
            var owner=_account;
            Guard(owner);
            if(_validated&&!force)return;
            if(!force&&!string.IsNullOrEmpty(_state.Token))
            {
                // A stored token that /api/me accepts with 200 is enough: bind the user, record
                // the backup flag and rotate the prekey.
                var stored=await Direct("GET","/api/me",_state.Token,null);Guard(owner);if(stored.Status==200)
                {
                    var me=Parse(stored);ValidateUser(me.GetProperty("user"));HasBackup=Flag(me,"has_backup");_validated=true;await Rotate(owner);return;
                }
                // Other failures throw through Parse and keep the token; only a 401 clears it and
                // falls through to SSO.
                if(stored.Status!=401)Parse(stored);
                _state.Token="";Save(owner);
            }
            var sso=await _sso();Guard(owner);
            using var priv=ChatCrypto.ImportPrivate(Convert.FromBase64String(_state.Identity));
            var j=Parse(await Direct("POST","/api/sso",null,Body(new
            {
                sso,device=new{name="DraneNia · Windows",public_key=ChatCrypto.PublicKey(priv)}
            })));Guard(owner);
            ValidateUser(j.GetProperty("user"));
            _state.Token=Text(j,"token");_state.Device=Text(j,"device_id");
            // Accepts a token of 16 to 4096 characters and a device id of 1 to 128 characters;
            // anything else fails with 502.
            if(_state.Token.Length<16||_state.Token.Length>4096||_state.Device.Length is <1 or >128)
                throw new ChatRequestException(502,Localizer.Translate("Сервис не подтвердил вход в чат."));
            // The token is saved before the profile fetch, so it persists even if that fetch
            // fails.
            Save(owner);_validated=true;
            var profile=Parse(await Direct("GET","/api/me",_state.Token,null));Guard(owner);HasBackup=Flag(profile,"has_backup");await Rotate(owner);
        }
        finally{_auth.Release();}
    }
    /// <summary>
    /// Binds local state to the first positive server user id; a later different id fails with 409,
    /// so one owner's history is not mixed with another chat account.
    /// </summary>
    private void ValidateUser(JsonElement user)
    {
        var id=Number(user,"id");
        if(id<=0)throw new ChatRequestException(502,Localizer.Translate("Сервис не подтвердил аккаунт чата."));
        if(_state.UserId!=0&&_state.UserId!=id)
            throw new ChatRequestException(409,Localizer.Translate("К DraneNia привязан другой аккаунт чата. Сначала удалите локальные данные прежнего чата в настройках."));
        _state.UserId=id;
    }
    /// <summary>
    /// Replaces a missing prekey, or one older than 7 days (604,800,000 ms), with a new id in
    /// 1..int.MaxValue-1, because GetInt32's upper bound is exclusive. Uploads when the key was
    /// never uploaded or the server reports a different id.
    /// </summary>
    private async Task Rotate(ChatHubAccount owner)
    {
        var server=Parse(await Direct("GET","/api/prekey",_state.Token,null));Guard(owner);var serverId=Number(server,"id");
        var now=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();var id=_state.CurrentPrekey;
        _state.Prekeys.TryGetValue(id.ToString(),out var key);
        if(key==null||now-key.Created>7L*24*60*60*1000)
        {
            using var pair=ChatCrypto.NewIdentity();
            id=RandomNumberGenerator.GetInt32(1,int.MaxValue);key=new ChatPrekey{Private=Convert.ToBase64String(pair.ExportPkcs8PrivateKey()),Created=now};
            // The new key is saved before the upload, so a failed upload leaves it stored with
            // Uploaded false and the upload is retried on the next rotation.
            _state.CurrentPrekey=id;_state.Prekeys[id.ToString()]=key;Save(owner);
        }
        if(!key.Uploaded||serverId!=id)
        {
            using var pair=ChatCrypto.ImportPrivate(Convert.FromBase64String(key.Private));
            Parse(await Direct("POST","/api/prekey",_state.Token,Body(new{id,public_key=ChatCrypto.PublicKey(pair)})));Guard(owner);
            key.Uploaded=true;
        }
        // Keys older than 21 days are dropped, but never the current one; the younger ones stay so
        // MessagesAsync can still open messages sealed to earlier prekeys. ToArray collects the
        // keys first because the dictionary cannot change while it is enumerated.
        foreach(var old in _state.Prekeys.Where(x=>x.Key!=id.ToString()&&now-x.Value.Created>21L*24*60*60*1000).Select(x=>x.Key).ToArray())_state.Prekeys.Remove(old);
        Save(owner);
    }
    /// <summary>
    /// On a 401 the token is cleared and sign-in forced, but only GET is sent again; any other
    /// method passes the 401 reply to Parse, which throws.
    /// </summary>
    public async Task<JsonElement> JsonAsync(string path,string method="GET",object body=null)
    {
        await EnsureAsync();
        var owner=_account;
        Guard(owner);
        var token=_state.Token;
        var reply=await Direct(method,path,token,body==null?null:Body(body));
        Guard(owner);
        if(reply.Status==401)
        {
            if(_state.Token==token)
            {
                // A concurrent EnsureAsync may have already replaced the token. Do not
                // erase the fresh token or mark a valid new session unvalidated.
                _state.Token="";
                _validated=false;
                Save(owner);
            }
            // The retry sends no body, which suits GET, and uses whatever token the forced sign-in
            // stored.
            if(method=="GET"){await EnsureAsync(true);Guard(owner);reply=await Direct(method,path,_state.Token,null);Guard(owner);}
        }
        return Parse(reply);
    }
    /// <summary>
    /// Sends no token and accepts a narrower set of routes than Allowed, which Direct still applies
    /// as well.
    /// </summary>
    public async Task<JsonElement> PublicAsync(string path)
    {
        if(!Regex.IsMatch(path.Split('?')[0],"^/api/social/(feed|posts/[1-9][0-9]*|profiles/[1-9][0-9]*)$"))
            throw new ChatRequestException(400,Localizer.Translate("Недопустимый публичный запрос."));
        return Parse(await Direct("GET",path,null));
    }
    /// <summary>
    /// Fetches up to 100 messages, older than before when it is positive. Each result is an object
    /// {m, plain}. A cached entry is reused when the message is unedited or its _ed equals the
    /// server's edited value: with edited=1800 and cached _ed=1700 the message is decrypted again.
    /// </summary>
    public async Task<JsonElement[]> MessagesAsync(long chatId,long before=0)
    {
        await EnsureAsync();
        var owner=_account;Guard(owner);
        var raw=await JsonAsync($"/api/chats/{chatId}/messages?limit=100"+(before>0?$"&before={before}":""));Guard(owner);
        var output=new List<JsonElement>();
        using var identity=ChatCrypto.ImportPrivate(Convert.FromBase64String(_state.Identity));
        // Collects the prekey objects created by OpenKey so the finally block disposes them;
        // OpenKey returns null for an unknown prekey id.
        var opened=new List<System.Security.Cryptography.ECDiffieHellman>();
        System.Security.Cryptography.ECDiffieHellman OpenKey(string id)
        {
            if(!_state.Prekeys.TryGetValue(id,out var key))return null;
            var p=ChatCrypto.ImportPrivate(Convert.FromBase64String(key.Private));opened.Add(p);return p;
        }
        try
        {
            foreach(var m in Rows(raw,"messages"))
            {
                var historyKey=chatId+":"+Number(m,"id");
                if(_state.History.TryGetValue(historyKey,out var cacheFast)&&(Number(m,"edited")==0||Number(cacheFast,"_ed")==Number(m,"edited")))
                {output.Add(JsonSerializer.SerializeToElement(new{m,plain=(JsonElement?)cacheFast}));continue;}
                var plain=ChatCrypto.Open(Text(m,"iv"),Text(m,"ct"),Text(m,"wrapped"),Text(m,"sender_device"),Text(m,"sender_pub"),identity,_state.Device,OpenKey);
                if(plain!=null)
                {
                    try
                    {
                        using var document=JsonDocument.Parse(plain);
                        var root=document.RootElement;
                        var cached=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(root.GetRawText());
                        // _ed records the edit value so a later edit invalidates this entry.
                        if(Number(m,"edited")>0)cached["_ed"]=JsonSerializer.SerializeToElement(Number(m,"edited"));
                        var element=JsonSerializer.SerializeToElement(cached);
                        _state.History[historyKey]=element;
                        output.Add(JsonSerializer.SerializeToElement(new{m,plain=(JsonElement?)element}));
                        continue;
                    }
                    catch(JsonException){}
                }
                else if(_state.History.TryGetValue(historyKey,out var cached))
                {output.Add(JsonSerializer.SerializeToElement(new{m,plain=(JsonElement?)cached}));continue;}
                // Reached when decryption returned a result that is not a JSON object and no cache
                // was used, or when it returned null and no cache exists; plain is then null.
                output.Add(JsonSerializer.SerializeToElement(new{m,plain=(JsonElement?)null}));
            }
            // Newly cached plaintexts are saved once per page.
            Save(owner);
            return output.ToArray();
        }
        finally{foreach(var key in opened)key.Dispose();}
    }
    /// <summary>
    /// Plain chats send the payload as-is. Otherwise the payload is sealed to every device the
    /// server lists for the chat. Returns the new message id, or editId for an edit.
    /// </summary>
    public async Task<long> SendAsync(JsonElement chat,object payload,long editId=0)
    {
        await EnsureAsync();
        var owner=_account;Guard(owner);
        var id=Number(chat,"id");
        object body;
        if(Flag(chat,"plain"))
            body=new{plain=payload};
        else
        {
            var deviceList=await JsonAsync($"/api/chats/{id}/devices");Guard(owner);
            var devices=Rows(deviceList, "devices")
                .Select(d=>new ChatCrypto.Device(Text(d,"id"),Text(d,"pub"),Number(d,"prekey_id"),Text(d,"prekey_pub")))
                .ToArray();
            // With no devices nobody could read the message, so sending stops with 409.
            if(devices.Length==0)throw new ChatRequestException(409,Localizer.Translate("В чате нет доступных устройств. Обновите чат."));
            using var identity=ChatCrypto.ImportPrivate(Convert.FromBase64String(_state.Identity));
            var envelope=ChatCrypto.Seal(JsonSerializer.Serialize(payload),identity,_state.Device,devices);
            body=new{iv=envelope.Iv,ct=envelope.Ct,keys=envelope.Keys};
        }
        var path=$"/api/chats/{id}/messages"+(editId>0?$"/{editId}/edit":"");
        var token=_state.Token;
        var reply=Parse(await Direct("POST",path,token,Body(body)));Guard(owner);
        var messageId=editId>0?editId:Number(reply,"id");
        // Only encrypted chats with a known id are cached; a reply without "id" gives 0 and skips
        // caching.
        if(messageId>0&&!Flag(chat,"plain"))
        {
            var cachedElement=JsonSerializer.SerializeToElement(payload);
            if(editId>0)
            {
                var dictionary=JsonSerializer.Deserialize<Dictionary<string,JsonElement>>(cachedElement.GetRawText());
                // Stores the reply's edited value as _ed so MessagesAsync sees a match and reuses
                // this entry.
                dictionary["_ed"]=JsonSerializer.SerializeToElement(Number(reply,"edited"));
                cachedElement=JsonSerializer.SerializeToElement(dictionary);
            }
            _state.History[id+":"+messageId]=cachedElement;
            Save(owner);
        }
        return messageId;
    }
    /// <summary>
    /// Downloads the backup, decrypts it with the code and accepts only an array of
    /// ["digits:digits", object] pairs, at most 50,000; one malformed entry rejects the whole copy.
    /// A remote entry wins when it is missing locally or its _ed is larger: local 0 and remote 5
    /// gives remote, equal values keep local. Returns the number merged.
    /// </summary>
    public async Task<int> RestoreAsync(string code)
    {
        await EnsureAsync();
        var owner=_account;Guard(owner);
        var returned=await Direct("GET","/api/backup",_state.Token,null);Guard(owner);
        // The status is checked directly because the body of a non-200 reply is not parsed here.
        if(returned.Status!=200)throw new ChatRequestException(returned.Status,Localizer.Translate("Резервная копия переписки пока недоступна."));
        byte[] raw;
        try{raw=ChatCrypto.OpenHistory(code,returned.Data);}
        catch(CryptographicException){throw new ChatRequestException(400,Localizer.Translate("Ключ восстановления не подходит."));}
        try
        {
            using var document=JsonDocument.Parse(raw);
            var entries=new Dictionary<string,JsonElement>();
            if(document.RootElement.ValueKind!=JsonValueKind.Array)throw new ChatRequestException(400,Localizer.Translate("Повреждённая копия переписки."));
            foreach(var entry in document.RootElement.EnumerateArray())
            {
                if(entry.ValueKind!=JsonValueKind.Array||entry.GetArrayLength()!=2||
                   entry[0].ValueKind!=JsonValueKind.String||entry[1].ValueKind!=JsonValueKind.Object||
                   !System.Text.RegularExpressions.Regex.IsMatch(entry[0].GetString(),"^[0-9]+:[0-9]+$"))
                    throw new ChatRequestException(400,Localizer.Translate("Повреждённая копия переписки."));
                entries[entry[0].GetString()]=entry[1].Clone();
                // A duplicate key overwrites the earlier entry and is not counted twice.
                if(entries.Count>50000)throw new ChatRequestException(413,Localizer.Translate("Копия переписки слишком большая."));
            }
            Guard(owner);
            var merged=0;
            foreach(var (key,value) in entries)
                if(!_state.History.TryGetValue(key,out var local)||Number(value,"_ed")>Number(local,"_ed"))
                {_state.History[key]=value;merged++;}
            // The stored code is normalised, so "ab-12 cd" becomes "AB12CD".
            _state.RecoveryCode=new string(code.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
            Save(owner);
            return merged;
        }
        finally{CryptographicOperations.ZeroMemory(raw);}
    }
    /// <summary>
    /// Does nothing unless the server reports a backup and a recovery code is stored locally.
    /// </summary>
    public async Task RestoreSavedAsync()
    {
        await EnsureAsync();
        if(HasBackup&&HasRecoveryCode)await RestoreAsync(_state.RecoveryCode);
    }
    /// <summary>
    /// Returns without work when no recovery code is stored.
    /// </summary>
    public async Task BackupAsync()
    {
        await EnsureAsync();
        var owner=_account;Guard(owner);
        if(!HasRecoveryCode)return;
        var key=_state.RecoveryCode;
        // Re-download the existing encrypted transcript before replacing it. A failed
        // merge therefore cannot upload a smaller local cache over remote history.
        var existing=await Direct("GET","/api/backup",_state.Token);Guard(owner);
        // A 404 is accepted only while the server has not reported a backup; local history then
        // becomes the first copy.
        if(existing.Status==200)
        {
            // If the merge throws, the exception propagates and the upload below is skipped.
            await RestoreAsync(key);
        }
        else if(existing.Status!=404||HasBackup)throw new ChatRequestException(existing.Status,Localizer.Translate("Не удалось обновить копию переписки. Локальная история сохранена."));
        Guard(owner);
        // Uses the same array of [key, value] pairs that RestoreAsync accepts; the plain buffer is
        // zeroed once it is sealed.
        var originalData=JsonSerializer.SerializeToUtf8Bytes(_state.History.Select(p=>new object[]{p.Key,p.Value}).ToArray());
        byte[] enc;
        try{enc=ChatCrypto.SealHistory(key,originalData);}finally{CryptographicOperations.ZeroMemory(originalData);}
        Guard(owner);Parse(await Direct("POST","/api/backup",_state.Token,enc,"application/octet-stream"));Guard(owner);HasBackup=true;
    }
    /// <summary>
    /// Expects a payload in the shape UploadFileAsync returns; Allowed limits file_id to 6-128
    /// URL-safe characters.
    /// </summary>
    public async Task<byte[]> FileAsync(JsonElement payload)
    {
        await EnsureAsync();
        var owner=_account;
        var fileId=Text(payload,"file_id");
        var reply=await Direct("GET","/api/files/"+fileId,_state.Token,null);
        Guard(owner);
        if(reply.Status!=200)throw new ChatRequestException(reply.Status,Localizer.Translate("Файл недоступен."));
        return ChatCrypto.Decrypt(Convert.FromBase64String(Text(payload,"key")),Convert.FromBase64String(Text(payload,"iv")),reply.Data);
    }
    /// <summary>
    /// Does not call EnsureAsync; the token is attached only when already SignedIn, otherwise the
    /// request goes out anonymously.
    /// </summary>
    public async Task<byte[]> MediaAsync(string id)
    {
        if(!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new ChatRequestException(400,Localizer.Translate("Некорректное вложение."));
        ChatHubAccount owner=null;string token=null;
        if(SignedIn){owner=_account;Guard(owner);token=_state.Token;}
        var reply=await Direct("GET","/api/social/media/"+id,token,null);
        if(owner!=null)Guard(owner);
        if(reply.Status!=200)throw new ChatRequestException(reply.Status,Localizer.Translate("Вложение недоступно."));
        return reply.Data;
    }
    public async Task<JsonElement> UploadFileAsync(byte[] bytes,string name,string mime)
    {
        // The 20 MiB cap (20,971,520 bytes) is checked before signing in.
        if(bytes.Length>20*1024*1024)throw new ChatRequestException(413,Localizer.Translate("Файл больше 20 МБ."));
        await EnsureAsync();
        var owner=_account;
        // Each file gets a new 32-byte key and 12-byte IV. The key array is zeroed afterwards, but
        // its base64 copy stays in the returned payload that SendAsync and FileAsync use.
        var key=RandomNumberGenerator.GetBytes(32);var iv=RandomNumberGenerator.GetBytes(12);
        try
        {
            var encrypted=ChatCrypto.Encrypt(key,iv,bytes);
            var uploaded=Parse(await Direct("POST","/api/files",_state.Token,encrypted,"application/octet-stream"));
            Guard(owner);
            return JsonSerializer.SerializeToElement(new{type="file",file_id=Text(uploaded,"file_id"),key=Convert.ToBase64String(key),iv=Convert.ToBase64String(iv),name,mime,size=bytes.Length});
        }
        finally{CryptographicOperations.ZeroMemory(key);}
    }
}

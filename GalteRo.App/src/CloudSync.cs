/*
 * Keeps a local folder and a cloud file tree in two-way sync, using a saved record for each path
 * of how both sides looked when they last matched. Start sets up a file watcher and a 30-second
 * timer, and both lead to Kick. Kick runs Pass on a worker thread and lets only one pass run at a
 * time. Pass fetches the remote tree through Call and scans the local tree. It settles folders
 * first and files second, then rebuilds and saves the per-path state. User settings and sync state
 * are stored in separate files, and UploadAsync is a separate one-way upload that keeps no state.
 */
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.VisualBasic.FileIO;

namespace GalteRo.App;

/// <summary>
/// Папка «Balance Cloud» — двусторонняя синхронизация с облачным хранилищем. Для каждого файла
/// запоминается, каким он был на обеих сторонах при последней синхронизации; по этому признаку
/// отличается правка с компьютера, правка в облаке и правка на обеих сторонах сразу.
/// </summary>
public sealed class CloudSync
{
    /// <summary>
    /// The constructor is private, so every caller shares this one instance with its settings,
    /// timer and watcher.
    /// </summary>
    public static readonly CloudSync Shared = new();

    /// <summary>Настройки пользователя.</summary>
    public sealed class Settings
    {
        public bool Enabled { get; set; }
        public bool Paused { get; set; }
        /// <summary>Где лежит папка на компьютере. Если не задано — «Balance Cloud» в папке
        /// пользователя.</summary>
        public string? Folder { get; set; }
        /// <summary>Папки, которые не синхронизируются с этим компьютером и остаются только
        /// в облаке.</summary>
        public List<string> Excluded { get; set; } = new();
    }

    /// <summary>Файл или папка в дереве одной из сторон.</summary>
    private sealed record Item(bool Dir, long Size, double Mtime);
    /// <summary>Запись о файле в последний раз, когда обе стороны совпали.</summary>
    private sealed record Entry(bool Dir, long Size, long Rmtime, double Lmtime);

    /// <summary>
    /// One client serves the whole process. Cookies are turned off, so the session reaches the
    /// server only through the explicit Cookie header that Call adds. The 30-minute timeout leaves
    /// room for large transfers.
    /// </summary>
    private static readonly HttpClient Http = MakeHttp();
    private static HttpClient MakeHttp()
    {
        return new HttpClient(new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
        })
        { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Loaded once in the constructor and changed in place by Action, Choose and Pass. Each of
    /// those changes is followed by Save.
    /// </summary>
    private Settings _s;
    private readonly object _gate = new();
    private Func<string?>? _session;
    private Timer? _timer;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Together these form the guard that keeps passes from overlapping: _running marks a pass in
    /// progress and is only changed under _gate, while _again asks for one more pass.
    /// </summary>
    private bool _running, _again;
    private Timer? _debounce;

    /// <summary>Вызывается, когда меняется состояние, из любого потока.</summary>
    public event Action<string>? OnStatus;
    public string Status { get; private set; } = L.T("Синхронизация выключена");
    /// <summary>
    /// Sorted top-level remote folder names, excluded ones included, from the last successful
    /// RemoteTree. Choose lists these names.
    /// </summary>
    public List<string> LastTops { get; private set; } = new();

    private CloudSync() => _s = Load();

    public bool Enabled => _s.Enabled;
    public bool Paused => _s.Paused;
    /// <summary>
    /// Without a saved folder, the path falls back to a fixed folder name inside the user profile.
    /// </summary>
    public string FolderPath =>
        _s.Folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Balance Cloud");

    /// <summary>Короткое имя выбранной папки.</summary>
    public string Folder => Path.GetFileName(FolderPath.TrimEnd('\\', '/'));
    /// <summary>
    /// Each read builds a new set from the settings list, so callers can't change the stored
    /// exclusions through it.
    /// </summary>
    public HashSet<string> Excluded => new(_s.Excluded);

    // --- настройки и состояние ---

    private static Settings Load()
    {
        try
        {
            var text = AppStorage.ReadText("cloud-sync.json");
            // A missing file gives an empty string, which the deserializer rejects; the catch then
            // returns default settings, with sync disabled.
            return JsonSerializer.Deserialize<Settings>(text ?? "") ?? new();
        }
        catch { return new(); }
    }

    private void Save()
    {
        // A failed write is ignored, so the settings stay in memory only until the next successful
        // Save.
        try { AppStorage.WriteText("cloud-sync.json", JsonSerializer.Serialize(_s)); }
        catch { }
    }

    private static string StatePath => Path.Combine(AppStorage.Root, "cloud-sync-state.json");

    /// <summary>
    /// The event fires on whichever thread calls Set, often the pass worker, so handlers must
    /// marshal to the UI themselves.
    /// </summary>
    private void Set(string t)
    {
        Status = t;
        OnStatus?.Invoke(t);
    }

    // --- наблюдение за папкой ---

    public void Init(Func<string?> session)
    {
        // Until this runs, Pass finds no session and only reports that sign-in is needed.
        _session = session;
        Start();
    }

    public void Start()
    {
        // Disposing the old timer and watcher first keeps repeated calls from Action from piling
        // up timers or watchers.
        _timer?.Dispose(); _timer = null;
        _watcher?.Dispose(); _watcher = null;
        if (!_s.Enabled)
        {
            Set(L.T("Синхронизация выключена"));
            return;
        }
        if (_s.Paused) { Set(L.T("Синхронизация на паузе")); return; }
        try { Directory.CreateDirectory(FolderPath); } catch { }
        try
        {
            // If the watcher can't be created, the catch leaves only the polling timer to start
            // passes.
            _watcher = new FileSystemWatcher(FolderPath)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Every kind of event only restarts the debounce, because Pass rescans the whole tree
            // anyway.
            FileSystemEventHandler h = (_, _) => Debounce();
            _watcher.Created += h; _watcher.Changed += h; _watcher.Deleted += h;
            _watcher.Renamed += (_, _) => Debounce();
            _watcher.EnableRaisingEvents = true;
        }
        catch { }
        // The first pass runs two seconds after Start, then one runs every 30 seconds.
        _timer = new Timer(_ => Kick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
    }

    private void Debounce()
    {
        _debounce?.Dispose();
        // Each event replaces the pending one-shot timer, so a burst of events leads to a single
        // Kick three seconds after the last one.
        _debounce = new Timer(_ => Kick(), null, 3000, Timeout.Infinite);
    }

    /// <summary>Запускает одну проверку; если кто-то попросил ещё раз — выполнит после текущей.</summary>
    public void Kick()
    {
        lock (_gate)
        {
            // While a pass is running, a new request only sets a flag, and the running loop picks
            // it up.
            if (_running) { _again = true; return; }
            _running = true;
        }
        _ = Task.Run(() =>
        {
            try
            {
                do
                {
                    _again = false;
                    // The settings are checked again on each round, since the user may have paused
                    // or disabled sync during the previous pass.
                    if (_s.Enabled && !_s.Paused) Pass();
                } while (_again);
            }
            catch (Exception e)
            {
                // An exception ends the loop. The periodic timer starts the next attempt.
                AppLog.Write("cloud sync: " + e.Message);
                Set(L.T("Ошибка синхронизации — повторю позже"));
            }
            // A request that came after the last check of _again starts the next pass here.
            finally { lock (_gate) _running = false; if (_again) Kick(); }
        });
    }

    /// <summary>Действия из меню.</summary>
    public void Action(string a)
    {
        switch (a)
        {
            case "toggle":
                // Turning sync on or off also clears the pause flag, so a re-enabled sync starts
                // running right away.
                _s.Enabled = !_s.Enabled;
                _s.Paused = false;
                Save(); Start();
                break;
            case "folder":
                try
                {
                    Directory.CreateDirectory(FolderPath);
                    // The path is quoted so that a folder name with spaces reaches Explorer as a
                    // single argument.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + FolderPath + "\"") { UseShellExecute = true });
                }
                catch { }
                break;
            case "now":
                // Unlike "pause", this clears the pause flag and also starts a pass at once
                // instead of waiting for the timer.
                _s.Paused = false; Save(); Start(); Kick();
                break;
            case "pause":
                _s.Paused = !_s.Paused; Save(); Start();
                break;
            case "choose":
                // Choose builds WPF controls, so it runs on the UI dispatcher. Invoke blocks this
                // caller until the dialog closes.
                System.Windows.Application.Current?.Dispatcher.Invoke(Choose);
                break;
        }
    }

    /// <summary>Забывает прошлое состояние, как будто на этом компьютере ещё ни разу не синхронизировали.</summary>
    public void Reset()
    {
        // With no state file, the next Pass treats every path as new. Files found on only one side
        // are copied across rather than deleted, and same-path files of different sizes go through
        // Conflict.
        try { File.Delete(StatePath); } catch { }
    }

    // --- выбор папок ---

    /// <summary>Диалог выбора папок. Отмеченные папки синхронизируются с компьютером, снятые
    /// остаются только в облаке. Уже скачанное из снятых папок уходит в корзину.</summary>
    private void Choose()
    {
        // Before any remote tree has been read, the current exclusion list is shown instead, so
        // excluded folders can still be checked again.
        var items = LastTops.Count > 0 ? LastTops : _s.Excluded;
        if (items.Count == 0)
        {
            System.Windows.MessageBox.Show(L.T("Список папок появится после первой синхронизации."), "DraneNia");
            return;
        }
        var win = new System.Windows.Window
        {
            Title = L.T("Что синхронизировать"),
            Width = 380,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Application.Current?.MainWindow,
            ResizeMode = System.Windows.ResizeMode.NoResize,
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = L.T("Отмеченные папки хранятся на этом компьютере. Снятые остаются только в облаке."),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12),
        });
        var checks = new List<System.Windows.Controls.CheckBox>();
        var excluded = Excluded;
        foreach (var name in items)
        {
            var cb = new System.Windows.Controls.CheckBox
            {
                Content = name,
                IsChecked = !excluded.Contains(name),
                Margin = new System.Windows.Thickness(0, 3, 0, 3),
            };
            checks.Add(cb);
            panel.Children.Add(cb);
        }
        var save = new System.Windows.Controls.Button
        {
            Content = L.T("Сохранить"),
            Padding = new System.Windows.Thickness(18, 6, 18, 6),
            Margin = new System.Windows.Thickness(0, 14, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            IsDefault = true,
        };
        save.Click += (_, _) => { win.DialogResult = true; };
        panel.Children.Add(save);
        win.Content = panel;
        // Closing the window without pressing Save leaves the settings unchanged.
        if (win.ShowDialog() != true) return;

        // The unchecked names become the new exclusion list in full, replacing the old one.
        var next = checks.Where(b => !(b.IsChecked ?? false)).Select(b => (string)b.Content).ToList();
        // Снятое уходит в корзину на этом компьютере, ничего не уничтожая.
        foreach (var name in next.Except(_s.Excluded))
        {
            var dir = Path.Combine(FolderPath, name);
            // Only newly unchecked folders are considered. The Inside check stops a name from
            // resolving outside the sync folder.
            if (Inside(dir) && Directory.Exists(dir)) Trash(dir, dir: true);
        }
        _s.Excluded = next;
        Save();
        Kick();
    }

    // --- сеть ---

    /// <summary>Вызов API облака. Возвращает код и тело ответа (тело — только у не-файловых
    /// ответов). При статусе 0 — сеть недоступна или запрос не удался.</summary>
    private (int status, byte[]? body) Call(HttpMethod method, string path,
        Dictionary<string, string>? query = null, object? json = null,
        string? file = null, string? to = null, string cookie = "")
    {
        var url = "https://cloud.vpnportal.example/" + path;
        if (query != null && query.Count > 0)
            url += "?" + string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        using var req = new HttpRequestMessage(method, url);
        // The session travels only in this header, since the shared handler keeps no cookies.
        req.Headers.TryAddWithoutValidation("Cookie", cookie);
        req.Headers.TryAddWithoutValidation("User-Agent", "DraneNia-Windows/" + AppInfo.Version);
        if (method != HttpMethod.Get)
            req.Headers.TryAddWithoutValidation("Origin", "https://cloud.vpnportal.example");
        FileStream? body = null;
        try
        {
            if (json != null)
                req.Content = new StringContent(JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
            else if (file != null)
            {
                // FileShare.ReadWrite lets a file be uploaded while another program still has it
                // open for writing.
                body = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                req.Content = new StreamContent(body, 65536);
            }
            // Reading headers first lets a download stream straight to disk instead of being
            // buffered in memory.
            using var resp = Http.Send(req, HttpCompletionOption.ResponseHeadersRead);
            var status = (int)resp.StatusCode;
            if (to != null)
            {
                // A failed download returns before File.Create, so no target file is created.
                if (status != 200) return (status, null);
                using var stream = resp.Content.ReadAsStream();
                using var dest = File.Create(to);
                stream.CopyTo(dest);
                return (status, null);
            }
            // Bodies are kept for error statuses too, which lets UploadAsync read the server's
            // error message.
            using var ms = new MemoryStream();
            resp.Content.ReadAsStream().CopyTo(ms);
            return (status, ms.ToArray());
        }
        catch { return (0, null); }
        finally { body?.Dispose(); }
    }

    // --- дерево ---

    private static bool Ignored(string name) =>
        name.StartsWith('.') || name.StartsWith("~$") ||
        name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".tmp") || name.EndsWith(".crdownload") || name.EndsWith(".partial");

    /// <summary>Путь сам снят с синхронизации или лежит внутри снятой папки.</summary>
    private static bool IsExcluded(string p, HashSet<string> ex)
    {
        // Every leading part of the path is tested. For example, with "Photos" excluded,
        // "Photos/2020/a.jpg" matches on its first part, while "PhotosOld/a.jpg" builds
        // "PhotosOld" and does not match. The default comparer makes the test case-sensitive.
        if (ex.Count == 0) return false;
        var pref = "";
        foreach (var part in p.Split('/'))
        {
            pref = pref.Length == 0 ? part : pref + "/" + part;
            if (ex.Contains(pref)) return true;
        }
        return false;
    }

    private static string Parent(string p)
    {
        // "a/b/c.txt" gives "a/b", and a top-level "c.txt" gives "", which Upload sends as the
        // target folder.
        var i = p.LastIndexOf('/');
        return i >= 0 ? p[..i] : "";
    }

    /// <summary>Путь лежит внутри одной из папок набора.</summary>
    private static bool Under(string p, HashSet<string> set) => set.Any(d => p.StartsWith(d + "/"));

    private string Local(string p) => Path.Combine(FolderPath, p.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Полный путь лежит внутри папки синхронизации.</summary>
    private bool Inside(string full)
    {
        try
        {
            // A separator is appended to the root, so a sibling folder whose name merely starts
            // with the root name doesn't pass. The comparison ignores case, as Windows paths do.
            var root = Path.GetFullPath(FolderPath).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return Path.GetFullPath(full).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private Dictionary<string, Item>? RemoteTree(string ck)
    {
        // A null result means the request failed or the reply could not be parsed; Pass then
        // treats the cloud as unreachable and changes nothing.
        var (status, body) = Call(HttpMethod.Get, "api/cloud/tree", cookie: ck);
        if (status != 200 || body == null) return null;
        var items = new Dictionary<string, Item>();
        // Excluded names are seeded into the top-level list so they stay selectable in Choose even
        // if the cloud no longer reports them.
        var tops = new HashSet<string>(_s.Excluded);
        var ex = Excluded;
        try
        {
            using var doc = JsonDocument.Parse(body);
            foreach (var x in doc.RootElement.GetProperty("items").EnumerateArray())
            {
                var path = x.TryGetProperty("path", out var p) ? p.GetString() : null;
                // If any segment of the path is ignored, the whole path is skipped, including
                // everything inside a folder whose name starts with a dot.
                if (string.IsNullOrEmpty(path) || path.Split('/').Any(Ignored)) continue;
                // Remote paths that would resolve outside the sync folder are dropped before
                // anything is written.
                if (!Inside(Local(path))) continue;
                var dir = x.TryGetProperty("dir", out var d) && d.ValueKind == JsonValueKind.True;
                // Top-level folders are collected before the exclusion check, so excluded folders
                // still appear in LastTops.
                if (dir && !path.Contains('/')) tops.Add(path);
                if (IsExcluded(path, ex)) continue;
                // A missing or non-numeric size or mtime becomes 0.
                items[path] = new Item(
                    dir,
                    x.TryGetProperty("size", out var s) && s.TryGetInt64(out var sv) ? sv : 0,
                    x.TryGetProperty("mtime", out var m) && m.TryGetDouble(out var mv) ? mv : 0);
            }
        }
        catch { return null; }
        // Only a fully parsed tree updates LastTops.
        LastTops = tops.OrderBy(x => x).ToList();
        return items;
    }

    private Dictionary<string, Item> LocalTree()
    {
        var outp = new Dictionary<string, Item>();
        var ex = Excluded;
        // The trailing backslash makes slicing FullName by root's length yield a path relative to
        // the folder, with no leading separator.
        var root = FolderPath.TrimEnd('\\') + "\\";
        void Walk(string dir)
        {
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos(); }
            catch { return; }
            foreach (var i in entries)
            {
                if (Ignored(i.Name)) continue;
                if (i.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // не идём по ссылкам
                // Hidden entries are skipped along with everything under them, and they are never
                // synced.
                if (i.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                var p = i.FullName[root.Length..].Replace('\\', '/');
                if (IsExcluded(p, ex)) continue;
                // Folders carry no size or time; only whether they exist matters.
                if (i is DirectoryInfo d) { outp[p] = new Item(true, 0, 0); Walk(d.FullName); }
                else if (i is FileInfo f)
                    outp[p] = new Item(false, f.Length, new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0);
            }
        }
        Walk(FolderPath);
        return outp;
    }

    // --- состояние ---

    private Dictionary<string, Entry> LoadState()
    {
        // A missing or unreadable state file gives an empty state, which behaves like a first
        // sync.
        try { return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StatePath)) ?? new(); }
        catch { return new(); }
    }

    private void SaveState(Dictionary<string, Entry> s)
    {
        try
        {
            // The state file is written directly rather than through AppStorage.WriteText, so the
            // storage folder is ensured first.
            AppStorage.Ensure();
            File.WriteAllText(StatePath, JsonSerializer.Serialize(s));
        }
        catch { }
    }

    /// <summary>Удаляемое на этом компьютере уходит в корзину, а не стирается.</summary>
    private static void Trash(string path, bool dir)
    {
        // Errors are swallowed, so a file that couldn't be recycled simply stays where it is.
        try
        {
            var opt = RecycleOption.SendToRecycleBin;
            var ui = UIOption.OnlyErrorDialogs;
            if (dir) FileSystem.DeleteDirectory(path, ui, opt);
            else FileSystem.DeleteFile(path, ui, opt);
        }
        catch { }
    }

    // --- основной проход ---

    private void Pass()
    {
        var session = _session?.Invoke();
        if (string.IsNullOrEmpty(session))
        {
            Set(L.T("Войдите в аккаунт, чтобы синхронизировать"));
            return;
        }
        // The session value is sent as a single named cookie in every call of this pass.
        var ck = "galtero_session=" + session;
        var state = LoadState();
        // Папки нет, но уже синхронизировали: её удалили или переименовали — создавать пустую
        // нельзя, иначе всё в облаке будет удалено. Ставим синхронизацию на паузу.
        if (!Directory.Exists(FolderPath))
        {
            if (state.Count > 0)
            {
                _s.Paused = true;
                Save();
                Set(L.T("Папка «" + Folder + "» не найдена — синхронизация на паузе"));
                return;
            }
            // With no state, the folder has never been synced, so it is safe to create it empty.
            Directory.CreateDirectory(FolderPath);
        }
        Set(L.T("Проверяю изменения…"));
        var remote = RemoteTree(ck);
        if (remote == null) { Set(L.T("Нет связи с облаком — повторю позже")); return; }
        var local = LocalTree();
        var ex = Excluded;
        // State for excluded paths is dropped, so those folders neither count as missing below nor
        // trigger deletions.
        state = state.Where(kv => !IsExcluded(kv.Key, ex)).ToDictionary(kv => kv.Key, kv => kv.Value);

        // missingR counts synced files that are gone locally but still in the cloud, which this
        // pass would delete from the cloud. missingL counts the reverse case.
        int missingR = state.Count(kv => !kv.Value.Dir && !local.ContainsKey(kv.Key) && remote.ContainsKey(kv.Key));
        int missingL = state.Count(kv => !kv.Value.Dir && !remote.ContainsKey(kv.Key) && local.ContainsKey(kv.Key));
        int fileCount = Math.Max(1, state.Count(kv => !kv.Value.Dir));
        // The guard trips only when more than 50 files are missing from one side and they make up
        // over half of the synced files. For example, with 200 synced files, 120 missing gives 240
        // > 200 and pauses sync, while 80 missing gives 160 and lets the pass run.
        if ((missingR > 50 && missingR * 2 > fileCount) || (missingL > 50 && missingL * 2 > fileCount))
        {
            _s.Paused = true;
            Save();
            Set(L.T("Пропало слишком много файлов сразу — синхронизация на паузе. Проверьте папку и нажмите «Продолжить»."));
            return;
        }

        int done = 0, failed = 0;
        // The result is returned so a caller can act only on success, as the remote folder delete
        // does.
        bool Tally(bool b) { if (b) done++; else failed++; return b; }

        // Ordinal sorting puts a folder before its children, because a path sorts ahead of any
        // longer path that starts with it. That lets a folder handled whole cause its contents to
        // be skipped.
        var paths = new SortedSet<string>(local.Keys.Concat(remote.Keys).Concat(state.Keys), StringComparer.Ordinal);
        // removedDirs holds folders deleted in the cloud, gonePaths holds folders recycled
        // locally, and both loops skip everything under them.
        var removedDirs = new HashSet<string>();
        var gonePaths = new HashSet<string>();
        foreach (var p in paths)
        {
            if (Under(p, removedDirs) || Under(p, gonePaths)) continue;
            local.TryGetValue(p, out var l);
            remote.TryGetValue(p, out var r);
            state.TryGetValue(p, out var last);
            // Paths known as a folder on either side or in the state are handled in this first
            // loop.
            var wasDir = l?.Dir == true || r?.Dir == true || (last?.Dir ?? false);
            if (!wasDir) continue;
            // A local-only folder that is in the state was deleted in the cloud, so it is recycled
            // locally; a folder not in the state is new and gets created remotely.
            if (l?.Dir == true && r == null)
            {
                if (last != null) { Trash(Local(p), dir: true); gonePaths.Add(p); done++; }
                else Tally(Call(HttpMethod.Post, "api/cloud/mkdir", json: new { path = p }, cookie: ck).status == 200);
            }
            else if (r?.Dir == true && l == null)
            {
                // A cloud-only folder that is in the state was deleted locally, so it is deleted
                // in the cloud; otherwise it is created locally.
                if (last != null)
                {
                    if (Tally(Call(HttpMethod.Post, "api/cloud/delete", json: new { path = p }, cookie: ck).status == 200))
                        removedDirs.Add(p);
                }
                else { Directory.CreateDirectory(Local(p)); done++; }
            }
        }

        foreach (var p in paths)
        {
            if (Under(p, removedDirs) || Under(p, gonePaths)) continue;
            local.TryGetValue(p, out var l); remote.TryGetValue(p, out var r); state.TryGetValue(p, out var last);
            // A path that is a folder on one side and a file on the other is left alone by both
            // loops and is left out of the new state.
            if (l?.Dir == true || r?.Dir == true) continue;
            // A path found only in the state is gone from both sides and simply drops out of the
            // new state.
            if (l == null && r == null) continue;
            var path = Local(p);
            if (l != null && r != null)
            {
                if (last != null)
                {
                    // The 2-second tolerance absorbs timestamp rounding. For example, with a
                    // recorded 1000.5 and size 100, a local 1002.0 with the same size counts as
                    // unchanged. The remote time is compared in whole seconds, since Rmtime is
                    // stored truncated.
                    var localChanged = l.Size != last.Size || Math.Abs(l.Mtime - last.Lmtime) > 2;
                    var remoteChanged = r.Size != last.Size || (long)r.Mtime != last.Rmtime;
                    if (localChanged && !remoteChanged) Tally(Upload(p, path, ck));
                    else if (remoteChanged && !localChanged) Tally(Download(p, path, ck));
                    else if (localChanged && remoteChanged) Tally(Conflict(p, path, ck));
                }
                else if (l.Size != r.Size) Tally(Conflict(p, path, ck));
            }
            else if (l != null)
            {
                // A known file missing from the cloud was deleted there, so the local copy is
                // recycled; an unknown one is new and is uploaded.
                if (last != null) { Trash(path, dir: false); done++; }
                else Tally(Upload(p, path, ck));
            }
            else if (r != null)
            {
                // A known file missing locally was deleted here, so it is deleted in the cloud; an
                // unknown one is downloaded.
                if (last != null) Tally(Call(HttpMethod.Post, "api/cloud/delete", json: new { path = p }, cookie: ck).status == 200);
                else Tally(Download(p, path, ck));
            }
        }

        // After any successful change, both trees are read again so the new state matches the
        // result. If the remote refresh fails, the tree from the start of the pass is used.
        var finalRemote = done > 0 ? RemoteTree(ck) ?? remote : remote;
        var finalLocal = done > 0 ? LocalTree() : local;
        var newState = new Dictionary<string, Entry>();
        // Only paths present on both sides as the same kind are recorded. A file whose sizes still
        // differ keeps its old entry, so the next pass sees it as changed again; one-sided paths
        // are left out and look new next time.
        foreach (var (p, l) in finalLocal)
        {
            if (!finalRemote.TryGetValue(p, out var r) || r.Dir != l.Dir) continue;
            if (l.Dir) newState[p] = new Entry(true, 0, 0, 0);
            else if (l.Size == r.Size) newState[p] = new Entry(false, l.Size, (long)r.Mtime, l.Mtime);
            else if (state.TryGetValue(p, out var old)) newState[p] = old;
        }
        SaveState(newState);
        Set(failed > 0
            ? L.T("Не удалось синхронизировать файлов: " + failed + " — повторю позже")
            : L.T("Всё синхронизировано · ") + DateTime.Now.ToString("HH:mm"));
    }

    private bool Upload(string p, string path, string ck)
    {
        // The parent folder and the file name are sent separately, and only status 200 counts as
        // success.
        Set(L.T("Загружаю «" + Path.GetFileName(path) + "»…"));
        var s = Call(HttpMethod.Put, "api/cloud/upload",
            query: new() { ["path"] = Parent(p), ["name"] = Path.GetFileName(path) },
            file: path, cookie: ck).status;
        // A 403 is shown as lack of cloud space, and the pass still counts the upload as failed.
        if (s == 403) Set(L.T("Место в облаке закончилось"));
        return s == 200;
    }

    private bool Download(string p, string path, string ck)
    {
        Set(L.T("Скачиваю «" + Path.GetFileName(path) + "»…"));
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        // The temporary name starts with a dot, so LocalTree ignores it if it is left behind.
        // Keeping it in the target folder keeps the final move on one volume.
        var part = Path.Combine(dir, ".bcsync-" + Guid.NewGuid().ToString("N"));
        if (Call(HttpMethod.Get, "api/cloud/download", query: new() { ["path"] = p },
                 to: part, cookie: ck).status != 200)
        { try { File.Delete(part); } catch { } return false; }
        // The move replaces the target only after the whole file has arrived, so a partial
        // download never overwrites the existing file.
        try { File.Move(part, path, overwrite: true); return true; }
        catch { try { File.Delete(part); } catch { } return false; }
    }

    private bool Conflict(string p, string path, string ck)
    {
        // The cloud version takes the original name, and the local version is renamed alongside it
        // with a suffix. On the next pass that copy is a new local file and gets uploaded.
        var dir = Path.GetDirectoryName(path)!;
        var copy = Path.Combine(dir,
            Path.GetFileNameWithoutExtension(path) + L.T(" (копия с компьютера)") + Path.GetExtension(path));
        try
        {
            // A copy left from an earlier conflict is deleted outright, not recycled, so the
            // rename can succeed.
            if (File.Exists(copy)) File.Delete(copy);
            File.Move(path, copy);
        }
        catch { return false; }
        return Download(p, path, ck);
    }

    // --- «Залить в облако» ---

    /// <summary>Загружает перетащенные файлы и папки в папку «С компьютера» в облаке. Папки
    /// переносятся целиком: сначала создаётся дерево, потом каждый файл по порядку.</summary>
    public async Task<(int done, int total, string? error)> UploadAsync(IEnumerable<string> paths, Action<string> progress)
    {
        // A one-way copy into a fixed cloud folder. It neither reads nor writes the sync state.
        var session = _session?.Invoke();
        if (string.IsNullOrEmpty(session)) return (0, 0, L.T("Войдите в аккаунт"));
        var ck = "galtero_session=" + session;
        var jobs = new List<(string local, string remote)>();
        foreach (var p in paths)
        {
            if (File.Exists(p))
                jobs.Add((p, L.T("С компьютера")));
            else if (Directory.Exists(p))
            {
                // The dropped folder's own name is kept in the cloud path. For example, dropping
                // C:\Docs\Work with C:\Docs\Work\a\b.txt gives parent C:\Docs, and slicing leaves
                // Work\a, which becomes the fixed folder followed by /Work/a.
                var parent = Path.GetDirectoryName(p.TrimEnd('\\'))!.TrimEnd('\\');
                foreach (var f in Directory.EnumerateFiles(p, "*", System.IO.SearchOption.AllDirectories))
                {
                    // Only file names are filtered here; ignored folder names along the path are
                    // still uploaded.
                    if (Ignored(Path.GetFileName(f))) continue;
                    jobs.Add((f, L.T("С компьютера/") + Path.GetDirectoryName(f)![(parent.Length + 1)..].Replace('\\', '/')));
                }
            }
        }

        int done = 0; string? error = null;
        await Task.Run(() =>
        {
            // Сначала создаём папки, затем загружаем файлы.
            foreach (var d in jobs.Select(j => j.remote).Distinct().OrderBy(x => x.Length))
            {
                var cur = "";
                foreach (var part in d.Split('/'))
                {
                    cur = cur.Length == 0 ? part : cur + "/" + part;
                    Call(HttpMethod.Post, "api/cloud/mkdir", json: new { path = cur }, cookie: ck);
                }
            }
            for (var i = 0; i < jobs.Count; i++)
            {
                progress(L.T($"Загружаю {i + 1} из {jobs.Count}: {Path.GetFileName(jobs[i].local)}"));
                var r = Call(HttpMethod.Put, "api/cloud/upload",
                    query: new() { ["path"] = jobs[i].remote, ["name"] = Path.GetFileName(jobs[i].local) },
                    file: jobs[i].local, cookie: ck);
                // A failed file doesn't stop the rest. Only the last error is reported, preferring
                // the server's JSON message when it has one.
                if (r.status == 200) done++;
                else
                {
                    error = r.status == 403 ? L.T("Место в облаке закончилось") : L.T("Ошибка ") + r.status;
                    try { if (r.body != null) error = JsonDocument.Parse(r.body).RootElement.GetProperty("message").GetString() ?? error; } catch { }
                }
            }
        });
        return (done, jobs.Count, error);
    }
}

/*
 * Builds a WPF panel for a social feed and direct chats on top of NativeChatClient. The header
 * holds the navigation bar and a status note, and LoadView rebuilds every view from scratch into
 * the content grid below it. Every button runs its action through Run, which lets only one action
 * run at a time and turns exceptions into note text. A _generation counter goes up on each reset,
 * navigation and reload. Each async loader captures the counter before awaiting and drops its
 * results if it changed, so stale responses never reach a newer view. CheckSession ties the panel
 * to the account session it was loaded for, and a five-second timer re-reads the open chat while
 * the panel is visible.
 */
using GalteRo.Core;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalteRo.App;

/// <summary>
/// The panel creates its own transport in the constructor and releases it in Dispose, along with
/// stopping the poll timer.
/// </summary>
public sealed class ChatPanel: Grid, IDisposable
{
    /// <summary>
    /// These brushes are shared by all instances: Accent marks the selected navigation button and
    /// the user's own message bubbles, and Soft fills other people's bubbles.
    /// </summary>
    static readonly Brush Accent=new SolidColorBrush(Color.FromRgb(98,77,232));
    static readonly Brush Surface=new SolidColorBrush(Color.FromRgb(246,246,252));
    static readonly Brush Soft=new SolidColorBrush(Color.FromRgb(238,235,252));
    readonly ApiClient _account;
    readonly WindowsChatTransport _transport;
    readonly NativeChatClient _client;
    readonly Grid _content=new();
    readonly TextBlock _note=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,6,4,6)};
    /// <summary>
    /// The poll timer is started and stopped only by the visibility handler in the constructor.
    /// </summary>
    readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromSeconds(5)};
    readonly WrapPanel _nav=new();
    /// <summary>
    /// Holds unsent message text keyed by chat id. SaveDraft fills it, MessagesView restores from
    /// it, and Reset empties it.
    /// </summary>
    readonly Dictionary<long,string> _drafts=new();
    /// <summary>
    /// This one list host is reused by the feed, thread, search, profile, notification and
    /// moderation views; PostsHost clears it and attaches it to a new scroll viewer.
    /// </summary>
    readonly StackPanel _posts=new();
    readonly StackPanel _messages=new();
    ListBox _chatList=null!;
    /// <summary>
    /// MessagesView assigns this, and Navigate and Reset set it back to null. SaveDraft and
    /// RefreshMessages use that null to tell that the message view is not built.
    /// </summary>
    TextBox _messageInput=null!;
    ScrollViewer _messageScroll=null!;
    TextBlock _replyLine=null!;
    /// <summary>
    /// Holds the selected chat as a cloned JsonElement, so it stays usable after the response
    /// document it came from is gone.
    /// </summary>
    JsonElement? _chat;
    /// <summary>
    /// When set, this anonymous id/text/sender object is sent as the "reply" field of the next text
    /// message.
    /// </summary>
    object? _reply;
    /// <summary>
    /// _editing is the id of the user's own message being edited, or 0 for a new message; _profile
    /// and _thread select what the profile and thread views load.
    /// </summary>
    long _editing,_profile,_thread;
    /// <summary>
    /// _postNonce is reused while _nonceText, the last submitted post fingerprint, stays the same,
    /// so a retried submit repeats its nonce. _session is the session value the panel was loaded
    /// for.
    /// </summary>
    string _view="feed",_search="",_postDraft="",_postNonce=Guid.NewGuid().ToString("N"),_nonceText="",_session="";
    int _generation;
    /// <summary>
    /// _busy is owned by Run, _polling stops timer ticks from overlapping, and _loaded records that
    /// ShowCoreAsync has finished for _session.
    /// </summary>
    bool _busy,_polling,_loaded,_moderator;

    public ChatPanel(ApiClient account){_account=account;_transport=new();_client=NativeChatPlatform.Create(account,_transport);Background=Surface;var root=new DockPanel{Margin=new Thickness(18)};Children.Add(root);var top=new StackPanel();
        top.Children.Add(new TextBlock{Text="BalanceChat",FontSize=24,FontWeight=FontWeights.Bold,Margin=new Thickness(4,0,4,8)});
        top.Children.Add(_nav);top.Children.Add(_note);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);root.Children.Add(_content);
        // Hiding the panel saves the current draft before polling stops; showing it resumes
        // polling.
        IsVisibleChanged+=(_,_)=>{if(IsVisible)_timer.Start();else{SaveDraft();_timer.Stop();}};
        // A tick does nothing while a user action runs, while an earlier tick is pending, or
        // unless the messages view has a chat and a signed-in client. Errors, including the one
        // CheckSession throws after resetting, end the tick quietly, and finally clears _polling
        // so later ticks can run.
        _timer.Tick+=async(_,_)=>{if(_busy||_polling||!IsVisible||_view!="messages"||_chat is null||!_client.SignedIn)return;_polling=true;try{CheckSession();await RefreshMessages();}catch{}finally{_polling=false;}};
        Navigation();}
    /// <summary>
    /// T, N, F and R are shorthands that forward to NativeChatClient's Text, Number, Flag and Rows
    /// helpers; f is the fallback text.
    /// </summary>
    static string T(JsonElement j,string k,string f="")=>NativeChatClient.Text(j,k,f);
    static long N(JsonElement j,string k)=>NativeChatClient.Number(j,k);
    static bool F(JsonElement j,string k)=>NativeChatClient.Flag(j,k);
    static JsonElement[] R(JsonElement j,string k)=>NativeChatClient.Rows(j,k);
    /// <summary>
    /// Every button made here shares Run's busy guard, so a click while another action runs is
    /// ignored rather than queued.
    /// </summary>
    Button B(string text,Func<Task> action){var b=new Button{Content=text,Margin=new Thickness(3),Padding=new Thickness(10,6,10,6)};b.Click+=async(_,_)=>await Run(action);return b;}
    /// <summary>
    /// A ChatRequestException message is shown as it is, and any other failure gets a generic
    /// message. _busy is cleared in finally even when the action throws.
    /// </summary>
    async Task Run(Func<Task> action){if(_busy)return;_busy=true;try{await action();}catch(Exception ex){_note.Text=ex is ChatRequestException?ex.Message:L.T("Не удалось связаться с BalanceChat. Текст сохранён, повторите позже.");}finally{_busy=false;}}
    /// <summary>
    /// Rebuilds the navigation bar so the highlight follows _view. It must run again after _view or
    /// _moderator changes. The last button reloads the current view without changing it.
    /// </summary>
    void Navigation(){_nav.Children.Clear();
        foreach(var(key,label) in new[]{("feed",L.T("Лента")),("following",L.T("Подписки")),("search",L.T("Поиск")),("notifications",L.T("Уведомления")),("messages",L.T("Сообщения")),("profile",L.T("Профиль"))}){var b=B(label,()=>Navigate(key));if(_view==key){b.Background=Accent;b.Foreground=Brushes.White;}_nav.Children.Add(b);}
        if(_moderator)_nav.Children.Add(B(L.T("Модерация"),()=>Navigate("moderation")));
        _nav.Children.Add(B(L.T("Обновить"),LoadView));}
    /// <summary>
    /// A null session counts as empty. On a mismatch the panel resets all state and then throws, so
    /// the calling action stops and Run shows the message.
    /// </summary>
    void CheckSession(){if((_account.Session?.Value??"")!=_session){Reset();throw new ChatRequestException(401,L.T("Аккаунт изменился. Откройте BalanceChat заново."));}}
    /// <summary>
    /// Bumping _generation makes any pending loader drop its result. Emptying _session forces the
    /// next ShowCoreAsync to reload, and the view falls back to the feed.
    /// </summary>
    public void Reset(){SaveDraft();_generation++;_loaded=false;_session="";_chat=null;_reply=null;_editing=0;_drafts.Clear();_posts.Children.Clear();_messages.Children.Clear();_content.Children.Clear();_messageInput=null!;_client.Reset();_moderator=false;_view="feed";_profile=_thread=0;_postDraft="";_nonceText="";_search="";_note.Text="";Navigation();}
    public Task ShowAsync()=>Run(ShowCoreAsync);
    /// <summary>
    /// Returns at once if the panel was already loaded for the same session; otherwise it resets
    /// and records the new session before any await.
    /// </summary>
    async Task ShowCoreAsync(){var session=_account.Session?.Value??"";if(_loaded&&session==_session)return;Reset();_session=session;_loaded=true;var generation=_generation;
        // Only a valid session connects the client and asks /me for the moderator flag. The
        // generation check after EnsureAsync stops the work if a reset happened meanwhile.
        if(_account.Session is {IsValid:true}){try{await _client.EnsureAsync();if(generation!=_generation)return;var me=await _client.JsonAsync("/api/social/me");_moderator=F(me,"moderator");_note.Text=L.T("Личные сообщения зашифрованы на устройстве.");}
            catch(Exception ex){if(generation==_generation)_note.Text=ex is ChatRequestException?ex.Message:L.T("Не удалось подключить аккаунт. Публичную ленту можно читать без входа.");}}
        // The navigation bar is rebuilt so the moderation button appears when the flag was set.
        if(generation==_generation){Navigation();await LoadView();}}
    /// <summary>
    /// Saves only when a chat is selected and the message box exists, keyed by the chat id.
    /// </summary>
    void SaveDraft(){if(_chat is {} chat&&_messageInput is not null)_drafts[N(chat,"id")]=_messageInput.Text;}
    async Task Navigate(string view)
    {
        // This must run before _messageInput is cleared below; otherwise the open chat's draft
        // would be lost.
        SaveDraft();
        _view=view;
        // The profile tab always opens the signed-in user's own profile. Profile shows the login
        // prompt when this id is 0 or less.
        if(view=="profile")_profile=_client.UserId;
        _generation++;
        _messageInput=null!;
        Navigation();
        await LoadView();
    }
    /// <summary>
    /// Uses the authenticated call when signed in and the public endpoint otherwise, so the feed,
    /// threads and profiles can be read without logging in.
    /// </summary>
    Task<JsonElement> Read(string path)=>_client.SignedIn?_client.JsonAsync(path):_client.PublicAsync(path);
    /// <summary>
    /// The session check comes first, so no view loads for a switched account. Views without their
    /// own case, including "feed" and "following", go to Feed.
    /// </summary>
    async Task LoadView(){CheckSession();_generation++;_content.Children.Clear();switch(_view){case "messages":await MessagesView();break;case "search":SearchView();break;case "profile":await Profile(_profile);break;case "thread":await Thread();break;case "notifications":await Notifications();break;case "moderation":await Moderation();break;default:await Feed();break;}}
    void NeedLogin(){_content.Children.Add(new TextBlock{Text=L.T("Войдите в BalanceHub и свяжите аккаунт BalanceChat, чтобы пользоваться этим разделом."),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(20),FontSize=16});}
    void PostsHost(){_posts.Children.Clear();_content.Children.Add(new ScrollViewer{Content=_posts,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});}
    /// <summary>
    /// An empty cursor means the first page, which builds the host and, when signed in, the
    /// composer; later pages only append posts.
    /// </summary>
    async Task Feed(string cursor="")
    {
        if(_view=="following"&&!_client.SignedIn){NeedLogin();return;}
        var generation=_generation;
        if(cursor.Length==0){PostsHost();if(_client.SignedIn)Compose();}
        // For example, the following tab with search "a b" on the first page requests
        // /api/social/feed?tab=following&q=a%20b&cursor=.
        var data=await Read("/api/social/feed?tab="+(_view=="following"?"following":"all")+"&q="+Uri.EscapeDataString(_search)+"&cursor="+Uri.EscapeDataString(cursor));
        if(generation!=_generation)return;
        foreach(var post in R(data,"items"))Post(post);
        // A non-empty next cursor adds a button that loads the following page. Its extra Click
        // handler collapses it, so each page's button is used once.
        var next=T(data,"next");if(next.Length!=0){var more=B(L.T("Ещё публикации"),async()=>await Feed(next));more.Click+=(_,_)=>more.Visibility=Visibility.Collapsed;_posts.Children.Add(more);}
    }
    /// <summary>
    /// parent&gt;0 makes a public reply and quote&gt;0 quotes a post. The text lives in _postDraft,
    /// so it survives rebuilds of the view.
    /// </summary>
    void Compose(long parent=0,long quote=0)
    {
        var panel=new StackPanel{Margin=new Thickness(0,0,0,16)};
        var input=new TextBox{Text=_postDraft,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=80,MaxLength=500,Padding=new Thickness(12)};
        input.TextChanged+=(_,_)=>_postDraft=input.Text;panel.Children.Add(input);panel.Children.Add(new TextBlock{Text=parent>0?L.T("Ответ будет публичным."):L.T("Публикацию смогут прочитать другие люди."),Foreground=Brushes.Gray,Margin=new Thickness(3,4,3,4)});
        // Empty text is allowed only when quoting. The nonce is regenerated only when the
        // "parent:quote:text" fingerprint changes: resubmitting "5:0:hi" after a failure reuses
        // the nonce, while editing it to "hi!" creates a new one. On success the draft and
        // fingerprint are cleared and the view reloads.
        panel.Children.Add(B(parent>0?L.T("Ответить"):L.T("Опубликовать"),async()=>{if(!_client.SignedIn)throw new ChatRequestException(401,L.T("Войдите в аккаунт."));var text=input.Text.Trim();if(text.Length==0&&quote==0)return;var fingerprint=$"{parent}:{quote}:{text}";if(_nonceText!=fingerprint){_nonceText=fingerprint;_postNonce=Guid.NewGuid().ToString("N");}await _client.JsonAsync("/api/social/posts","POST",new{body=text,client_nonce=_postNonce,reply_parent=parent>0?parent:(long?)null,quote_post=quote>0?quote:(long?)null,media=Array.Empty<string>()});_postDraft="";_nonceText="";input.Text="";await LoadView();}));
        _posts.Children.Add(panel);
    }
    void Post(JsonElement post)
    {
        // The generation is captured here so image loads started for this card can tell when the
        // view has moved on.
        var generation=_generation;var panel=new StackPanel{Margin=new Thickness(14)};var author=post.GetProperty("author");
        var id=N(post,"id");
        panel.Children.Add(B($"{T(author,"display_name")}  @{T(author,"nick")}",async()=>{_view="profile";_profile=N(author,"id");Navigation();await LoadView();}));
        panel.Children.Add(new TextBox{Text=T(post,"body"),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Background=Brushes.Transparent,BorderThickness=new Thickness(0),FontSize=15,Margin=new Thickness(3,8,3,8)});
        // Image media load in the background without being awaited; other media show as a grey
        // line with their MIME type.
        foreach(var media in R(post,"media"))if(T(media,"mime").StartsWith("image/",StringComparison.Ordinal)){var image=new Image{MaxHeight=360,Stretch=Stretch.Uniform,Margin=new Thickness(3,4,3,8)};panel.Children.Add(image);LoadImage(image,T(media,"id"),generation);}else panel.Children.Add(new TextBlock{Text=L.T("🎬 Видео · ")+T(media,"mime"),Foreground=Brushes.Gray});
        var actions=new WrapPanel();
        // Opening a thread clears _postDraft, so the reply composer starts empty.
        actions.Children.Add(B(L.T("Ответы · ")+N(post,"replies"),async()=>{_thread=id;_view="thread";_postDraft="";await LoadView();}));
        if(_client.SignedIn){
            // The toggle uses the is_likes flag as it was when the card was drawn, then reloads
            // the whole view to show fresh counts; reposts work the same way.
            actions.Children.Add(B((F(post,"is_likes")?"♥ ":"♡ ")+N(post,"likes"),async()=>{await _client.JsonAsync($"/api/social/posts/{id}/like","POST",new{enabled=!F(post,"is_likes")});await LoadView();}));
            actions.Children.Add(B(L.T("Репост · ")+N(post,"reposts"),async()=>{await _client.JsonAsync($"/api/social/posts/{id}/repost","POST",new{enabled=!F(post,"is_reposts")});await LoadView();}));
            // The quoted text is inserted at the top of the list, while Compose appends its
            // composer after the existing posts.
            actions.Children.Add(B(L.T("Цитировать"),()=>{_posts.Children.Insert(0,new TextBlock{Text=L.T("Цитата: ")+T(post,"body"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8)});Compose(quote:id);return Task.CompletedTask;}));
            // Only the author's own posts can be deleted. The session is checked after the modal
            // confirmation, since the account can change while the dialog is open.
            if(N(author,"id")==_client.UserId)actions.Children.Add(B(L.T("Удалить"),async()=>{var before=_session;if(System.Windows.MessageBox.Show(L.T("Удалить публикацию?"),"BalanceChat",System.Windows.MessageBoxButton.YesNo)!=System.Windows.MessageBoxResult.Yes)return;CheckSession();if(before!=_session)return;await _client.JsonAsync($"/api/social/posts/{id}","DELETE");await LoadView();}));
            else actions.Children.Add(B(L.T("Пожаловаться"),async()=>{var reason=Prompt(L.T("Причина жалобы"));if(reason is null)return;CheckSession();await _client.JsonAsync($"/api/social/posts/{id}/report","POST",new{reason});_note.Text=L.T("Жалоба отправлена модератору.");}));
        }
        panel.Children.Add(actions);_posts.Children.Add(new Border{Background=Brushes.White,CornerRadius=new CornerRadius(16),Margin=new Thickness(0,0,0,12),Child=panel});
    }
    /// <summary>
    /// Drops the image if the view or the session changed during the download. OnLoad caching reads
    /// the stream at EndInit, Freeze lets the bitmap be shared, and decoding at 900 px width limits
    /// memory use. On failure the image simply stays empty.
    /// </summary>
    async Task LoadImage(Image image,string id,int generation)
    {
        try{var bytes=await _client.MediaAsync(id);if(generation!=_generation||(_account.Session?.Value??"")!=_session)return;var bitmap=new System.Windows.Media.Imaging.BitmapImage();bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.DecodePixelWidth=900;bitmap.StreamSource=new MemoryStream(bytes);bitmap.EndInit();bitmap.Freeze();image.Source=bitmap;}catch{}
    }
    /// <summary>
    /// Shows the root post, then a reply composer when signed in, then the replies, all in one
    /// list.
    /// </summary>
    async Task Thread(){var generation=_generation;PostsHost();var data=await Read($"/api/social/posts/{_thread}");if(generation!=_generation)return;Post(data.GetProperty("post"));if(_client.SignedIn)Compose(_thread);foreach(var post in R(data,"replies"))Post(post);}
    /// <summary>
    /// The first two children are the search box and the Find button, so each search removes
    /// everything from index 2 on. People results appear only when signed in, and they come before
    /// the matching posts.
    /// </summary>
    void SearchView(){PostsHost();var input=new TextBox{Text=_search,MinHeight=36,Margin=new Thickness(3),Padding=new Thickness(8)};_posts.Children.Add(input);_posts.Children.Add(B(L.T("Найти"),async()=>{_search=input.Text.Trim();while(_posts.Children.Count>2)_posts.Children.RemoveAt(2);var generation=_generation;if(_client.SignedIn){var people=await _client.JsonAsync("/api/social/people?q="+Uri.EscapeDataString(_search));if(generation!=_generation)return;foreach(var person in R(people,"items"))_posts.Children.Add(B($"{T(person,"display_name")} · @{T(person,"nick")}",async()=>{_profile=N(person,"id");_view="profile";await LoadView();}));}var feed=await Read("/api/social/feed?q="+Uri.EscapeDataString(_search));if(generation==_generation)foreach(var post in R(feed,"items"))Post(post);}));}
    /// <summary>
    /// An id of 0 or less shows the login prompt instead of a profile.
    /// </summary>
    async Task Profile(long id){if(id<=0){NeedLogin();return;}var generation=_generation;PostsHost();var data=await Read($"/api/social/profiles/{id}");if(generation!=_generation)return;var p=data.GetProperty("profile");_posts.Children.Add(new TextBlock{Text=$"{T(p,"display_name")} · @{T(p,"nick")}",FontSize=22,FontWeight=FontWeights.Bold});_posts.Children.Add(new TextBlock{Text=T(p,"bio"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)});_posts.Children.Add(new TextBlock{Text=L.T($"Подписчиков: {N(p,"followers")} · Подписок: {N(p,"following")}")});
        // The bio prompt is prefilled with the current bio. Cancelling returns null and leaves the
        // profile unchanged.
        if(_client.SignedIn&&id==_client.UserId){_posts.Children.Add(B(L.T("Изменить описание"),async()=>{var bio=Prompt(L.T("О себе · до 160 символов"),T(p,"bio"));if(bio is null)return;CheckSession();await _client.JsonAsync("/api/social/profile","PUT",new{bio});await LoadView();}));}
        // On another user's profile, the message button creates or opens a direct chat, stores it
        // as _chat and switches to the messages view; the follow and mute buttons toggle from the
        // flags as they were loaded.
        if(_client.SignedIn&&id!=_client.UserId){_posts.Children.Add(B(F(p,"is_following")?L.T("Отписаться"):L.T("Подписаться"),async()=>{await _client.JsonAsync($"/api/social/profiles/{id}/follow","POST",new{enabled=!F(p,"is_following")});await LoadView();}));_posts.Children.Add(B(L.T("Написать сообщение"),async()=>{var chatData=await _client.JsonAsync("/api/chats/direct","POST",new{peer=id});_chat=chatData.GetProperty("chat").Clone();_view="messages";Navigation();await LoadView();}));_posts.Children.Add(B(F(p,"is_muted")?L.T("Показывать публикации"):L.T("Скрыть публикации автора"),async()=>{await _client.JsonAsync($"/api/social/profiles/{id}/mute","POST",new{enabled=!F(p,"is_muted")});await LoadView();}));}
        var posts=await Read($"/api/social/feed?author={id}");if(generation==_generation)foreach(var post in R(posts,"items"))Post(post);}
    /// <summary>
    /// Each item opens the post thread when post_id is positive, and the actor's profile otherwise.
    /// After rendering, everything up to the highest id is marked read: ids 7, 12 and 9 send
    /// upto=12.
    /// </summary>
    async Task Notifications(){if(!_client.SignedIn){NeedLogin();return;}PostsHost();var generation=_generation;var data=await _client.JsonAsync("/api/social/notifications");if(generation!=_generation)return;foreach(var item in R(data,"items")){var actor=item.GetProperty("actor");_posts.Children.Add(B($"@{T(actor,"nick")} · {T(item,"kind")}",async()=>{if(N(item,"post_id")>0){_thread=N(item,"post_id");_view="thread";}else{_profile=N(actor,"id");_view="profile";}await LoadView();}));}var items=R(data,"items");if(items.Length>0)await _client.JsonAsync("/api/social/notifications/read","POST",new{upto=items.Max(e=>N(e,"id"))});}
    async Task Moderation()
    {
        // Users without the moderator flag from /me get the login prompt instead of the report
        // queue.
        if(!_moderator){NeedLogin();return;}
        PostsHost();
        var generation=_generation;
        var reports=await _client.JsonAsync("/api/social/moderation/reports");
        if(generation!=_generation)return;
        foreach(var item in R(reports,"items"))
        {
            var card=new StackPanel{Margin=new Thickness(10)};
            card.Children.Add(new TextBlock{Text=T(item,"body")+L.T("\nПричина: ")+T(item,"reason"),TextWrapping=TextWrapping.Wrap});
            foreach(var(action,label) in new[]{("hide",L.T("Скрыть публикацию")),("dismiss",L.T("Отклонить жалобу"))})
                card.Children.Add(B(label,async()=>{await _client.JsonAsync($"/api/social/moderation/reports/{N(item,"id")}","POST",new{action});await LoadView();}));
            _posts.Children.Add(card);
        }
    }

    async Task MessagesView()
    {
        if(!_client.SignedIn){NeedLogin();return;}
        var generation=_generation;
        // Two columns: a 250-pixel chat list and the conversation filling the remaining width.
        var split=new Grid();split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(250)});split.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});_content.Children.Add(split);
        var left=new DockPanel{Margin=new Thickness(0,0,12,0)};
        var actions=new StackPanel();
        // The nick is trimmed and a leading @ removed, so " @nick " looks up "nick". The found
        // user's direct chat becomes _chat before the view reloads.
        actions.Children.Add(B(L.T("＋ Новый чат"),async()=>{var nick=Prompt(L.T("Ник пользователя BalanceChat"));if(nick is null)return;CheckSession();var found=await _client.JsonAsync("/api/users/find?nick="+Uri.EscapeDataString(nick.Trim().TrimStart('@')));var chatData=await _client.JsonAsync("/api/chats/direct","POST",new{peer=N(found.GetProperty("user"),"id")});_chat=chatData.GetProperty("chat").Clone();await LoadView();}));
        // The key is typed into a PasswordBox, and RestoreAsync returns how many messages were
        // restored.
        actions.Children.Add(B(L.T("Восстановить историю"),async()=>{var code=Prompt(L.T("Ключ восстановления"),secret:true);if(code is null)return;CheckSession();var count=await _client.RestoreAsync(code);_note.Text=L.T($"Восстановлено сообщений: {count}. Ключ сохранён на этом устройстве.");await RefreshMessages();}));
        DockPanel.SetDock(actions,Dock.Top);left.Children.Add(actions);_chatList=new ListBox{BorderThickness=new Thickness(0),Background=Brushes.Transparent};left.Children.Add(_chatList);split.Children.Add(left);
        var right=new DockPanel();Grid.SetColumn(right,1);split.Children.Add(right);
        var header=new TextBlock{Text=_chat is {} shownChat?T(shownChat,"title"):L.T("Выберите чат"),FontSize=18,FontWeight=FontWeights.Bold,Margin=new Thickness(6)};DockPanel.SetDock(header,Dock.Top);right.Children.Add(header);
        // Restores the saved draft for the selected chat, if there is one.
        var bottom=new StackPanel{Margin=new Thickness(6)};_replyLine=new TextBlock{TextWrapping=TextWrapping.Wrap};bottom.Children.Add(_replyLine);_messageInput=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=50,MaxHeight=140,Padding=new Thickness(10)};if(_chat is {} activeChat&&_drafts.TryGetValue(N(activeChat,"id"),out var draft))_messageInput.Text=draft;bottom.Children.Add(_messageInput);
        // This button leaves both reply mode and edit mode, so the next send is a plain new
        // message.
        var tools=new WrapPanel();tools.Children.Add(B(L.T("Отправить"),SendText));tools.Children.Add(B(L.T("Прикрепить файл"),Attach));tools.Children.Add(B(L.T("Отменить ответ"),()=>{_reply=null;_editing=0;_replyLine.Text="";return Task.CompletedTask;}));
        bottom.Children.Add(tools);DockPanel.SetDock(bottom,Dock.Bottom);right.Children.Add(bottom);
        _messages.Children.Clear();_messageScroll=new ScrollViewer{Content=_messages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};right.Children.Add(_messageScroll);
        // Each list item carries a clone of its chat JSON in Tag for the selection handler.
        var data=await _client.JsonAsync("/api/chats");if(generation!=_generation)return;foreach(var chat in R(data,"chats"))_chatList.Items.Add(new ListBoxItem{Content=T(chat,"title"),Tag=chat.Clone(),Padding=new Thickness(10)});
        // The handler is attached after the list is filled, so filling it does not fire a
        // selection. It is ignored while busy. It saves the old chat's draft before switching,
        // clears reply and edit state, and rebuilds the whole view.
        _chatList.SelectionChanged+=async(_,_)=>{if(_busy||_chatList?.SelectedItem is not ListBoxItem {Tag:JsonElement chat})return;
            await Run(async()=>{SaveDraft();_chat=chat;_reply=null;_editing=0;await LoadView();});};
        // A saved backup is restored only when both a recovery code and a backup exist; its error
        // goes to the note and loading continues.
        if(_client.HasRecoveryCode&&_client.HasBackup){try{await _client.RestoreSavedAsync();}catch(Exception ex){_note.Text=ex.Message;}}
        if(generation==_generation)await RefreshMessages();
    }
    async Task RefreshMessages()
    {
        // Returns unless a chat is selected and the message view is built.
        if(_chat is not {} chat||_messageInput is null)return;var chatId=N(chat,"id");var generation=_generation;var rows=await _client.MessagesAsync(chatId);
        // Results are dropped if the view changed or another chat was selected during the fetch. A
        // view within 60 px of the bottom counts as at the bottom: with ScrollableHeight 1000, an
        // offset of 950 auto-scrolls after the rebuild and 900 does not.
        if(generation!=_generation||_chat is not {} visibleChat||N(visibleChat,"id")!=chatId)return;var atBottom=_messageScroll is null||_messageScroll.VerticalOffset>=_messageScroll.ScrollableHeight-60;_messages.Children.Clear();
        foreach(var row in rows){var message=row.GetProperty("m");var payload=row.GetProperty("plain");
            // A payload that is not an object could not be read on this device, so a placeholder
            // asks the user to restore history.
            if(payload.ValueKind!=JsonValueKind.Object){_messages.Children.Add(new TextBlock{Text=L.T("🔒 История для другого устройства. Нажмите «Восстановить историю»."),Margin=new Thickness(6),Foreground=Brushes.Gray});continue;}
            // Reaction payloads are not drawn. The text falls back to the emoji field when "text"
            // is missing.
            if(T(payload,"type")=="reaction")continue;var mine=N(message,"sender")==_client.UserId;var bubbleContent=new StackPanel();var text=T(payload,"text",T(payload,"emoji"));
            if(T(payload,"type")=="file")bubbleContent.Children.Add(B($"📎 {T(payload,"name")}",()=>SaveAttachment(payload)));
            else bubbleContent.Children.Add(new TextBox{Text=text,IsReadOnly=true,BorderThickness=new Thickness(0),Background=Brushes.Transparent,TextWrapping=TextWrapping.Wrap,Foreground=mine?Brushes.White:Brushes.Black});
            if(payload.TryGetProperty("reply",out var reply)&&reply.ValueKind==JsonValueKind.Object)bubbleContent.Children.Insert(0,new TextBlock{Text="↪ "+T(reply,"text"),TextWrapping=TextWrapping.Wrap,Opacity=.7});
            var bubble=new Border{Child=bubbleContent,Padding=new Thickness(12),CornerRadius=new CornerRadius(14),Margin=new Thickness(mine?50:0,4,mine?0:50,4),HorizontalAlignment=mine?System.Windows.HorizontalAlignment.Right:System.Windows.HorizontalAlignment.Left,Background=mine?Accent:Soft};
            var menu=new ContextMenu();var copy=new MenuItem{Header=L.T("Скопировать")};copy.Click+=(_,_)=>Clipboard.SetText(text);menu.Items.Add(copy);
            // The reply keeps the message id, text and sender, and it replaces any edit in
            // progress.
            var answer=new MenuItem{Header=L.T("Ответить")};answer.Click+=(_,_)=>{_reply=new{id=N(message,"id"),text,sender=N(message,"sender")};_editing=0;_replyLine.Text=L.T("Ответ: ")+text;_messageInput.Focus();};menu.Items.Add(answer);
            // Only the user's own text messages can be edited or deleted. Edit copies the text
            // into the input and sets _editing, so the next send passes that id.
            if(mine&&T(payload,"type")=="text"){var edit=new MenuItem{Header=L.T("Изменить")};edit.Click+=(_,_)=>{_editing=N(message,"id");_reply=null;_replyLine.Text=L.T("Редактирование");_messageInput.Text=T(payload,"text");};menu.Items.Add(edit);var delete=new MenuItem{Header=L.T("Удалить")};delete.Click+=async(_,_)=>await Run(async()=>{CheckSession();await _client.JsonAsync($"/api/chats/{chatId}/messages/{N(message,"id")}/delete","POST",new{});await RefreshMessages();});menu.Items.Add(delete);}
            bubble.ContextMenu=menu;_messages.Children.Add(bubble);}
        if(atBottom)_messageScroll?.ScrollToEnd();}
    async Task SendText()
    {
        // The edit id is read before the await. An empty or whitespace-only message is not sent.
        if(_chat is not {} chat||_messageInput is null)return;CheckSession();var text=_messageInput.Text.Trim();if(text.Length==0)return;var editing=_editing;var payload=new Dictionary<string,object?>{["type"]="text",["text"]=text};if(_reply is not null)payload["reply"]=_reply;
        // After sending, the input, the chat's draft, and the reply and edit state are cleared,
        // and the list is reloaded.
        await _client.SendAsync(chat,payload,editing);_messageInput.Text="";_drafts[N(chat,"id")]="";_reply=null;_editing=0;_replyLine.Text="";await RefreshMessages();
        // A failed backup only updates the note, because the message has already been sent.
        if(_client.HasRecoveryCode){try{await _client.BackupAsync();}catch{_note.Text=L.T("Сообщение отправлено. Резервная копия пока не обновлена, история сохранена на устройстве.");}}
    }
    /// <summary>
    /// 20_971_520 bytes is 20 × 1024 × 1024. Files are uploaded as application/octet-stream, and
    /// the payload returned by the upload is sent as the message.
    /// </summary>
    async Task Attach(){if(_chat is not {} chat)return;var pick=new OpenFileDialog();if(pick.ShowDialog(Window.GetWindow(this))!=true)return;CheckSession();var file=new FileInfo(pick.FileName);if(file.Length>20_971_520)throw new ChatRequestException(413,L.T("Файл больше 20 МБ."));var payload=await _client.UploadFileAsync(await File.ReadAllBytesAsync(pick.FileName),Path.GetFileName(pick.FileName),"application/octet-stream");await _client.SendAsync(chat,payload);await RefreshMessages();}
    /// <summary>
    /// The session is checked before and after the download, so bytes are not written if the
    /// account changed during the fetch. Path.GetFileName drops any directory part of the stored
    /// name.
    /// </summary>
    async Task SaveAttachment(JsonElement payload){var save=new SaveFileDialog{FileName=Path.GetFileName(T(payload,"name",L.T("Файл")))};if(save.ShowDialog(Window.GetWindow(this))!=true)return;CheckSession();var bytes=await _client.FileAsync(payload);CheckSession();await File.WriteAllBytesAsync(save.FileName,bytes);}
    /// <summary>
    /// Opens a modal dialog that returns the typed text, or null if it was closed without Continue;
    /// secret mode uses a PasswordBox.
    /// </summary>
    string? Prompt(string title,string text="",bool secret=false){var window=new Window{Title=title,Width=430,Height=190,Owner=Window.GetWindow(this),WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new StackPanel{Margin=new Thickness(18)};panel.Children.Add(new TextBlock{Text=title,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});var input=new TextBox{Text=text,MinHeight=32};var secretInput=new PasswordBox{MinHeight=32};panel.Children.Add(secret?secretInput:input);var ok=new Button{Content=L.T("Продолжить"),Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,12,0,0)};ok.Click+=(_,_)=>window.DialogResult=true;panel.Children.Add(ok);window.Content=panel;return window.ShowDialog()==true?(secret?secretInput.Password:input.Text):null;}
    public void Dispose(){_timer.Stop();_transport.Dispose();}
}

/*
 * Builds a WPF panel for browsing a cloud account, with section buttons, a toolbar, a status line
 * and a scrolling list of rows that ShowAsync rebuilds from JSON fetched through NativeCloudApi.
 * Navigation sets Section, _folder and _album and then calls ShowAsync. ShowAsync picks an
 * endpoint from those fields and renders one row per returned item, each with action buttons. The
 * action methods check the signed-in owner before acting, and most check it again after a dialog
 * or download. _generation and _owner let a late response from an earlier load or another account
 * be dropped.
 */
namespace GalteRo.App;
using System.IO;using System.Text.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Threading;
public sealed class CloudPanel:Grid{
 /// <summary>
 /// _folder is a slash-joined path, empty meaning the root; an empty _album means all photos;
 /// _owner is the account the rows belong to; _busy keeps Mutate and UploadAsync from overlapping.
 /// </summary>
 public const string AppUrl="https://my.cloudhub.example/cloud/app";readonly MainViewModel _model;readonly NativeCloudApi _api;readonly StackPanel _rows,_toolbar,_top;readonly TextBlock _status;string _folder="",_album="",_owner="";int _generation;bool _busy;
 public CloudPanel(MainViewModel model){_model=model;_api=new NativeCloudApi(model.Api);Background=System.Windows.Media.Brushes.White;_top=new StackPanel{Orientation=Orientation.Horizontal};_toolbar=new StackPanel{Orientation=Orientation.Horizontal};_status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,8,4,8)};_rows=new StackPanel();
  // Each top button carries its section key in Tag, which the SectionChanged handler compares to
  // bold the active section.
  foreach(var(key,label) in new[]{("files",L.T("Файлы")),("photos",L.T("Фото")),("albums",L.T("Альбомы")),("shares",L.T("Ссылки")),("trash",L.T("Корзина")),("more",L.T("Ещё"))}){var b=Button(label,()=>Open(key));b.Tag=key;_top.Children.Add(b);}
  // "more" stays marked while the storage section it opens is shown.
  SectionChanged+=s=>{foreach(Button b in _top.Children)b.FontWeight=(string)b.Tag==s||(string)b.Tag=="more"&&s=="storage"?FontWeights.Bold:FontWeights.Normal;};SectionChanged?.Invoke(Section);
  // A left click opens this menu through IsOpen, and it is also attached as the sync button's
  // ContextMenu; each item passes its action key to the shared sync object.
  var menu=new ContextMenu();foreach(var(action,label) in new[]{("toggle",L.T("Включить или выключить синхронизацию")),("folder",L.T("Открыть папку")),("now",L.T("Синхронизировать сейчас")),("pause",L.T("Пауза или продолжить")),("choose",L.T("Выбрать папки"))}){var item=new MenuItem{Header=label};item.Click+=(_,_)=>CloudSync.Shared.Action(action);menu.Items.Add(item);}
  // Handlers discard the returned tasks; the server calls inside them catch their own errors and
  // show them in the status line.
  _toolbar.Children.Add(Button(L.T("Загрузить"),()=>_=UploadAsync()));_toolbar.Children.Add(Button(L.T("Новая папка"),()=>_=NewFolderAsync()));var sync=Button(L.T("Синхронизация ▾"),()=>menu.IsOpen=true);sync.ContextMenu=menu;_toolbar.Children.Add(sync);_toolbar.Children.Add(Button(L.T("Открыть в браузере"),()=>OpenExternal(AppUrl)));
  var root=new DockPanel{Margin=new Thickness(18)};var head=new StackPanel();head.Children.Add(_top);head.Children.Add(_toolbar);head.Children.Add(_status);DockPanel.SetDock(head,Dock.Top);root.Children.Add(head);root.Children.Add(new ScrollViewer{Content=_rows,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Children.Add(root);
  // Dropped files and folders go to the cloud folder «С компьютера»; progress comes from a worker thread.
  AllowDrop=true;Drop+=async(_,e)=>{if(e.Data.GetData(DataFormats.FileDrop) is not string[] files)return;var (done,total,error)=await CloudSync.Shared.UploadAsync(files,t=>Dispatcher.InvokeAsync(()=>_status.Text=t));_status.Text=error??L.T($"Загружено файлов: {done} из {total}.");await ShowAsync();};}
 /// <summary>
 /// Open never stores "more" here, because it maps that key to "storage".
 /// </summary>
 public string Section{get;private set;}="files";public event Action<string>? SectionChanged;
 /// <summary>
 /// S turns a missing property into an empty string, so absent fields show blank instead of
 /// throwing. Items yields nothing when the key is absent or not an array, and it clones each
 /// element so the closures in row buttons keep their own copy.
 /// </summary>
 static string S(JsonElement x,string key)=>x.TryGetProperty(key,out var a)?a.ToString():"";static IEnumerable<JsonElement>Items(JsonElement j,string key)=>j.TryGetProperty(key,out var a)&&a.ValueKind==JsonValueKind.Array?a.EnumerateArray().Select(x=>x.Clone()):[];
 static Button Button(string text,Action action){var b=new Button{Content=text,Margin=new Thickness(3),Padding=new Thickness(10,6,10,6)};b.Click+=(_,_)=>action();return b;}
 /// <summary>
 /// Switching sections clears album and folder, so Files starts at the root and Photos shows the
 /// all-photos album.
 /// </summary>
 public void Open(string section){Section=section=="more"?"storage":section;_album="";_folder="";SectionChanged?.Invoke(Section);_=ShowAsync();}
 /// <summary>
 /// Bumping _generation invalidates any load in flight, because its captured generation no longer
 /// matches in Current.
 /// </summary>
 public void Reset(){_generation++;_owner="";_folder="";_album="";_rows.Children.Clear();_status.Text=L.T("Войдите в аккаунт.");}
 /// <summary>
 /// Only the storage view shows sync status, so pushes in other sections are ignored.
 /// </summary>
 public void PushSync(){if(Section=="storage")_=ShowAsync();}
 bool Current(int gen,string owner)=>gen==_generation&&_api.Owner==owner;
 /// <summary>
 /// When the owner differs from the one the rows belong to, the panel resets first so the previous
 /// account's folder and album are not reused. Each call takes a new generation, so when loads
 /// overlap only the latest one renders.
 /// </summary>
 public async Task ShowAsync(){var owner=_api.Owner;if(owner is null){Reset();return;}if(_owner!=owner){Reset();_owner=owner;}var gen=++_generation;_rows.Children.Clear();_status.Text=L.T("Загружаю…");
  try{if(Section=="storage"){var info=await _api.Json("/api/cloud/info");if(!Current(gen,owner))return;Storage(info);_status.Text="";return;}
  // For example, in Files with _folder "a/b" the request is list?path= plus Q("a/b"). Photos, the
  // remaining section, asks for album "all" when no album is chosen.
  var path=Section switch{"albums"=>"albums","shares"=>"shares","trash"=>"trash","files"=>"list?path="+NativeCloudApi.Q(_folder),_=>"album?id="+NativeCloudApi.Q(_album==""?"all":_album)};
  var j=await _api.Json("/api/cloud/"+path);if(!Current(gen,owner))return;
  // Each loop copies the element into it so every button closure keeps its own item. An album's
  // button sets Section itself instead of calling Open, which would clear _album.
  if(Section=="albums")foreach(var a in Items(j,"albums")){var it=a;Row($"{S(it,"icon")} {S(it,"title")} · {S(it,"count")}",L.T("Открыть"),()=>{_album=S(it,"id");Section="photos";_=ShowAsync();});}
  else if(Section=="shares")foreach(var a in Items(j,"items")){var it=a;Row(S(it,"path"),L.T("Скопировать ссылку"),()=>CopyLink(S(it,"url"))).Children.Add(Button(L.T("Отозвать"),()=>Mutate("share/revoke",new{token=S(it,"token")},true)));}
  else if(Section=="trash")foreach(var a in Items(j,"items")){var it=a;Row(S(it,"name"),L.T("Восстановить"),()=>Mutate("trash/restore",new{id=it.GetProperty("id").Clone()})).Children.Add(Button(L.T("Удалить навсегда"),()=>Mutate("trash/purge",new{id=it.GetProperty("id").Clone()},true)));}
  else foreach(var a in Items(j,"items")){var it=a;var name=S(it,"name");var dir=it.TryGetProperty("dir",out var d)&&d.ValueKind==JsonValueKind.True;var full=Section=="files"&&_folder!=""?_folder+"/"+name:name;var row=Row((dir?"📁 ":"")+Path.GetFileName(name),dir?L.T("Открыть"):L.T("Просмотр"),()=>{if(dir){Section="files";_folder=full;_=ShowAsync();}else _=Preview(full);});
   // Only files, not folders, get download and share buttons.
   if(!dir){row.Children.Add(Button(L.T("Скачать"),()=>_=Save(full)));row.Children.Add(Button(L.T("Поделиться"),()=>_=Share(full)));}
   row.Children.Add(Button(L.T("Удалить"),()=>Mutate("delete",new{path=full},true)));}
  // Errors are shown only while the failed load is still current, so a stale failure cannot
  // overwrite a newer view.
  _status.Text=_rows.Children.Count==0?L.T("Здесь пока ничего нет."):Section=="files"?(_folder==""?L.T("Все файлы"):_folder):"";}catch(Exception e){if(Current(gen,owner))_status.Text=e.Message;}}
 /// <summary>
 /// Appends a line with a fixed-width label and one button, and returns it so callers can add more
 /// buttons.
 /// </summary>
 StackPanel Row(string name,string action,Action run){var p=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,5,0,5)};p.Children.Add(new TextBlock{Text=name,Width=260,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4)});p.Children.Add(Button(action,run));_rows.Children.Add(p);return p;}
 /// <summary>
 /// The owner is checked again after the confirmation box, because the account may change while it
 /// is open. _busy stays set through the reload and is cleared in finally.
 /// </summary>
 async Task Mutate(string path,object body,bool confirm=false){if(_busy)return;var owner=_owner;if(owner.Length==0||owner!=_api.Owner)return;if(confirm&&MessageBox.Show(L.T("Подтвердить действие?"),"Balance Cloud",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;if(owner!=_owner||owner!=_api.Owner)return;_busy=true;try{await _api.Json("/api/cloud/"+path,body);await ShowAsync();}catch(Exception e){_status.Text=e.Message;}finally{_busy=false;}}
 /// <summary>
 /// Asks the server for a link with days set to 7 and copies the returned url if CopyLink accepts
 /// it.
 /// </summary>
 async Task Share(string path){if(_owner.Length==0||_owner!=_api.Owner)return;try{CopyLink(S(await _api.Json("/api/cloud/share",new{path,days=7}),"url"));}catch(Exception e){_status.Text=e.Message;}}
 /// <summary>
 /// Only an absolute https link with no user info and a host from the fixed list is copied;
 /// otherwise neither the clipboard nor the status changes.
 /// </summary>
 void CopyLink(string value){var valid=Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.UserInfo==""&&uri.Host is "my.cloudhub.example" or "cloudhub.example" or "my.vpnhub.example";if(valid){Clipboard.SetText(value);_status.Text=L.T("Ссылка скопирована.");}}
 /// <summary>
 /// The download goes to a uniquely named .part file next to the target, so a failed transfer never
 /// leaves a partial file under the chosen name.
 /// </summary>
 async Task Save(string path){var owner=_owner;if(owner.Length==0||owner!=_api.Owner)return;var d=new Microsoft.Win32.SaveFileDialog{FileName=Path.GetFileName(path)};if(d.ShowDialog(Window.GetWindow(this))!=true||owner!=_owner||owner!=_api.Owner)return;var tmp=d.FileName+"."+Guid.NewGuid().ToString("N")+".part";
  // The target is overwritten only after the download completes. File.Delete does not throw for a
  // missing file, so the finally block is harmless after a successful move.
  try{await _api.Download("/api/cloud/download?path="+NativeCloudApi.Q(path),tmp);File.Move(tmp,d.FileName,true);_status.Text=L.T("Файл сохранён.");}catch(Exception e){_status.Text=e.Message;}finally{File.Delete(tmp);}}
 /// <summary>
 /// Extensions outside the list fall back to Save. The temp name keeps the extension, which chooses
 /// the viewer below.
 /// </summary>
 async Task Preview(string path){if(_owner.Length==0||_owner!=_api.Owner)return;var extension=Path.GetExtension(path).ToLowerInvariant();if(!new[]{".jpg",".jpeg",".png",".gif",".bmp",".mp4",".wmv",".mp3",".wav",".txt",".md",".csv",".json"}.Contains(extension)){await Save(path);return;}var owner=_api.Owner;var temp=Path.Combine(Path.GetTempPath(),"DraneNia-preview-"+Guid.NewGuid().ToString("N")+extension);try{_status.Text=L.T("Готовлю просмотр…");
  // If the account changed during the download, no window opens, and finally still removes the
  // temp file.
  await _api.Download("/api/cloud/download?path="+NativeCloudApi.Q(path),temp);if(owner!=_api.Owner)return;
  var w=new Window{Title=Path.GetFileName(path),Owner=Window.GetWindow(this),Width=900,Height=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  // With OnLoad caching, EndInit reads the whole image into memory, so the temp file is not held
  // open; Freeze makes the bitmap read-only.
  if(new[]{".jpg",".jpeg",".png",".gif",".bmp"}.Contains(extension)){var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.UriSource=new Uri(temp);image.EndInit();image.Freeze();w.Content=new ScrollViewer{Content=new Image{Source=image,Stretch=System.Windows.Media.Stretch.Uniform}};}
  else if(new[]{".txt",".md",".csv",".json"}.Contains(extension)){if(new FileInfo(temp).Length>4L*1024L*1024L)throw new InvalidOperationException(L.T("Файл слишком большой для просмотра. Скачайте его."));var text=new TextBox{Text=await File.ReadAllTextAsync(temp),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};w.Content=text;}
  else{var media=new MediaElement{Source=new Uri(temp),LoadedBehavior=MediaState.Manual};var panel=new DockPanel();var controls=new StackPanel{Orientation=Orientation.Horizontal};controls.Children.Add(Button("▶",media.Play));controls.Children.Add(Button(L.T("Пауза"),media.Pause));DockPanel.SetDock(controls,Dock.Bottom);panel.Children.Add(controls);panel.Children.Add(media);w.Content=panel;w.Closed+=(_,_)=>{media.Stop();media.Source=null;};}
  // ShowDialog blocks until the viewer closes, so the temp file is deleted only afterwards; an
  // IOException from a file still in use is swallowed.
  w.ShowDialog();_status.Text="";}catch(Exception e){_status.Text=e.Message;}finally{try{File.Delete(temp);}catch(IOException){}}}
 /// <summary>
 /// Files go to the current subfolder when browsing one in Files, otherwise to the translated
 /// «Загрузки» folder. The loop stops before the next file if the account changes, and the list
 /// reloads once at the end.
 /// </summary>
 async Task UploadAsync(){if(_busy)return;var owner=_owner;if(owner.Length==0||owner!=_api.Owner)return;var d=new Microsoft.Win32.OpenFileDialog{Multiselect=true,Title=L.T("Загрузить в облако")};if(d.ShowDialog(Window.GetWindow(this))!=true||owner!=_owner||owner!=_api.Owner)return;_busy=true;try{foreach(var file in d.FileNames){if(owner!=_api.Owner)break;_status.Text=L.T("Загружаю ")+Path.GetFileName(file)+"…";await _api.Upload(file,Section=="files"&&_folder!=""?_folder:L.T("Загрузки"));}await ShowAsync();}catch(Exception e){_status.Text=e.Message;}finally{_busy=false;}}
 /// <summary>
 /// Empty names, names with either slash, and "." or ".." are dropped. A valid name is joined to
 /// the current folder, so _folder "docs" and name "new" give "docs/new".
 /// </summary>
 async Task NewFolderAsync(){var owner=_owner;if(owner.Length==0||owner!=_api.Owner)return;var w=new Window{Title=L.T("Новая папка"),Width=360,Height=160,Owner=Window.GetWindow(this),WindowStartupLocation=WindowStartupLocation.CenterOwner};var p=new StackPanel{Margin=new Thickness(18)};var t=new TextBox{Margin=new Thickness(0,0,0,12)};p.Children.Add(t);p.Children.Add(Button(L.T("Создать"),()=>w.DialogResult=true));w.Content=p;if(w.ShowDialog()!=true||owner!=_owner||owner!=_api.Owner)return;var name=t.Text.Trim();if(name.Length==0||name.Contains('/')||name.Contains('\\')||name=="."||name=="..")return;await Mutate("mkdir",new{path=_folder==""?name:_folder+"/"+name});}
 /// <summary>
 /// Choosing a plan posts its id and opens the returned pay_url through OpenExternal.
 /// </summary>
 void Storage(JsonElement j){Row(L.T("Занято: ")+S(j,"used")+L.T(" байт · всего: ")+S(j,"quota")+L.T(" байт"),L.T("Обновить"),()=>_=ShowAsync());Row(CloudSync.Shared.Status,L.T("Синхронизация"),()=>CloudSync.Shared.Action("toggle"));foreach(var a in Items(j,"plans")){var p=a;Row(S(p,"gb")+L.T(" ГБ · ")+S(p,"price")+" ₽",L.T("Выбрать"),async()=>{try{OpenExternal(S(await _api.Json("/api/cloud/pay",new{plan_id=p.GetProperty("id").Clone()}),"pay_url"));}catch(Exception e){_status.Text=e.Message;}});}}
 /// <summary>
 /// Only an absolute https URL with no user info is passed to the shell's default handler; other
 /// values do nothing.
 /// </summary>
 public static void OpenExternal(string url){if(Uri.TryCreate(url,UriKind.Absolute,out var u)&&u.Scheme=="https"&&u.UserInfo=="")System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}
}

/*
 * A WPF window packages a game build into a channel folder, can upload it to GitHub or Cloudflare,
 * and exports a player launcher EXE that points at the resulting feed. The constructor restores
 * saved settings and wires every button. Publishing and Cloudflare login share the busy flag:
 * while it is set, the window content is disabled and closing is refused. Each of these long
 * operations saves the settings first, with the token encrypted by DPAPI for the current Windows
 * user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;

namespace MinecraftLauncher {
/// <summary>
/// Serialized to settings.json; credential holds the base64 of the DPAPI-protected token bytes and
/// stays null when no token was entered.
/// </summary>
public sealed class PublisherSettings {
    public string build { get; set; }
    public string channel { get; set; }
    public string repository { get; set; }
    public string credential { get; set; }
    public bool online { get; set; }
    public bool cloudflare { get; set; }
    public string cloudflare_project { get; set; }
    public string cloudflare_account { get; set; }
    public string wrangler { get; set; }
}

public sealed class Publisher {
    readonly Window w = UI.Window("Publisher.xaml");
    readonly string config = Path.Combine(UI.AppFolder("MinecraftEnginePublisher"), "settings.json");
    /// <summary>
    /// Non-null only while the local check is running; Export builds its feed URL from this
    /// server's port, and closing the window disposes it.
    /// </summary>
    ChannelServer server;
    /// <summary>
    /// Set and cleared only on the UI thread, so a second click during a running operation returns
    /// immediately instead of starting a parallel one.
    /// </summary>
    bool busy;
    T C<T>(string name) where T:class { return UI.Get<T>(w, name); }
    string Text(string name) { return C<TextBox>(name).Text.Trim(); }
    public Publisher() {
        C<TextBox>("BuildPath").Text = Path.GetDirectoryName(UI.Exe);
        C<TextBox>("ChannelPath").Text = Path.Combine(Path.GetDirectoryName(UI.Exe), "channel");
        // If decryption fails, for example because the file was written under another Windows
        // user, the catch runs, but fields assigned before the failure keep their loaded values.
        try { if(File.Exists(config)) { var p=Core.Read<PublisherSettings>(config); C<TextBox>("BuildPath").Text=p.build; C<TextBox>("ChannelPath").Text=p.channel; C<TextBox>("Repository").Text=p.repository; C<CheckBox>("Online").IsChecked=p.online; C<CheckBox>("CloudflareOnline").IsChecked=p.cloudflare; C<TextBox>("CloudflareProject").Text=p.cloudflare_project??""; C<TextBox>("CloudflareAccount").Text=p.cloudflare_account??""; C<TextBox>("WranglerPath").Text=p.wrangler??""; if(!string.IsNullOrEmpty(p.credential)) C<PasswordBox>("Token").Password=Core.Utf8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(p.credential),null,DataProtectionScope.CurrentUser)); } }
        catch { Status("Настройки доступа не прочитаны. Укажите токен повторно.",0); }
        C<Button>("BuildBrowse").Click += (s,e)=> C<TextBox>("BuildPath").Text=UI.Browse(Text("BuildPath"),false);
        C<Button>("ChannelBrowse").Click += (s,e)=> C<TextBox>("ChannelPath").Text=UI.Browse(Text("ChannelPath"),false);
        C<Button>("PublishButton").Click += async (s,e)=> await Publish();
        C<Button>("ExportButton").Click += (s,e)=> Export();
        C<Button>("GitHubButton").Click += (s,e)=> Process.Start("https://github.com/new");
        // This handler and the next make the two hosting checkboxes mutually exclusive: checking
        // one unchecks the other.
        C<CheckBox>("CloudflareOnline").Checked += (s,e)=> C<CheckBox>("Online").IsChecked=false;
        C<CheckBox>("Online").Checked += (s,e)=> C<CheckBox>("CloudflareOnline").IsChecked=false;
        C<Button>("CloudflareLogin").Click += async (s,e)=>
        {
            if(busy) return;
            // Control values are read here on the UI thread because the worker task started below
            // must not touch controls.
            var wrangler=Text("WranglerPath"); var account=Text("CloudflareAccount");
            busy=true; w.Content.IsEnabled(false);
            // Progress callbacks arrive on the worker thread and are forwarded to Status, which
            // marshals them to the dispatcher.
            try { Save(); await Task.Run(()=>Cloudflare.Login(wrangler,account,p=>Status(p.text,p.fraction))); Status("Вход Cloudflare выполнен. Можно публиковать версии.",1); }
            catch(Exception x){ UI.Error(w,x); Status("Вход не завершён.",0); }
            finally { busy=false; w.Content.IsEnabled(true); }
        };
        C<Button>("LocalButton").Click += (s,e)=>
        {
            try {
                // A second click toggles the server off and restores the button caption.
                if (server!=null) { server.Dispose(); server=null; C<Button>("LocalButton").Content="Локальная проверка"; Status("Локальный сервер остановлен.",0); return; }
                server=new ChannelServer(Text("ChannelPath"),0,true); C<Button>("LocalButton").Content="Остановить проверку";
                // The URL is built from the port the server reports, not from the value passed to
                // the constructor.
                var url="http://127.0.0.1:"+server.Port+"/feed.json"; C<TextBlock>("FeedText").Text=url;
                Status("Локальный каталог: "+url+". Работает только на этом компьютере.",1);
            } catch(Exception x){ UI.Error(w,x); }
        };
        w.Closing += (s,e)=> { if(busy) { e.Cancel=true; Status("Дождитесь окончания публикации. Это может занять несколько минут.",0); return; } if(server!=null) server.Dispose(); };
    }
    /// <summary>
    /// An empty token is saved as null, so the constructor skips decryption on the next start.
    /// </summary>
    void Save() {
        var token=C<PasswordBox>("Token").Password;
        Core.Write(config,new PublisherSettings { build=Text("BuildPath"), channel=Text("ChannelPath"), repository=Text("Repository"), online=C<CheckBox>("Online").IsChecked==true, cloudflare=C<CheckBox>("CloudflareOnline").IsChecked==true, cloudflare_project=Text("CloudflareProject"), cloudflare_account=Text("CloudflareAccount"), wrangler=Text("WranglerPath"),
            credential=token.Length==0?null:Convert.ToBase64String(ProtectedData.Protect(Core.Utf8.GetBytes(token),null,DataProtectionScope.CurrentUser)) });
    }
    /// <summary>
    /// Dispatcher.Invoke is synchronous, so a worker thread calling this waits until the label and
    /// progress bar are updated.
    /// </summary>
    void Status(string text, double value) { w.Dispatcher.Invoke(new Action(()=>{ C<TextBlock>("StatusText").Text=text; C<ProgressBar>("Progress").Value=value; })); }
    /// <summary>
    /// The launcher executable beside this program is the template for both uploaded and exported
    /// launchers.
    /// </summary>
    string Template() { return Path.Combine(Path.GetDirectoryName(UI.Exe), "Minecraft Engine Launcher.exe"); }
    async Task Publish() {
        if(busy) return;
        var build=Text("BuildPath"); var channel=Text("ChannelPath"); var id=Text("VersionId"); var title=Text("VersionTitle"); var notes=C<TextBox>("Notes").Text;
        var online=C<CheckBox>("Online").IsChecked==true; var repo=Text("Repository"); var token=C<PasswordBox>("Token").Password;
        var cloud=C<CheckBox>("CloudflareOnline").IsChecked==true; var project=Text("CloudflareProject"); var account=Text("CloudflareAccount"); var wrangler=Text("WranglerPath");
        busy=true; w.Content.IsEnabled(false);
        try {
            Save(); Status("Упаковка и проверка сборки…",0.05);
            await Task.Run(()=> {
                var feed=Core.Inside(Core.FullRoot(channel),"feed.json");
                var exists=File.Exists(feed) && Core.Read<Feed>(feed).versions.Any(x=>x.id==id);
                // This parses as (!online && !cloud) || !exists. With no hosting selected, the
                // build is always repackaged. With hosting selected and id already in the feed,
                // repackaging is skipped and only the existing package is uploaded. With a new id,
                // it is packaged and then uploaded.
                if (!online && !cloud || !exists) Core.Publish(build,channel,id,title,notes);
                if (online) GitHub.Upload(build,channel,id,repo,token,Template(),p=>Status(p.text,p.fraction));
                // The last argument is passed as false here; if both checkboxes were somehow true,
                // both uploads would run in sequence.
                if (cloud) Cloudflare.Upload(channel,id,Template(),project,account,wrangler,p=>Status(p.text,p.fraction),false);
            });
            // The shown feed prefers Cloudflare, then GitHub, then the local feed.json path.
            C<TextBlock>("FeedText").Text=cloud?Cloudflare.FeedUrl(project):online?GitHub.FeedUrl(repo):Path.Combine(channel,"feed.json");
            Status(online||cloud?"Версия опубликована. Можно раздавать EXE игрокам.":"Сборка упакована. Для скачивания через интернет включите Cloudflare или GitHub.", 1);
        }
        catch(Exception e){ Status("Публикация не завершена: "+e.GetBaseException().Message,0); UI.Error(w,e); }
        finally { busy=false; w.Content.IsEnabled(true); }
    }
    void Export() {
        try {
            var repo=Text("Repository"); var cloud=C<CheckBox>("CloudflareOnline").IsChecked==true; var online=C<CheckBox>("Online").IsChecked==true;
            // The feed priority is Cloudflare, then GitHub, then the running local server, then
            // the local file path. The last two only work on this computer.
            var feed=cloud?Cloudflare.FeedUrl(Text("CloudflareProject")):online?GitHub.FeedUrl(repo):server!=null?"http://127.0.0.1:"+server.Port+"/feed.json":Path.Combine(Core.FullRoot(Text("ChannelPath")),"feed.json");
            var dialog=new Microsoft.Win32.SaveFileDialog { FileName="Minecraft Engine Setup.exe", Filter="Windows EXE|*.exe", Title="Сохранить лаунчер для игроков" };
            // Cancelling the dialog returns before anything is exported or saved.
            if (dialog.ShowDialog(w)!=true) return;
            Core.ExportLauncher(Template(),dialog.FileName,feed); Save(); Status(cloud||online ? "EXE сохранён. Источник: "+feed : "EXE сохранён для локальной проверки. Для раздачи через интернет включите хостинг.",1);
        }
        catch(Exception e){ UI.Error(w,e); }
    }
    public void Show() { w.Show(); }
}

public static class Extensions {
    /// <summary>
    /// Takes object because Window.Content is typed as object; the cast throws if the content is
    /// not a UIElement.
    /// </summary>
    public static void IsEnabled(this object content, bool enabled) {
        ((UIElement)content).IsEnabled=enabled;
    }
}
}

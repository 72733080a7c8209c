/*
 * Drives the launcher's main window. It resolves settings and wires the buttons. Each long
 * operation (catalogue refresh, install, verify, launcher self-update) runs on a worker task, and
 * the shared busy flag keeps a second operation from starting. UpdateState recomputes every
 * control's enabled state from busy, game, HasGame and the selected version, so each operation
 * sets busy, calls UpdateState, and clears busy and calls it again in finally. Worker progress
 * reaches the UI through Status. Play holds an operation lock on the install folder for as long as
 * the game process lives, and the Exited handler releases it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace MinecraftLauncher
{
    /// <summary>
    /// Owns one launcher window: the constructor builds it and attaches all handlers, and Show only
    /// displays it.
    /// </summary>
    public sealed class Player
    {
        private readonly Window w;
        /// <summary>
        /// Looks up a named element of the window through UI.Get; every control access in this
        /// class goes through it instead of stored fields.
        /// </summary>
        private T C<T>(string name) where T : class
        {
            return UI.Get<T>(w, name);
        }
        private Settings settings;
        private Feed feed;
        /// <summary>
        /// True while a refresh, install, verify or launcher update runs. Entry points return early
        /// when it is set, and the Closing handler refuses to close the window while it is true.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by Refresh when the catalogue names a launcher whose hash differs from the running
        /// EXE; it decides whether the update button is visible.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Exists only during Install and UpdateLauncher; the Cancel button and the Closing handler
        /// cancel it only when it is non-null.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// The running game process, or null; while non-null, install, play, verify, settings and
        /// version selection are disabled.
        /// </summary>
        private Process game;
        /// <summary>
        /// Operation lock on the install folder, held from Play until the game exits.
        /// </summary>
        private FileStream gameLock;
        /// <summary>
        /// Hash of the running launcher EXE, computed on the first successful catalogue load and
        /// reused afterwards.
        /// </summary>
        private string currentHash;
        /// <summary>
        /// Catalogue address used by refresh, install and download; it is reassigned whenever
        /// settings.feed changes in this class.
        /// </summary>
        private string source;
        /// <summary>
        /// A game counts as installed only by the presence of the engine EXE in root, not by
        /// .launcher/installed.json.
        /// </summary>
        private bool HasGame
        {
            get
            {
                return File.Exists(Path.Combine(settings.root,
                                                "minecraft_engine.exe"));
            }
        }

        //
        // Настройки лаунчера храним в профиле пользователя:
        // папка установки может храниться на диске, где запуск programs
        // запрещён или ограничен политикой.
        //
        private readonly string settingsFile =
            Path.Combine(UI.AppFolder("MinecraftEngineLauncher"),
                         "settings.json");
        /// <summary>
        /// Settings are resolved in order: saved file, then the launcher's own folder if it holds
        /// the engine, then a Desktop default, then the embedded feed. Handlers are attached only
        /// after that.
        /// </summary>
        public Player()
        {
            w = UI.Window("Launcher.xaml");
            settings = new Settings();
            // A missing, unreadable or malformed settings file falls back to defaults instead of
            // stopping startup; a file that reads as null is caught by the check below.
            try
            {
                if (File.Exists(settingsFile))
                    settings = Core.Read<Settings>(settingsFile);
            }
            catch { }
            if (settings == null)
                settings = new Settings();

            //
            // Параметры, запечённые автором в EXE, всегда важнее старого файла
            // настроек. Иначе обновление лаунчера могло бы подключить
            // пользователя к каталогу или папке установки предыдущей сборки.
            //

            //
            // Если программа запущена из папки установленной игры,
            // эта папка действительно является установленной игрой.
            // Это обходит случай, когда программный профиль временно недоступен.
            //
            string home = Path.GetDirectoryName(UI.Exe);
            // Only fills an empty root, so a root saved earlier wins over the launcher's own
            // folder.
            if (String.IsNullOrWhiteSpace(settings.root) &&
                File.Exists(Path.Combine(home, "minecraft_engine.exe")))
                settings.root = home;

            //
            // Первичный путь — рабочий стол. Проверка записи выполняется при
            // установке и выводит понятную ошибку, если каталог запрещён.
            //
            if (String.IsNullOrWhiteSpace(settings.root))
                settings.root = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory),
                    "Minecraft Engine");

            //
            // Каждый пользователь получает именно тот источник обновлений,
            // который был запечён в загруженный EXE.
            //
            var embedded = Core.EmbeddedSettings();
            // Comparing against embedded_feed rather than feed means a given embedded address
            // overrides feed only once. Example: embedded A, saved embedded_feed A, feed B keeps
            // B; a launcher with embedded C replaces B with C.
            if (!String.IsNullOrWhiteSpace(embedded.feed) &&
                settings.embedded_feed != embedded.feed)
            {
                settings.feed = embedded.feed;
                settings.embedded_feed = embedded.feed;
            }

            // source is copied once here; the settings dialog later updates it together with
            // settings.feed.
            source = settings.feed;
            C<Button>("SettingsButton").Click += (s, e) => Configure();
            C<Button>("RefreshButton").Click += async (s, e) => await Refresh();
            C<Button>("InstallButton").Click += async (s, e) => await Install();
            C<Button>("VerifyButton").Click += async (s, e) => await Verify();
            C<Button>("PlayButton").Click += (s, e) => Play();
            C<Button>("LauncherUpdateButton").Click += async (s, e) => await UpdateLauncher();
            // Cancel has an effect only during Install and UpdateLauncher, the only methods that
            // create cancel.
            C<Button>("CancelButton").Click += (s, e) => { if (cancel != null) cancel.Cancel(); };
            C<ComboBox>("Versions").SelectionChanged += (s, e) => News();
            // Closing is blocked while busy, but cancellation is requested, so a second close
            // attempt can succeed once the operation unwinds.
            w.Closing += (s, e) =>
            {
                if (busy)
                {
                    e.Cancel = true;
                    if (cancel != null) cancel.Cancel();
                    Status("Дождитесь завершения текущей операции…", 0);
                }
            };
            // Startup work runs in Loaded; any exception there is shown in an error dialog instead
            // of ending the launcher.
            w.Loaded += async (s, e) =>
            {
                try
                {
                    //
                    // Предыдущее обновление лаунчера обязано быть
                    // завершено до любых чтений состояния установленной игры.
                    //
                    if (Directory.Exists(Path.Combine(settings.root,
                                                      ".launcher")))
                        await Task.Run(new Action(Recover));
                    // Writes back settings as resolved above, including any embedded feed
                    // override.
                    Save();
                    UpdateState();
                    //
                    // Новости должны быть видны без отдельного обновления.
                    // Сетевая проверка каталога выполняется после первого показа окна.
                    //
                    if (!String.IsNullOrWhiteSpace(source))
                        await Refresh();
                }
                catch (Exception ex) { UI.Error(w, ex); }
            };
            // Sets the initial button states before Loaded; Versions is still empty, so Install
            // stays disabled.
            UpdateState();
        }
        public void Show() { w.Show(); }
        /// <summary>
        /// Always writes the profile copy; the copy inside the install folder is written only when
        /// HasGame is true.
        /// </summary>
        private void Save()
        {
            Core.Write(settingsFile, settings);
            if (HasGame)
                Core.Write(Core.Inside(settings.root, ".launcher/settings.json"),
                           settings);
        }
        /// <summary>
        /// Holds the install folder's operation lock for the whole of Core.Recover and releases it
        /// on return or on an exception.
        /// </summary>
        private void Recover()
        {
            using (Core.OperationLock(settings.root))
                Core.Recover(settings.root);
        }
        /// <summary>
        /// Builds a modal settings dialog in code; it is refused while an operation or the game is
        /// running, since both depend on root and source.
        /// </summary>
        private void Configure()
        {
            if (busy || game != null) return;
            var dialog = new Window()
            {
                Title = "Папка игры и источник обновлений",
                Width = 650,
                Height = 335,
                ResizeMode = ResizeMode.NoResize,
                Owner = w,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = w.Background,
                Foreground = w.Foreground,
                FontFamily = w.FontFamily
            };
            // Merges the shared styles so the Primary style looked up for the save button
            // resolves.
            dialog.Resources.MergedDictionaries.Add((ResourceDictionary)UI.Resource("Styles.xaml"));

            var p = new StackPanel() { Margin = new Thickness(24) };
            var root = new TextBox()
            {
                Text = settings.root,
                Margin = new Thickness(0, 6, 0, 8)
            };
            var browse = new Button()
            {
                Content = "Выбрать папку…",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The browse result replaces whatever was typed in the folder box.
            browse.Click += (s, e) => { root.Text = UI.Browse(root.Text, false); };

            var address = new TextBox()
            {
                Text = settings.feed ?? "",
                Margin = new Thickness(0, 6, 0, 17)
            };

            var save = new Button()
            {
                Content = "Сохранить",
                Style = (Style)dialog.FindResource("Primary"),
                HorizontalAlignment = HorizontalAlignment.Right
            };

            p.Children.Add(new TextBlock() { Text = "Куда установить игру" });
            p.Children.Add(root);
            p.Children.Add(browse);
            p.Children.Add(new TextBlock()
            {
                Text = "Адрес каталога версий (feed.json)",
                Margin = new Thickness(0, 16, 0, 0)
            });
            p.Children.Add(address);
            p.Children.Add(save);
            dialog.Content = p;

            // FullRoot and Source run before any field is assigned. If either throws, the catch
            // shows the error on the dialog, and settings and the dialog stay unchanged.
            save.Click += async (s, e) => {
                try
                {
                    string folder = Core.FullRoot(root.Text);
                    string value = address.Text.Trim();
                    //
                    // Пустой адрес допустим: установленная игра не проверяет
                    // автообновления и может запускаться офлайн.
                    //
                    if (value.Length > 0)
                        Core.Source(value);
                    settings.root = folder;
                    settings.feed = value;
                    source = value;
                    // Clearing feed, updating and the version list drops catalogue data from the
                    // old source, so Install and UpdateLauncher cannot act on it until a refresh
                    // succeeds.
                    feed = null;
                    updating = false;
                    C<ComboBox>("Versions").ItemsSource = null;
                    Save();
                    // The dialog closes before the refresh is awaited, so the refresh runs with
                    // only the main window open.
                    dialog.Close();
                    UpdateState();
                    if (value.Length > 0) await Refresh();
                }
                catch (Exception ex) { UI.Error(dialog, ex); }
            };
            dialog.ShowDialog();
        }
        /// <summary>
        /// Can be called from worker threads: Invoke runs the update on the window's dispatcher and
        /// blocks the caller until it finishes. fraction goes straight into the progress bar's
        /// Value, so its scale follows that bar's range.
        /// </summary>
        private void Status(string text, double fraction)
        {
            w.Dispatcher.Invoke(new Action(delegate {
                C<TextBlock>("StatusText").Text = text;
                C<ProgressBar>("Progress").Value = fraction;
            }));
        }
        /// <summary>
        /// Must run on the UI thread since it touches controls. The installed id comes from
        /// .launcher/installed.json; if that file is missing or unreadable, an installed game keeps
        /// the default label.
        /// </summary>
        private void UpdateState()
        {
            string id = "установлена вручную";
            try
            {
                string installed = Core.Inside(settings.root,
                                               ".launcher/installed.json");
                if (File.Exists(installed))
                    id = Core.Read<Installed>(installed).id;
            }
            catch { }
            C<TextBlock>("InstalledText").Text =
                HasGame ? "Установлена · " + id : "Игра ещё не установлена";

            // Install needs a selected version, which exists only after a refresh has filled
            // Versions.
            C<Button>("InstallButton").IsEnabled =
                !busy && game == null &&
                C<ComboBox>("Versions").SelectedItem != null;
            C<Button>("InstallButton").Content =
                HasGame ? "Установить версию" : "Установить";
            C<Button>("VerifyButton").IsEnabled = !busy && game == null && HasGame;
            C<Button>("PlayButton").IsEnabled = !busy && game == null && HasGame;
            C<Button>("PlayButton").Content = game != null ?
                "Игра запущена" : "ИГРАТЬ  →";

            // The update button is hidden unless the last refresh found a launcher hash mismatch.
            C<Button>("LauncherUpdateButton").Visibility =
                updating ? Visibility.Visible : Visibility.Collapsed;
            C<Button>("LauncherUpdateButton").IsEnabled = !busy && game == null;
            C<Button>("RefreshButton").IsEnabled = !busy;
            C<Button>("SettingsButton").IsEnabled = !busy && game == null;
            C<ComboBox>("Versions").IsEnabled = !busy && game == null;
        }
        /// <summary>
        /// Fills the news panel from the selected release. published_at is parsed with the current
        /// culture and shown as local "dd MMMM yyyy · id"; if parsing fails, only the id is shown.
        /// </summary>
        private void News()
        {
            var r = C<ComboBox>("Versions").SelectedItem as Release;
            if (r == null) return;
            C<TextBlock>("NewsTitle").Text = r.title;
            C<TextBlock>("NewsText").Text = r.notes;
            DateTime d;
            C<TextBlock>("ReleaseDate").Text =
                DateTime.TryParse(r.published_at, out d) ?
                d.ToLocalTime().ToString("dd MMMM yyyy") + " · " + r.id :
                r.id;
        }
        /// <summary>
        /// Fetches the catalogue on a worker thread. On success it caches the result per source,
        /// and on failure it falls back to that cache. It then fills Versions and decides whether a
        /// launcher update is offered.
        /// </summary>
        private async Task Refresh()
        {
            if (busy) return;
            if (String.IsNullOrWhiteSpace(source))
            {
                Status("Укажите источник обновлений в настройках.", 0);
                return;
            }
            busy = true;
            UpdateState();
            Status("Проверка новостей и версий…", 0);
            // The cache name is the SHA-256 of the source address as 64 uppercase hex digits with
            // the dashes removed, so each source keeps its own cached catalogue.
            string cache = Path.Combine(
                UI.AppFolder("MinecraftEngineLauncher"),
                "feeds", BitConverter.ToString(SHA256.Create()
                    .ComputeHash(Core.Utf8.GetBytes(source))).Replace("-", "") + ".json");
            try
            {
                try
                {
                    // Uses CancellationToken.None: a refresh cannot be cancelled, since the Cancel
                    // button acts only on cancel.
                    feed = await Task.Run(() => Core.Fetch(source,
                                               CancellationToken.None));
                    //
                    // Успешный ответ является единственным каталогом офлайн-запуска.
                    //
                    try
                    {
                        Core.Write(cache, feed);
                    }
                    catch { }
                    Status("Каталог обновлён. Выбери версию и начинай играть.", 0);
                }
                catch
                {
                    //
                    // Установленная игра важнее проверки обновлений.
                    // Недоступный источник не должен запрещать обычный запуск.
                    //
                    if (!File.Exists(cache)) throw;
                    var cached = Core.Read<Feed>(cache);
                    Core.Validate(cached);
                    feed = cached;
                    Status(
                        "Нет связи. Показан сохранённый каталог; установленную игру можно запускать.",
                        0);
                }
                C<ComboBox>("Versions").ItemsSource = feed.versions;
                // Selecting index 0 raises SelectionChanged, which fills the news panel for the
                // first release; an empty list leaves no selection.
                C<ComboBox>("Versions").SelectedIndex =
                    feed.versions.Count > 0 ? 0 : -1;

                if (currentHash == null)
                    currentHash = await Task.Run(
                        delegate { return Core.Hash(UI.Exe); });
                // Hex hashes are compared without regard to case; a catalogue without a launcher
                // entry never offers an update.
                updating = feed.launcher != null &&
                           !currentHash.Equals(feed.launcher.sha256,
                               StringComparison.OrdinalIgnoreCase);

                if (updating)
                    Status("Доступна новая версия лаунчера. Нажми «Обновить лаунчер».",
                           0);
                // When both apply, this message replaces the update notice above, since the status
                // line keeps only the last text.
                if (feed.versions.Count == 0)
                    Status("Автор ещё не опубликовал ни одной версии.", 0);
            }
            catch (Exception e)
            {
                Status("Не удалось загрузить каталог: " +
                       e.GetBaseException().Message, 0);
            }
            finally
            {
                busy = false;
                UpdateState();
            }
        }
        /// <summary>
        /// If no game is present, the user first picks a folder, and an empty pick aborts before
        /// busy is set. The chosen folder goes into settings.root at once but reaches disk only
        /// through Save after a successful install.
        /// </summary>
        private async Task Install()
        {
            if (busy || game != null) return;
            var version = C<ComboBox>("Versions").SelectedItem as Release;
            if (version == null) return;

            if (!HasGame)
            {
                string root = UI.Browse(settings.root, true);
                if (String.IsNullOrWhiteSpace(root)) return;
                settings.root = root;
            }
            busy = true;
            cancel = new CancellationTokenSource();
            C<Button>("CancelButton").Visibility = Visibility.Visible;
            UpdateState();
            try
            {
                await Task.Run(delegate {
                    Core.Install(settings.root, source, version,
                                 cancel.Token, p =>
                                 Status(p.text, p.fraction));
                });
                // After the game files, a launcher copy is placed in the install folder unless
                // this launcher already runs from that path. With a feed configured,
                // ExportLauncher produces the copy with settings.feed instead of a plain
                // File.Copy.
                string localExe = Core.Inside(settings.root,
                                              "Minecraft Engine Launcher.exe");
                if (!localExe.Equals(UI.Exe, StringComparison.OrdinalIgnoreCase))
                {
                    //
                    // Обычная копия текущего лаунчера не содержит источник
                    // установки.
                    //
                    if (String.IsNullOrWhiteSpace(settings.feed))
                        File.Copy(UI.Exe, localExe, true);
                    else
                        Core.ExportLauncher(UI.Exe, localExe, settings.feed);
                }
                Save();
                // Creates the launcher shortcut named in the status message below.
                Core.Shortcut(settings.root);
                Status("Установлено · " + version.id +
                       ". Ярлык лаунчера создан на рабочем столе.", 1);
            }
            catch (OperationCanceledException) { Status(
                "Загрузка отменена. Установленные файлы сохранены.", 0); }
            catch (Exception e)
            {
                Status("Установка не завершена: " +
                       e.GetBaseException().Message, 0);
                UI.Error(w, e);
            }
            finally
            {
                busy = false;
                // cancel is disposed and cleared so the Cancel button and the Closing handler no
                // longer reach it.
                cancel.Dispose(); cancel = null;
                C<Button>("CancelButton").Visibility = Visibility.Collapsed;
                UpdateState();
            }
        }
        /// <summary>
        /// Runs Core.Verify on a worker thread without a cancel token. A false result only reports
        /// damage; repair is done by installing the version again.
        /// </summary>
        private async Task Verify()
        {
            if (busy) return;
            busy = true;
            UpdateState();
            try
            {
                bool ok = await Task.Run(delegate {
                    return Core.Verify(settings.root, p =>
                        Status(p.text, p.fraction));
                });
                Status(ok ? "Все файлы игры исправны." :
                       "Есть повреждённые файлы. Выбери установленную версию и нажми «Установить версию» для восстановления.",
                       ok ? 1 : 0);
            }
            catch (Exception e)
            {
                UI.Error(w, e);
                Status("Проверка не завершена.", 0);
            }
            finally
            {
                busy = false;
                UpdateState();
            }
        }
        /// <summary>
        /// Runs synchronously: it takes the operation lock, prepares the config and log, starts the
        /// engine with its output redirected, and returns. The lock and the process stay in fields
        /// until the Exited handler releases them on the UI thread.
        /// </summary>
        private void Play()
        {
            if (busy || game != null) return;
            try
            {
                //
                // Сначала получаем монопольную блокировку установки,
                // потом завершаем любое прерванное ее обновление.
                // После этого коллекция файлов больше не меняется.
                //
                gameLock = Core.OperationLock(settings.root);
                // CheckNotRunning and Recover both run while the lock is already held.
                Core.CheckNotRunning(settings.root);
                Core.Recover(settings.root);
                string config = Core.Inside(settings.root, "engine.toml");
                // A missing engine.toml is created once from engine.example.toml; an existing
                // config is never overwritten.
                if (!File.Exists(config))
                    File.Copy(Core.Inside(settings.root, "engine.example.toml"),
                              config);

                //
                // Журнал пишем последовательно из обоих потоков.
                // Общая блокировка предотвращает перемешивание строк.
                //
                string log = Core.Inside(settings.root, "logs/game.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                object logLock = new object();

                //
                // EXE самой игры запускается напрямую. Так процесс
                // матери совпадает с процессом, закрытие которого
                // можно отследить штатным способом Windows.
                //
                string exe = Core.Inside(settings.root, "minecraft_engine.exe");
                game = new Process();
                game.StartInfo = new ProcessStartInfo(exe,
                    "--config " + UI.Quote(config));
                game.StartInfo.WorkingDirectory = settings.root;
                game.StartInfo.UseShellExecute = false;
                game.StartInfo.CreateNoWindow = true;
                game.StartInfo.RedirectStandardOutput = true;
                game.StartInfo.RedirectStandardError = true;
                game.EnableRaisingEvents = true;
                // A null Data marks the end of that stream and is skipped. Write errors are
                // swallowed, so a log failure never reaches the process event threads.
                DataReceivedEventHandler append = (sender, e) => {
                    if (e.Data == null) return;
                    try
                    {
                        lock (logLock)
                            File.AppendAllText(log, e.Data + Environment.NewLine,
                                               Core.Utf8);
                    }
                    catch { }
                };
                game.OutputDataReceived += append;
                game.ErrorDataReceived += append;
                // Exited is not raised on the UI thread, so cleanup is posted to the dispatcher.
                // There, game and gameLock are nulled, and UpdateState re-enables the buttons.
                // Exit code 0 counts as a normal close; any other code points to the log.
                game.Exited += (sender, e) => {
                    w.Dispatcher.BeginInvoke(new Action(delegate {
                        int code = game.ExitCode;
                        game.Dispose();
                        game = null;
                        gameLock.Dispose();
                        gameLock = null;
                        Status(code == 0 ?
                            "Игра закрыта. До следующего приключения." :
                            "Игра завершилась с ошибкой. Подробности: logs/game.log",
                            0);
                        UpdateState();
                    }));
                };
                // BeginOutputReadLine and BeginErrorReadLine need a started process with
                // redirected streams, so they follow Start.
                game.Start();
                game.BeginOutputReadLine();
                game.BeginErrorReadLine();
                Status("Мир ждёт. Игра запускается…", 0);
                UpdateState();
            }
            catch (Exception e)
            {
                //
                // Ошибка порождения процесса не оставляет за собой
                // вечную блокировку изменения файлов установки.
                //
                if (game != null) { game.Dispose(); game = null; }
                if (gameLock != null) { gameLock.Dispose(); gameLock = null; }
                UI.Error(w, e);
                UpdateState();
            }
        }
        /// <summary>
        /// Downloads the launcher named in the last fetched catalogue and copies it to
        /// .launcher/update-helper.exe. It starts that copy and then closes this window.
        /// </summary>
        private async Task UpdateLauncher()
        {
            if (busy || feed == null || feed.launcher == null) return;
            busy = true;
            UpdateState();
            try
            {
                var launcher = feed.launcher;
                cancel = new CancellationTokenSource();
                // The launcher entry is wrapped in a Release with only url, sha256 and size set,
                // because Core.Download takes a Release.
                var download = new Release();
                download.url = launcher.url;
                download.sha256 = launcher.sha256;
                download.size = launcher.size;
                string tmp = await Task.Run(delegate {
                    return Core.Download(settings.root, source, download,
                                         cancel.Token,
                                         p => Status(p.text, p.fraction));
                });
                string helper = Core.Inside(settings.root,
                                            ".launcher/update-helper.exe");
                File.Copy(tmp, helper, true);
                string target = UI.Exe;
                Save();
                // The helper receives this process id, the downloaded file and the running EXE
                // path; the paths go through UI.Quote so they stay single arguments.
                var start = new ProcessStartInfo(helper,
                    "--apply-launcher-update " + Process.GetCurrentProcess().Id +
                    " " + UI.Quote(tmp) + " " + UI.Quote(target));
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                Process.Start(start);
                // busy is cleared before Close because the Closing handler cancels the close while
                // busy is true.
                busy = false;
                w.Close();
            }
            catch (Exception e) { UI.Error(w, e); }
            finally
            {
                busy = false;
                if (cancel != null) { cancel.Dispose(); cancel = null; }
                UpdateState();
            }
        }
    }
}

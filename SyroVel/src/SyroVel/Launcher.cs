/*
 * Runs a WPF game launcher window, built from embedded XAML, where the user picks a server,
 * account, resolution and client folder, then starts the game. Selecting a server runs
 * PrepareSelected, which probes the server and checks the client folder and then records a
 * selection key; Launch is allowed only while the current selection still matches that key. Launch
 * hides the window, shows a loading screen, saves preferences and runs Core.StartGame on a worker
 * thread, sending progress back through the dispatcher. A three-second timer brings the window
 * back when another instance signals the wake event or when no launched client is still running.
 * Main allows one instance per install folder and also offers self-test, UI smoke and screenshot
 * preview modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

namespace SyroVel {
    public class Launcher {
        /// <summary>
        /// busy is true only while Launch runs; during that time selection handlers do not
        /// re-prepare, closing the window is cancelled and the timer does not restore or re-sync
        /// the window.
        /// </summary>
        Window w; Catalog catalog; Preferences prefs; bool busy;
        /// <summary>
        /// Holds the main.exe paths this instance has started, compared case-insensitively;
        /// CountProjectGames counts only running "main" processes whose module path is in this set.
        /// </summary>
        readonly HashSet<string> launchedClients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// refreshing is set only while ApplyCatalog repopulates the list, so the SelectionChanged
        /// it causes does not start a preparation; uiTest turns off probing, preparation and
        /// browser opening; syncing stops OpenSynced from overlapping itself.
        /// </summary>
        bool refreshing; bool hiddenForGame; bool uiTest; bool syncing;
        /// <summary>
        /// Named auto-reset event from Main, polled without blocking by the timer; it stays null in
        /// the worker modes, where Main creates no event.
        /// </summary>
        EventWaitHandle activation;
        /// <summary>
        /// prepareVersion goes up at each preparation and each catalog change, and an async
        /// preparation that sees a different value after an await discards its result; preparedKey
        /// is the SelectionKey of the last server that passed preparation, or null.
        /// </summary>
        int prepareVersion; string preparedKey;
        ComboBox account, res; ListBox servers; CheckBox remember, windowed;
        Button launch; TextBlock status, detail; DispatcherTimer timer;
        string lastWebsiteUrl;
        GameLoadingScreen earlyLoading;
        CancellationTokenSource startupCancellation;
        /// <summary>
        /// Returns null when no element has that name or when it is not of type T.
        /// </summary>
        T Get<T>(string n) where T:class { return w.FindName(n) as T; }
        public Launcher() {
            // The window and all its controls come from an embedded XAML resource, so every
            // control is reached by name through Get.
            using(var s = typeof(Launcher).Assembly.GetManifestResourceStream("Main.xaml"))
                w = (Window)XamlReader.Load(s);
            using(var icon = typeof(Launcher).Assembly.GetManifestResourceStream("Launcher.ico"))
                w.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            using(var art = typeof(Launcher).Assembly.GetManifestResourceStream("ClassicBackground.png")) {
                // OnLoad decodes the whole image before the using block disposes the stream, and
                // Freeze makes the bitmap read-only.
                var image = new BitmapImage(); image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = art; image.EndInit(); image.Freeze();
                Get<Image>("Backdrop").Source = image;
            }
            using(var title = typeof(Launcher).Assembly.GetManifestResourceStream("WebsiteTitle.png")) {
                var image = new BitmapImage(); image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = title; image.EndInit(); image.Freeze();
                Get<Image>("WebsiteTitle").Source = image;
            }
            // Scales the 1024 × 660 design size down to fit the work area, never up; a 1366 × 600
            // work area gives min(1.334, 0.909) = 0.909, so the window becomes about 931 × 600.
            double ratio = Math.Min(1, Math.Min(SystemParameters.WorkArea.Width / 1024, SystemParameters.WorkArea.Height / 660));
            w.Width = 1024 * ratio; w.Height = 660 * ratio;
            // Lets the borderless window be dragged by the surface canvas.
            Get<Canvas>("DragSurface").MouseLeftButtonDown += (a,b) => { if(b.ButtonState == MouseButtonState.Pressed) w.DragMove(); };
            Get<Button>("Close").Click += (a,b) => w.Close();
            Get<Button>("Minimize").Click += (a,b) => w.WindowState = WindowState.Minimized;
            Get<Button>("SettingsToggle").Click += (a,b) => Get<Border>("SettingsPanel").Visibility = Visibility.Visible;
            Get<Button>("CloseSettings").Click += (a,b) => Get<Border>("SettingsPanel").Visibility = Visibility.Collapsed;
            w.PreviewKeyDown += (a,b) => { if(b.Key == Key.Escape) Get<Border>("SettingsPanel").Visibility = Visibility.Collapsed; };
            account = Get<ComboBox>("Account"); res = Get<ComboBox>("Resolution"); servers = Get<ListBox>("Servers");
            remember = Get<CheckBox>("Remember"); windowed = Get<CheckBox>("Windowed"); launch = Get<Button>("Launch");
            launch.IsEnabled = false;
            status = Get<TextBlock>("Status"); detail = Get<TextBlock>("Detail");
            res.ItemsSource = Core.Modes;
            try {
                // Any read failure, a null result, or an invalid saved account thrown by
                // CheckAccount drops to the catch and starts from defaults.
                prefs = File.Exists(Core.UserFile) ? Core.Read<Preferences>(Core.UserFile) : new Preferences();
                if(prefs == null) throw new InvalidDataException();
                if(prefs.Accounts == null) prefs.Accounts = new List<string>();
                // Keeps only names of 1 to 10 letters, digits or underscores, drops later
                // duplicates and caps the history at 20 entries.
                prefs.Accounts = prefs.Accounts.Where(a => a != null && Regex.IsMatch(a, "^[a-zA-Z0-9_]{1,10}$")).Distinct().Take(20).ToList();
                // Mode 8 is mapped to 0, and any index missing from Core.Modes falls back to 3.
                Core.CheckAccount(prefs.Account); if(prefs.Mode == 8) prefs.Mode = 0;
                if(!Core.Modes.Any(m => m.Index == prefs.Mode)) prefs.Mode = 3;
            } catch { prefs = new Preferences(); Core.Log("invalid preferences; using defaults"); }
            account.ItemsSource = prefs.Accounts.ToArray();
            // The saved account is only shown when Remember was on.
            account.Text = prefs.Remember ? prefs.Account : ""; remember.IsChecked = prefs.Remember;
            windowed.IsChecked = prefs.Windowed;
            res.SelectedItem = Core.Modes.First(m => m.Index == prefs.Mode);
            // An empty or blank saved folder shows the default Core.Client path.
            Get<TextBox>("ClientFolder").Text = string.IsNullOrWhiteSpace(prefs.ClientDirectory) ? Core.Client : prefs.ClientDirectory;
            Get<Button>("BrowseClient").Click += (a,b) => {
                try{ using(var d = new System.Windows.Forms.FolderBrowserDialog()) {
                    d.Description = "选择完整游戏目录或其中的 Client 文件夹"; d.ShowNewFolderButton = false;
                    d.SelectedPath = Get<TextBox>("ClientFolder").Text;
                    // The choice is passed through CheckClientDirectory, so an unusable folder
                    // raises an error that Error reports and the text box keeps its old value.
                    if(d.ShowDialog(new FolderOwner(w)) == System.Windows.Forms.DialogResult.OK) Get<TextBox>("ClientFolder").Text = Core.CheckClientDirectory(d.SelectedPath);
                }}catch(Exception ex){Error(ex);}
            };
            Get<Button>("ResetClient").Click += (a,b) => Get<TextBox>("ClientFolder").Text = Core.Client;
            // A new selection starts preparation unless a launch, a catalog refresh or a UI test
            // is running; in those cases only the description text is refreshed.
            servers.SelectionChanged += async (a,b) => { if(!busy && !refreshing && !uiTest) await PrepareSelected(); else Describe(); };
            // Clicking the already-selected row raises no SelectionChanged, so this handler
            // re-runs preparation, for example to retry after a failed probe; Handled stops the
            // list from processing the click further.
            servers.PreviewMouseLeftButtonDown += async (a,b) => {
                var item = ItemsControl.ContainerFromElement(servers, b.OriginalSource as DependencyObject) as ListBoxItem;
                if(item != null && item.IsSelected && item.IsEnabled && !busy && !refreshing && !uiTest) {
                    b.Handled = true; await PrepareSelected();
                }
            };
            servers.PreviewKeyDown += async (a,b) => {
                if((b.Key == Key.Enter || b.Key == Key.Space) && !busy && !refreshing && !uiTest) {
                    b.Handled = true; await PrepareSelected();
                }
            };
            // The folder text is part of SelectionKey, so any edit invalidates the prepared state
            // and preparation runs again.
            Get<TextBox>("ClientFolder").TextChanged += async (a,b) => {
                if(!uiTest && !busy && !refreshing) await PrepareSelected();
            };
            // Each website button opens the URL stored in its Tag; button is a fresh variable in
            // each iteration, so each handler keeps its own button.
            foreach(var t in new[]{"WebsiteHome","RegisterAccount","ManageAccount","GameDownload","SponsorCenter"}) {
                var button = Get<Button>(t);
                button.Click += (a,b) => OpenWebsite((string)button.Tag);
            }
            Get<Button>("Save").Click += (a,b) => {
                try { Save(); Get<Border>("SettingsPanel").Visibility = Visibility.Collapsed; status.Text = "设置已保存，下次启动游戏时生效。"; }
                catch(Exception ex) { Error(ex); }
            };
            // Removes every exact match of the trimmed account text, clears the saved account and
            // writes preferences straight away without the checks in Save.
            Get<Button>("Forget").Click += (a,b) => {
                try { string id = account.Text.Trim(); prefs.Accounts.RemoveAll(x => x == id); prefs.Account = "";
                    account.ItemsSource = prefs.Accounts.ToArray(); account.Text = ""; Persist(); status.Text = "已删除该账号记录。"; }
                catch(Exception ex) { Error(ex); }
            };
            launch.Click += async (a,b) => await Launch();
            // Refuses to close while a launch is in progress.
            w.Closing += (a,b) => { if(busy) { b.Cancel = true; status.Text = "游戏启动中，请等待启动完成后关闭登录器。"; } };
            timer = new DispatcherTimer{ Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += async (a,b) => {
                // WaitOne(0) checks the event without blocking and, because it auto-resets, uses
                // up the signal; a visible window is just brought forward, a hidden one re-syncs
                // the catalog and is shown again.
                if(activation != null && activation.WaitOne(0) && !busy && !syncing) {
                    if(w.IsVisible) { w.WindowState = WindowState.Normal; w.Activate(); }
                    else await OpenSynced();
                }
                Get<TextBlock>("Footer").Text = "天一奇迹客户端  ·  按区服限制开启数量";
                // After a game hid the launcher, it reappears through a catalog re-sync once none
                // of the clients it started are running.
                if(hiddenForGame && !busy && !syncing && CountProjectGames() == 0) await OpenSynced();
            };
            timer.Start();
            // The application uses explicit shutdown, so closing this window has to end it here,
            // except in UI tests.
            w.Closed += (a,b) => { timer.Stop(); if(!uiTest) Application.Current.Shutdown(); };
        }
        void OpenWebsite(string url) {
            // In UI tests the URL is only recorded so CheckWebsiteLink can confirm the click
            // reached this method.
            if(uiTest) { lastWebsiteUrl = url; return; }
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch(Exception) { MessageBox.Show(w, "无法打开浏览器，请访问：\n" + url, "jalvanix"); }
        }
        /// <summary>
        /// Test helper: throws if the button's text or Tag differ from what is expected, or if
        /// raising Click does not deliver that URL to OpenWebsite while leaving the settings panel
        /// closed.
        /// </summary>
        void CheckWebsiteLink(string name, string label, string url) {
            var button = Get<Button>(name);
            if((string)button.Content != label || (string)button.Tag != url) throw new Exception("Website link mismatch: " + name);
            lastWebsiteUrl = null;
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if(lastWebsiteUrl != url || Get<Border>("SettingsPanel").Visibility != Visibility.Collapsed) throw new Exception("Website click routing failed: " + name);
        }
        void VerifyWebsiteLinks() {
            CheckWebsiteLink("WebsiteHome", "官方网站", "https://www.game-portal.example/");
            CheckWebsiteLink("RegisterAccount", "注册账号", "https://www.game-portal.example/register.html");
            CheckWebsiteLink("ManageAccount", "账号管理", "https://www.game-portal.example/account.html");
            CheckWebsiteLink("GameDownload", "游戏下载", "https://www.game-portal.example/download.html");
            CheckWebsiteLink("SponsorCenter", "赞助中心", "https://www.game-portal.example/sponsor.html");
        }
        /// <summary>
        /// Core.Atomic writes the serialized preferences to the user file.
        /// </summary>
        void Persist() { Core.Atomic(Core.UserFile, Core.Json.Serialize(prefs)); }
        void Save() {
            // Account and folder are checked before any preference changes, so a validation error
            // leaves prefs untouched.
            string a = account.Text.Trim(); Core.CheckAccount(a);
            string client = Core.CheckClientDirectory(Get<TextBox>("ClientFolder").Text);
            prefs.ClientDirectory = client;
            prefs.Remember = remember.IsChecked == true; prefs.Windowed = windowed.IsChecked == true;
            prefs.Mode = ((Mode)res.SelectedItem).Index; prefs.Account = prefs.Remember ? a : "";
            // Turning Remember off clears the whole history; turning it on moves the account to
            // the front and caps the list at 20, so saving "a" with [b, a, c] gives [a, b, c].
            if(!prefs.Remember) prefs.Accounts.Clear();
            else if(a.Length > 0) { prefs.Accounts.Remove(a); prefs.Accounts.Insert(0, a); prefs.Accounts = prefs.Accounts.Take(20).ToList(); }
            // If no real server is selected, the previously saved server id is kept.
            prefs.ServerId = servers.SelectedItem is Server ? ((Server)servers.SelectedItem).Id : prefs.ServerId;
            Persist(); account.ItemsSource = prefs.Accounts.ToArray(); account.Text = a;
        }
        /// <summary>
        /// Pads the list to 15 rows with disabled "reserved-N" placeholders; 4 servers get 11
        /// placeholders, 18 servers get none, and an empty catalog stays empty.
        /// </summary>
        void Filter() {
            if(catalog == null) return; string id = servers.SelectedItem is Server ? ((Server)servers.SelectedItem).Id : prefs.ServerId;
            var visible = catalog.Servers.ToList();
            if(visible.Count > 0) {
                int empty = 15 - visible.Count;
                for(int i = 0; i < empty; i++) visible.Add(new Server { Id = "reserved-" + i, Name = "待开放", Enabled = false, Subtitle = "预留区服位置，暂未开放" });
            }
            servers.ItemsSource = visible;
            // Keeps the previous server if it is still enabled, otherwise picks the first enabled
            // row, otherwise selects nothing.
            servers.SelectedItem = visible.FirstOrDefault(s => s.Id == id && s.Enabled) ?? visible.FirstOrDefault(s => s.Enabled);
            Describe();
        }
        void Describe() {
            // Skipped during launch or refresh so progress messages are not overwritten.
            if(busy || refreshing) return;
            var s = servers.SelectedItem as Server;
            status.Text = s == null ? "暂无可用区服。" : "已选择 · " + s.Name;
            detail.Text = s == null ? "请刷新区服列表或查看开区公告。" : s.Enabled ? "选区检查通过后可启动游戏，内存补丁将在游戏窗口打开后加载。" : "该区服维护中，暂不可进入。";
            // Launch is enabled only for an enabled server whose key matches the last successful
            // preparation; UI tests skip that requirement.
            launch.IsEnabled = s != null && s.Enabled && (uiTest || preparedKey == SelectionKey(s));
        }
        /// <summary>
        /// Any change to server id, host, port or the folder text gives a different key and makes
        /// the earlier preparation invalid.
        /// </summary>
        string SelectionKey(Server s) { return s == null ? null : s.Id + "|" + s.Host + "|" + s.Port + "|" + Get<TextBox>("ClientFolder").Text; }
        /// <summary>
        /// The progress value is not shown; only the text reaches the status line.
        /// </summary>
        void PreparationProgress(int value, string text) {
            status.Text = text;
        }
        async Task PrepareSelected() {
            if(busy || refreshing || uiTest) return;
            int version = ++prepareVersion;
            // Clears the prepared key and disables Launch before any await, so an older result
            // cannot be launched while this check runs.
            preparedKey = null;
            launch.IsEnabled = false;
            var selected = servers.SelectedItem as Server;
            if(selected == null || !selected.Enabled) { Describe(); return; }
            string folder = Get<TextBox>("ClientFolder").Text;
            PreparationProgress(0, "正在检查区服…");
            status.Text = "正在准备 · " + selected.Name;
            try {
                // The selection must still be an enabled entry of the current catalog; placeholder
                // rows never match.
                var target = catalog.Servers.FirstOrDefault(x => x.Id == selected.Id && x.Enabled);
                if(target == null) throw new InvalidOperationException("该区服暂不可进入，请刷新区服列表。");
                PreparationProgress(20, "正在检查区服连接…");
                bool reachable = await Core.Probe(selected);
                if(!reachable) throw new InvalidOperationException("无法连接所选区服，请启动服务端后点击刷新区服重试。");
                // Re-checked after each awaited or slow step; if another preparation or a catalog
                // change started meanwhile, this one stops without touching the UI.
                if(version != prepareVersion) return;
                Core.InstallationRoot(Core.CheckClientDirectory(folder));
                if(version != prepareVersion) return;
                // The key is stored only after both the probe and the folder check have succeeded.
                preparedKey = SelectionKey(selected);
                Describe();
                detail.Text = "区服数据已就绪，点击进入游戏。";
            } catch(Exception ex) {
                // A failure from an outdated preparation is ignored so it cannot overwrite a newer
                // state.
                if(version != prepareVersion) return;
                preparedKey = null;
                launch.IsEnabled = false;
                PreparationProgress(0, "准备失败，请点击刷新区服重试");
                Error(ex);
            }
        }
        void Error(Exception ex) {
            // Shows the message in the status line and logs the exception type and message; when
            // the settings panel is open it also shows a dialog.
            status.Text = ex.Message; detail.Text = "未完成操作，请处理提示后重试。"; Core.Log(ex.GetType().Name + ": " + ex.Message);
            if(Get<Border>("SettingsPanel").Visibility == Visibility.Visible)
                MessageBox.Show(w, ex.Message, "设置未完成", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        int CountProjectGames() {
            int n = 0;
            // MainModule can throw for processes that exited or cannot be read; those are skipped,
            // and each Process object is disposed.
            foreach(Process x in Process.GetProcessesByName("main")) using(x) {
                try { if(!x.HasExited && launchedClients.Contains(Path.GetFullPath(x.MainModule.FileName))) n++; } catch {}
            }
            return n;
        }
        void ShowEarlyLoading() {
            var selected = res.SelectedItem as Mode;
            // Uses the selected resolution, or the saved mode if none is selected, and passes the
            // windowed flag as 1 or 0.
            earlyLoading = new GameLoadingScreen(Core.Root, selected == null ? prefs.Mode : selected.Index, windowed.IsChecked == true ? 1 : 0);
            earlyLoading.CancelRequested += () => {
                // Cancelling signals the launch token, so Launch later hits its
                // OperationCanceledException handler; the launcher is restored here at once.
                if(startupCancellation != null) startupCancellation.Cancel();
                CloseEarlyLoading(); RestoreLauncher(); status.Text = "正在取消本次启动…";
            };
            earlyLoading.Show(); earlyLoading.Update();
        }
        void CloseEarlyLoading() {
            if(earlyLoading != null) {
                // The field is cleared before closing, so later calls from the catch blocks,
                // finally and callbacks do nothing.
                GameLoadingScreen old = earlyLoading; earlyLoading = null;
                old.CloseFinished(); old.Dispose();
            }
        }
        /// <summary>
        /// Removes the taskbar button too, so only the timer or the wake event brings the window
        /// back.
        /// </summary>
        void HideForGame() { hiddenForGame = true; w.ShowInTaskbar = false; w.Hide(); }
        void RestoreLauncher() {
            hiddenForGame = false; w.ShowInTaskbar = true; w.WindowState = WindowState.Normal; w.Show(); w.Activate();
        }
        void RestoreAfterGames(int count) {
            // Restores only when the launcher was hidden for a game, no launch is running and no
            // client remains.
            if(hiddenForGame && !busy && count == 0) RestoreLauncher();
        }
        async Task Launch() {
            if(busy || refreshing) return;
            // Only a server whose preparation key still matches can be launched.
            var s = servers.SelectedItem as Server; if(s == null || !s.Enabled || preparedKey != SelectionKey(s)) return;
            busy = true; w.Topmost = false; PreparationProgress(0, "正在启动游戏，准备加载补丁…");
            launch.IsEnabled = false;
            servers.IsEnabled = account.IsEnabled = res.IsEnabled = remember.IsEnabled = windowed.IsEnabled = false;
            Get<Button>("BrowseClient").IsEnabled = Get<Button>("ResetClient").IsEnabled = Get<Button>("Save").IsEnabled = Get<Button>("Forget").IsEnabled = false;
            try {
                startupCancellation = new CancellationTokenSource();
                HideForGame(); ShowEarlyLoading();
                // The probe starts before Save and runs alongside it, and is awaited later.
                var reachable = Core.Probe(s);
                // Yields once to the dispatcher before going on, then honours a cancellation from
                // the loading screen.
                await Task.Delay(1);
                startupCancellation.Token.ThrowIfCancellationRequested();
                // A validation error in Save lands in the general catch, which restores the
                // launcher and reports it.
                Save();
                status.Text = "正在连接 " + s.Name + "…"; detail.Text = "游戏底部进度条加载完成后，进入账号登录界面。";
                var connected = await reachable;
                if(!connected) throw new InvalidOperationException("无法连接区服。请检查服务端和连接地址后重试。");
                startupCancellation.Token.ThrowIfCancellationRequested();
                // Serializing and deserializing makes a separate copy of the preferences for the
                // worker thread.
                var p = Core.Json.Deserialize<Preferences>(Core.Json.Serialize(prefs));
                // Recorded before the game starts so CountProjectGames can recognise the new
                // process.
                launchedClients.Add(Path.Combine(Core.CheckClientDirectory(p.ClientDirectory), "main.exe"));
                // StartGame runs on the thread pool; its status, progress and third callbacks are
                // posted back with BeginInvoke and ignored once busy is cleared, so late messages
                // cannot overwrite the final state. The third callback closes the loading screen
                // and keeps the launcher hidden.
                status.Text = await Task.Run(() => Core.StartGame(s, p, text => w.Dispatcher.BeginInvoke(new Action(() => { if(busy) status.Text = text; })), (value, text) => w.Dispatcher.BeginInvoke(new Action(() => {
                    if(busy) { PreparationProgress(value, text.Replace("正在加载补丁", "正在加载内存补丁") + "  " + value + "%"); status.Text = text; }
                })), () => w.Dispatcher.BeginInvoke(new Action(() => { if(busy) { CloseEarlyLoading(); HideForGame(); } })), startupCancellation.Token));
                // On success the launcher stays hidden until the timer finds no running client.
                w.Topmost = false; HideForGame();
                detail.Text = "请在游戏中输入账号密码，选择角色后进入游戏。";
            } catch(OperationCanceledException) {
                CloseEarlyLoading();
                RestoreLauncher(); PreparationProgress(0, "已取消启动"); status.Text = "已取消本次游戏启动。";
            } catch(Exception ex) {
                CloseEarlyLoading();
                w.Topmost = false; RestoreLauncher(); PreparationProgress(0, "加载失败，请重试"); Error(ex);
            } finally {
                // Always closes the loading screen, disposes the token source, clears busy and
                // re-enables the controls; Launch is re-enabled only if the key still matches.
                CloseEarlyLoading();
                if(startupCancellation != null) { startupCancellation.Dispose(); startupCancellation = null; }
                w.Topmost = false;
                busy = false;
                servers.IsEnabled = account.IsEnabled = res.IsEnabled = remember.IsEnabled = windowed.IsEnabled = true;
                Get<Button>("BrowseClient").IsEnabled = Get<Button>("ResetClient").IsEnabled = Get<Button>("Save").IsEnabled = Get<Button>("Forget").IsEnabled = true;
                launch.IsEnabled = s.Enabled && preparedKey == SelectionKey(s);
            }
        }
        /// <summary>
        /// Test with 18 servers and id 14 disabled: no padding applies, index 14 is "test-15" on
        /// port 44015, index 13 is the disabled one, and the real catalog is put back in finally.
        /// </summary>
        void VerifyExpandedGrid() {
            var original = catalog;
            try {
                catalog = new Catalog { Version = 1, Servers = Enumerable.Range(1, 18).Select(i => new Server {
                    Id = "test-" + i, Name = "测试区" + i, Group = "测试", Host = "127.0.0.1", Port = 44000 + i,
                    Enabled = i != 14 }).ToList() };
                Core.Validate(catalog); Filter();
                if(servers.Items.Count != 18) throw new Exception("Expanded catalog truncated");
                servers.SelectedItem = catalog.Servers[14];
                // With uiTest set, Launch is enabled without preparation, so this checks only the
                // row binding and the status text.
                if(!launch.IsEnabled || ((Server)servers.SelectedItem).Port != 44015 || !status.Text.Contains("测试区15"))
                    throw new Exception("Fifth row binding failed");
                servers.SelectedItem = catalog.Servers[13];
                if(launch.IsEnabled) throw new Exception("Disabled server launchable");
                string originalFolder = Get<TextBox>("ClientFolder").Text;
                Get<TextBox>("ClientFolder").Text = "temporary";
                Get<Button>("ResetClient").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if(Get<TextBox>("ClientFolder").Text != Core.Client) throw new Exception("Default folder reset failed");
                Get<TextBox>("ClientFolder").Text = originalFolder;
            } finally {
                catalog = original; Filter();
            }
        }
        /// <summary>
        /// UI smoke test: checks grid filling, settings open and close, artwork, website links,
        /// resolution mapping and the hide and restore rules, then writes a PASS report; it saves
        /// no settings and launches nothing.
        /// </summary>
        public void Smoke(string path) {
            uiTest = true; catalog = Core.Read<Catalog>(Path.Combine(Core.BaseDir, "servers.json")); Core.Validate(catalog);
            Filter(); VerifyExpandedGrid();
            if(servers.Items.Count < 15 || !(servers.SelectedItem is Server) || !((Server)servers.SelectedItem).Enabled)
                throw new Exception("Server grid selection failed");
            foreach(var name in new[] { "SettingsToggle" }) {
                Get<Button>(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if(Get<Border>("SettingsPanel").Visibility != Visibility.Visible) throw new Exception("Settings button failed");
                Get<Button>("CloseSettings").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if(Get<Border>("SettingsPanel").Visibility != Visibility.Collapsed) throw new Exception("Settings close failed");
            }
            if(w.FindName("Group") != null || w.FindName("Search") != null) throw new Exception("Removed filter controls still present");
            if(Get<Image>("Backdrop").Source == null) throw new Exception("Missing embedded art");
            if(Get<Image>("WebsiteTitle").Source == null) throw new Exception("Missing website title");
            VerifyWebsiteLinks();
            if(!Core.Modes.Any(m => m.Index == 0 && m.Label == "800 × 600")) throw new Exception("Resolution regression");
            HideForGame(); if(w.IsVisible || w.ShowInTaskbar) throw new Exception("Launcher must be fully hidden");
            // busy blocks a restore, one remaining game blocks it, and zero games with busy
            // cleared restores the window.
            busy = true; RestoreAfterGames(0); if(!hiddenForGame) throw new Exception("Restored during startup");
            busy = false; RestoreAfterGames(1); if(!hiddenForGame) throw new Exception("Restored while game remains");
            RestoreAfterGames(0); if(hiddenForGame || !w.IsVisible || !w.ShowInTaskbar) throw new Exception("Restore after final game failed");
            w.Hide();
            File.WriteAllText(path, "PASS: fifth-row endpoint selection, 18-server overflow, disabled-server rejection, folder reset; hide without taskbar, wait through startup and remaining games, restore after final game; embedded artwork, real server selection, reserved slots, settings button and five website links, settings close, filter bar removed, 800x600 mapping.\nNo settings were saved; no game was launched.", Encoding.UTF8);
            timer.Stop();
        }
        void ApplyCatalog(Catalog value) {
            // Bumping the version drops any preparation still in flight, and refreshing stops the
            // re-selection inside Filter from starting a new one.
            prepareVersion++; preparedKey = null; refreshing = true;
            try { catalog = value; Filter(); } finally { refreshing = false; }
            // Called again after refreshing is cleared because the Describe inside Filter returned
            // early.
            Describe();
        }
        void ShowCatalog(Catalog value) {
            ApplyCatalog(value);
            // Runs layout at the target size before the window is shown.
            w.Measure(new Size(w.Width, w.Height));
            w.Arrange(new Rect(0, 0, w.Width, w.Height));
            w.UpdateLayout();
            hiddenForGame = false; w.ShowInTaskbar = true; w.WindowState = WindowState.Normal; w.Show(); w.Activate();
        }
        public static Task<bool> StartSynced(Func<Task<Catalog>> load, Func<bool> retry, EventWaitHandle wake) {
            // StartupFlow.Run receives the loader, a callback that builds a new Launcher with the
            // wake handle and shows the catalog, and the retry prompt.
            return StartupFlow.Run(load, c => new Launcher { activation = wake }.ShowCatalog(c), retry);
        }
        async Task OpenSynced() {
            if(syncing) return;
            // The window is hidden while the catalog reloads; if loading finally fails the whole
            // application shuts down.
            syncing = true; w.ShowInTaskbar = false; w.Hide();
            try {
                bool loaded = await StartupFlow.Run(Core.LoadCatalog, ShowCatalog, () =>
                    System.Windows.Forms.MessageBox.Show("无法同步最新区服列表，请检查网络后重试。", "jalvanix", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Retry);
                if(!loaded) Application.Current.Shutdown();
            } finally { syncing = false; }
        }
        public void Show() {
            // Requires a catalog to have been loaded already.
            if(catalog == null) throw new InvalidOperationException("区服列表尚未就绪。");
            ShowCatalog(catalog);
        }
        /// <summary>
        /// Renders the window to a PNG after 500 ms so layout and rendering finish first; loading
        /// mimics a preparation in progress, and closing the window ends the app because preview
        /// mode shuts down on last window close.
        /// </summary>
        public void Preview(string path, bool settings = false, bool loading = false) {
            uiTest = true; catalog = Core.Read<Catalog>(Path.Combine(Core.BaseDir, "servers.json")); Filter();
            w.Width = 1024; w.Height = 660;
            if(settings) {
                account.Text = "";
                Get<Border>("SettingsPanel").Visibility = Visibility.Visible;
            }
            w.Show(); w.UpdateLayout();
            var renderTimer = new DispatcherTimer{ Interval = TimeSpan.FromMilliseconds(500) };
            renderTimer.Tick += (a,b) => {
                renderTimer.Stop();
                if(loading) {
                    servers.IsEnabled = account.IsEnabled = res.IsEnabled = remember.IsEnabled = windowed.IsEnabled = launch.IsEnabled = false;
                    PreparationProgress(62, "正在检查游戏与补丁文件… 62%");
                    status.Text = "正在准备 · 天一区";
                    detail.Text = "检查完成后，进入游戏按钮将亮起。";
                    w.UpdateLayout();
                }
                // Captures the window at 96 DPI using its actual size.
                var bitmap = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(w);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var target = File.Create(path)) encoder.Save(target);
                w.Close();
            };
            renderTimer.Start();
        }
        /// <summary>
        /// WPF needs a single-threaded apartment thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            Mutex single = null; EventWaitHandle wake = null; bool own = false;
            try {
                // "--ipv6" counts wherever it appears among the arguments.
                IPv6Transport.CatalogMode = args.Contains("--ipv6");
                if(args.Length > 0 && args[0] == "--self-test") { Tests.Run(args.Length > 1 ? args[1] : Path.Combine(Core.BaseDir, "self-test.txt")); return 0; }
                // Smoke and preview modes skip the desktop shortcut and the single-instance check.
                bool workerMode = args.Length > 0 && (args[0] == "--ui-smoke" || args[0].StartsWith("--preview"));
                if(!workerMode) {
                    DesktopShortcut.EnsureForCurrentUser();
                    string scope;
                    // Scope is the first 24 hex characters of the SHA-256 of the upper-cased full
                    // base directory, so copies in different folders run separately while two
                    // starts of the same folder share one mutex and one event.
                    using(var sha = SHA256.Create()) scope = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(Core.BaseDir).ToUpperInvariant()))).Replace("-", "").Substring(0, 24);
                    single = new Mutex(false, @"Local\CalroBex.Launcher." + scope);
                    wake = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CalroBex.Launcher.Wake." + scope);
                    // An abandoned mutex means its last owner ended without releasing it, so this
                    // instance takes ownership.
                    try { own = single.WaitOne(0); } catch(AbandonedMutexException) { own = true; }
                    // A second instance only signals the first one, which reacts on its next timer
                    // tick, and exits with 0.
                    if(!own) { wake.Set(); return 0; }
                }
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Explicit shutdown keeps the app running while the launcher is hidden during
                // play.
                Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                // Unhandled UI exceptions are logged, shown and marked handled, so the application
                // keeps running.
                app.DispatcherUnhandledException += (a,b) => { Core.Log(b.Exception.Message); MessageBox.Show(b.Exception.Message, "登录器错误"); b.Handled = true; };
                if(workerMode) {
                    Launcher l = new Launcher(); l.activation = wake;
                    // The smoke test runs synchronously and returns without entering the message
                    // loop.
                    if(args.Length > 1 && args[0] == "--ui-smoke") { l.Smoke(args[1]); return 0; }
                    app.ShutdownMode = ShutdownMode.OnLastWindowClose; l.Preview(args[1], args[0] == "--preview-settings", args[0] == "--preview-loading");
                } else app.Startup += async (a,b) => {
                    bool ready = await StartSynced(Core.LoadCatalog, () =>
                        System.Windows.Forms.MessageBox.Show("无法同步最新区服列表，请检查网络后重试。", "jalvanix", System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Retry, wake);
                    if(!ready) app.Shutdown();
                };
                app.Run(); return 0;
            } catch(Exception e) {
                Core.Log(e.ToString());
                if(args.Length > 0) File.WriteAllText(Path.Combine(Core.BaseDir, "test-failure.txt"), e.ToString());
                else MessageBox.Show(e.Message, "登录器启动失败");
                return 1;
            } finally {
                // The mutex is released only if this process acquired it.
                if(own) single.ReleaseMutex();
                if(single != null) single.Dispose();
                if(wake != null) wake.Dispose();
            }
        }
        /// <summary>
        /// Wraps the WPF window handle so it can own the Windows Forms folder dialog.
        /// </summary>
        sealed class FolderOwner : System.Windows.Forms.IWin32Window {
            public IntPtr Handle { get; private set; }
            public FolderOwner(Window window) {
                Handle = new WindowInteropHelper(window).Handle;
            }
        }
    }
}

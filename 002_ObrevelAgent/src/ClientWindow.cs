/*
 * Runs the program in one of several modes chosen from its arguments: a network probe, a UI
 * regression run, a headless agent start, or the window. The window comes from an embedded XAML
 * resource; the constructor wires every button to a handler, and a two-second timer drives Poll,
 * which refreshes the core and calls Render to switch between the login form and the account view.
 * The connecting and speed sources act as toggles, so a second click cancels the running
 * operation. The updating flag set by CheckUpdate stops the Closed handler from shutting the core
 * down.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Obrevel
{
    // Obrevel.exe. Main names no WPF type, so that --network-probe also runs where WPF is absent.
    public static class ClientMain
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Set before any mode branches, so the probe, the agent and the window all send their
            // requests with TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The probe needs exactly one further argument and returns its own exit code, before
            // any Storage folder is created.
            if (args.Length == 2 && args[0] == "--network-probe") return NetworkChecks.RunDeviceProbe(args[1]);
            if (args.Length == 1 && args[0] == "--ui-regression")
            {
                // Each failing check prints its name, and the exit code is 1 as soon as at least
                // one check failed.
                int failures = 0;
                UiRegression.Run((passed, name) => { if (!passed) { failures++; Console.WriteLine(name); } });
                return failures == 0 ? 0 : 1;
            }
            // The Storage constructor also creates the runtime subfolder under this path.
            var storage = new Storage(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrevel"));
            if (args.Length == 1 && args[0] == "agent")
            {
                // Agent mode builds a NetworkCore and disposes it straight away; it returns 1 if
                // either step throws and 0 otherwise.
                try { using (new NetworkCore(AppDomain.CurrentDomain.BaseDirectory, storage)) return 0; }
                catch { return 1; }
            }
            // Only the exact pair "--updated value" passes a value on; any other argument shape
            // opens the window with null.
            return Show(storage, args.Length == 2 && args[0] == "--updated" ? args[1] : null);
        }

        private static int Show(Storage storage, string updated)
        {
            NetworkCore core;
            // If the core cannot be built, its message goes to a message box and no window opens.
            try { core = new NetworkCore(AppDomain.CurrentDomain.BaseDirectory, storage); }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "蜡笔小新VPN");
                return 1;
            }
            // Both core and api are disposed once Application.Run returns, which happens after the
            // window has closed.
            using (core)
            using (var api = new ControlApi(ControlApi.EmbeddedAddress()))
                new Application().Run(new ClientWindow(core, api, updated).Window);
            return 0;
        }
    }

    public sealed class ClientWindow
    {
        public readonly Window Window;
        private readonly NetworkCore core;
        private readonly ControlApi api;
        private readonly LoginGate gate = new LoginGate();
        /// <summary>
        /// Each tick runs Poll, which stops the timer while it works and restarts it at the end, so
        /// ticks never overlap.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly StackPanel form;
        /// <summary>
        /// registering switches the auth form between login and registration. updating is set just
        /// before an update closes the window.
        /// </summary>
        private bool registering, updating;
        /// <summary>
        /// Holds the last core message written to Status, so Render overwrites Status only when
        /// that message changes and leaves a handler's error text alone otherwise.
        /// </summary>
        private string shownMessage;
        /// <summary>
        /// Each source is non-null only while its operation runs; the matching handler reads
        /// non-null as a request to cancel.
        /// </summary>
        private CancellationTokenSource connecting, speed;

        public ClientWindow(NetworkCore networkCore, ControlApi controlApi, string updated)
        {
            core = networkCore;
            api = controlApi;
            // Every Get lookup below depends on the element names in this embedded resource.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrevel.MainWindow.xaml"))
            {
                Window = (Window)XamlReader.Load(stream);
            }
            form = Get<StackPanel>("AuthForm");
            RegistrationForm.SetMode(form, false);
            Get<Button>("ToggleRegistration").Click += async (s, e) =>
            {
                registering = !registering;
                RegistrationForm.SetMode(form, registering);
                if (!registering) return;
                RegistrationStatus status = null;
                // A failed status request leaves status null, and null is what ApplyStatus
                // receives.
                try { status = await api.Registration(); } catch { }
                // Checked again after the await, so a status that arrives after the user has
                // switched back to login is dropped.
                if (registering) RegistrationForm.ApplyStatus(form, status);
            };
            Get<Button>("SubmitLogin").Click += async (s, e) => await Submit((Button)s);
            Get<Button>("ChangePassword").Click += async (s, e) => await ChangePassword();
            Get<Button>("Connect").Click += async (s, e) => await Connect();
            Get<Button>("Latency").Click += async (s, e) => await MeasureLatency();
            Get<Button>("SpeedTest").Click += async (s, e) => await SpeedTest((Button)s);
            Get<Button>("UsageRefresh").Click += async (s, e) => await LoadUsage();
            Get<Button>("DeviceAccess").Click += (s, e) =>
            {
                // The view receives a function that picks the Clash or Shadowrocket request from a
                // bool. It is disposed when the dialog closes.
                var view = new DeviceAccessView(Get<TextBlock>("Account").Text, clash => clash ? api.Clash() : api.Shadowrocket());
                var dialog = new Window { Title = "多设备接入", Content = view.View, Owner = Window, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                dialog.Closed += delegate { view.Dispose(); };
                dialog.ShowDialog();
            };
            Get<Button>("CheckUpdate").Click += async (s, e) => await CheckUpdate((Button)s);
            var autostart = Get<CheckBox>("Autostart");
            autostart.Click += (s, e) =>
            {
                // Only ApiError is caught here; it shows the message and unticks the box so the
                // box does not claim a setting that failed.
                try { LaunchAtStartup.Apply(AppDomain.CurrentDomain.BaseDirectory, autostart.IsChecked == true); }
                catch (ApiError error)
                {
                    Get<TextBlock>("Status").Text = error.Message;
                    autostart.IsChecked = false;
                }
            };
            Get<Button>("Logout").Click += (s, e) =>
            {
                try
                {
                    core.Logout();
                    api.Forget();
                    // Once the core has logged out, Render finds no token and switches back to the
                    // login form.
                    Render();
                }
                catch (Exception error) { Get<TextBlock>("Status").Text = Reason(error); }
            };
            // Each release becomes a header "version · date  title", then its summary, then one "·
            // " line per change. Releases are separated by a blank line.
            Get<TextBlock>("ReleaseNotes").Text = string.Join("\n\n", ReleaseCatalog.Load().Select(release =>
                release.version + " · " + release.date + "  " + release.title + "\n" + release.summary + "\n· " + string.Join("\n· ", release.changes)));
            timer.Tick += async (s, e) => await Poll();
            Window.Loaded += async (s, e) =>
            {
                // The update hand-off is reported first. Restore runs between gate.Begin and
                // gate.End, and the timer starts only afterwards, so the first poll always follows
                // the restore.
                if (updated != null) HotUpdates.Ready(updated);
                gate.Begin();
                try { await core.Restore(); }
                catch (Exception error) { Get<TextBlock>("AuthHint").Text = Reason(error); }
                finally { gate.End(); }
                Render();
                timer.Start();
            };
            Window.Closed += (s, e) =>
            {
                timer.Stop();
                // The core is left running when the window closes for an update.
                if (!updating) core.Shutdown();
            };
        }

        /// <summary>
        /// FindName returns null for an unknown name. A wrong element type makes the cast throw.
        /// </summary>
        private T Get<T>(string name) where T : FrameworkElement
        {
            return (T)Window.FindName(name);
        }

        private static string Reason(Exception error)
        {
            // Timeouts, cancellations and HTTP failures all show the same "network unavailable,
            // retry later" text. Any other error shows its own message.
            return error is HttpRequestException || error is TaskCanceledException || error is TimeoutException
                ? "网络暂时不可用，请稍后重试。" : error.Message;
        }

        private void Render()
        {
            var state = core.Snapshot;
            var account = Get<ScrollViewer>("AccountView");
            if (state == null || string.IsNullOrEmpty(state.Token))
            {
                // Returns early once the form is already shown, so repeated polls do not reset the
                // registration mode or the hint the user is reading.
                if (account.Visibility != Visibility.Visible) return;
                account.Visibility = Visibility.Collapsed;
                form.Visibility = Visibility.Visible;
                registering = false;
                RegistrationForm.SetMode(form, false);
                if (state != null && !string.IsNullOrEmpty(state.Message)) Get<TextBlock>("AuthHint").Text = state.Message;
                return;
            }
            // The token is handed to the api on every render, not only at login.
            api.Adopt(state.Token);
            if (account.Visibility != Visibility.Visible)
            {
                form.Visibility = Visibility.Collapsed;
                account.Visibility = Visibility.Visible;
                // Usage loads once, on the switch to the account view. The task is not awaited, so
                // its errors land in UsageDetail instead of here.
                var ignored = LoadUsage();
            }
            Get<TextBlock>("Account").Text = state.Username;
            if (state.Message != shownMessage) Get<TextBlock>("Status").Text = shownMessage = state.Message;
            // Shows three states: cancel while connecting, disconnect once connected, connect
            // otherwise.
            Get<Button>("Connect").Content = connecting != null ? "取消连接" : state.Connected ? "断开连接" : "连接";
            if (!state.Connected) Get<TextBlock>("Traffic").Text = "";
        }

        private async Task Poll()
        {
            timer.Stop();
            try
            {
                // The epoch is read before the refresh. If AcceptPoll rejects it afterwards, this
                // tick ends without rendering.
                int epoch = gate.Epoch;
                await core.Refresh();
                if (!gate.AcceptPoll(epoch)) return;
                Render();
                if (!core.Connected) return;
                var totals = await core.Api("/connections", CancellationToken.None);
                double limit = core.Snapshot.DownloadMbps;
                // Byte totals are divided by 1e6. For example, 12,345,678 uploaded bytes show as
                // 12.3 MB. A download limit of 0 shows as unlimited.
                Get<TextBlock>("Traffic").Text = string.Format("↑ {0:F1} MB  ↓ {1:F1} MB · {2:HH:mm} 起 · 下载限速 {3}",
                    Convert.ToDouble(totals["uploadTotal"]) / 1e6, Convert.ToDouble(totals["downloadTotal"]) / 1e6, core.ConnectedAt,
                    limit == 0 ? "不限" : limit + " Mbps");
            }
            catch (Exception error) { Get<TextBlock>("Status").Text = Reason(error); }
            finally { timer.Start(); }
        }

        private async Task Submit(Button submit)
        {
            var hint = Get<TextBlock>("AuthHint");
            var user = Get<TextBox>("Username").Text.Trim();
            var password = Get<PasswordBox>("Password").Password;
            submit.IsEnabled = false;
            try
            {
                // Registration is first validated on the client. After a successful register it
                // falls through and logs in with the same credentials.
                if (registering)
                {
                    var confirmation = Get<PasswordBox>("Confirmation").Password;
                    var invalid = RegistrationForm.Validate(user, password, confirmation);
                    if (invalid != null)
                    {
                        hint.Text = invalid;
                        return;
                    }
                    hint.Text = (await api.Register(user, password, confirmation)).Message;
                }
                gate.Begin();
                // The login result is attached inside the gate, the same way Restore is handled at
                // startup.
                try { await core.Attach(await api.Login(user, password)); }
                finally { gate.End(); }
                Render();
            }
            catch (Exception error) { hint.Text = Reason(error); }
            finally { submit.IsEnabled = true; }
        }

        private async Task ChangePassword()
        {
            var hint = Get<TextBlock>("AuthHint");
            var row = Get<StackPanel>("ConfirmRow");
            // Works in two clicks. The first shows the confirmation row with instructions. The
            // second validates and sends the change.
            if (row.Visibility != Visibility.Visible)
            {
                row.Visibility = Visibility.Visible;
                hint.Text = "在“确认密码 / 新密码”中填写新密码，再点一次修改密码。";
                return;
            }
            var user = Get<TextBox>("Username").Text.Trim();
            var next = Get<PasswordBox>("Confirmation").Password;
            // The new password is validated against itself, because the confirmation box holds the
            // new password here. The current password is taken from the Password box.
            var invalid = RegistrationForm.Validate(user, next, next);
            if (invalid != null)
            {
                hint.Text = invalid;
                return;
            }
            try
            {
                await api.ChangePassword(user, Get<PasswordBox>("Password").Password, next);
                row.Visibility = Visibility.Collapsed;
                hint.Text = "密码已修改，请使用新密码登录。";
            }
            catch (Exception error) { hint.Text = Reason(error); }
        }

        private async Task Connect()
        {
            // A click while connecting only cancels. The finally block below clears the source
            // once the cancelled connect returns.
            if (connecting != null)
            {
                connecting.Cancel();
                return;
            }
            try
            {
                // The finally block still runs on this path. connecting is already null there, so
                // it only renders.
                if (core.Connected)
                {
                    core.Disconnect();
                    return;
                }
                connecting = new CancellationTokenSource();
                // Rendered after the source exists, so the button already reads as a cancel button
                // while the connection is prepared.
                Render();
                await core.PrepareConnection(connecting.Token);
                await core.Connect(null, Get<CheckBox>("GlobalMode").IsChecked == true ? "global" : "proxy", connecting.Token);
                // A latency measurement starts once the connection is up and is not awaited.
                var ignored = MeasureLatency();
            }
            catch (Exception error) { Get<TextBlock>("Status").Text = Reason(error); }
            finally
            {
                if (connecting != null) connecting.Dispose();
                connecting = null;
                Render();
            }
        }

        private async Task MeasureLatency()
        {
            var button = Get<Button>("Latency");
            button.IsEnabled = false;
            try
            {
                // Any failure, including building the client, shows the same latency-failed text.
                using (var client = core.ProxyClient(10))
                    button.Content = "延迟 " + await LatencyProbe.Measure(client, CancellationToken.None) + " ms";
            }
            catch { button.Content = "延迟测试失败"; }
            finally { button.IsEnabled = true; }
        }

        private async Task SpeedTest(Button button)
        {
            if (speed != null)
            {
                speed.Cancel();
                return;
            }
            var result = Get<TextBlock>("SpeedResult");
            speed = new CancellationTokenSource();
            button.Content = "取消测速";
            // Progress text from the callback replaces the result until the final text arrives.
            try { result.Text = await core.Speed(speed.Token, text => result.Text = text); }
            catch (Exception error) { result.Text = speed.IsCancellationRequested ? "测速已取消。" : Reason(error); }
            finally
            {
                speed.Dispose();
                speed = null;
                button.Content = "测速";
            }
        }

        private async Task LoadUsage()
        {
            try
            {
                var usage = UsageView.From(await api.Usage(CancellationToken.None));
                Get<TextBlock>("UsageTitle").Text = usage.Title;
                Get<TextBlock>("UsageUsed").Text = usage.Used;
                Get<TextBlock>("UsageQuota").Text = usage.Quota;
                Get<TextBlock>("UsageDetail").Text = usage.Detail;
                Get<TextBlock>("UsageReset").Text = usage.Reset;
                var bar = Get<ProgressBar>("UsageBar");
                bar.Value = usage.Percent;
                bar.Visibility = usage.Limited ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception error) { Get<TextBlock>("UsageDetail").Text = Reason(error); }
        }

        private async Task CheckUpdate(Button button)
        {
            var status = Get<TextBlock>("UpdateStatus");
            button.IsEnabled = false;
            try
            {
                // A pending request that has already been downloaded is used directly, skipping
                // the check and the download.
                var request = HotUpdates.ReadPending();
                if (request == null)
                {
                    status.Text = "正在检查更新…";
                    var manifest = await HotUpdates.Check(await api.Updates(), CancellationToken.None);
                    // An update is applied only when the manifest version is higher than the
                    // running assembly's version.
                    if (Version.Parse(manifest.version) <= Assembly.GetExecutingAssembly().GetName().Version)
                    {
                        status.Text = "已是最新版本。";
                        return;
                    }
                    request = await HotUpdates.Download(manifest, CancellationToken.None, text => status.Text = text);
                }
                // When Begin refuses, the user is told to disconnect the VPN first. When it
                // accepts, updating is set before Close so the core is not shut down.
                if (HotUpdates.Begin(request))
                {
                    updating = true;
                    Window.Close();
                }
                else status.Text = "核心组件更新需要先断开 VPN，断开后再检查更新。";
            }
            catch (Exception error) { status.Text = Reason(error); }
            finally { button.IsEnabled = true; }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json;
using PritaVio;
using TorsaZa.Common;
using TorsaZa.Common.Helpers;
using VDISupport;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The tray (005) and its VDI window (006) started by Program.Main under Xvfb, fed through the
    /// service's pipes and answered by a small API on 127.0.0.1; this test plays the service.
    /// </summary>
    public class TrayTests
    {
        static readonly string User = Environment.UserDomainName + "\\" + Environment.UserName;
        static readonly Guid ModeA = Guid.NewGuid(), ModeB = Guid.NewGuid(), ModeC = Guid.NewGuid(), ModeD = Guid.NewGuid(), ModeE = Guid.NewGuid();
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "traytests-" + Guid.NewGuid().ToString("N"));
        static readonly int Port = FreePort();
        static readonly ConcurrentQueue<string> ApiCalls = new ConcurrentQueue<string>();
        static Form _tray, _vdi;

        static TrayTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
            UseApi(Port);
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
            {
                key.SetValue("ComputerId", "tray-test");
                key.SetValue("ComputerAuthKey", "tray-key");
                var mode = "{{\"MaintenanceId\":\"{0}\",\"Type\":\"{1}\",\"Users\":[],\"StartDate\":\"" + DateTime.UtcNow.AddHours(-1).ToString("o") + "\",\"EndDate\":\"" + DateTime.UtcNow.AddHours(1).ToString("o") + "\",\"PermitEnd\":true}}";
                key.SetValue("ComputerSettingsV6", "{\"ORC\":\"" + Crypto.GenerateSHA256("4711").ToUpper() + "\",\"MaintenanceModes\":[" +
                    string.Format(mode, ModeB, "learning") + "," + string.Format(mode, ModeC, "learning") + "," + string.Format(mode, ModeD, "learning") + "," + string.Format(mode, ModeA, "elevation") + "," + string.Format(mode, ModeE, "elevation") + "]}");
            }
            StartApi();
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Points the tray at the API on this port through the registry value the service keeps.
        /// </summary>
        static void UseApi(int port)
        {
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                key.SetValue("APIServers", $"[{{\"name\":\"http://127.0.0.1:{port}\",\"cost\":10}}]");
        }

        /// <summary>
        /// Threads of this test never end in an exception: the tray's handler would end the process.
        /// </summary>
        static void Background(ThreadStart run)
        {
            var thread = new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Records each call as "METHOD path|MaintenanceId|RequestorReason|IsDiscarded|ApplicationId|ApplicationName|body".
        /// Calls for ModeE fail after three seconds.
        /// </summary>
        static void StartApi()
        {
            var api = new HttpListener();
            api.Prefixes.Add($"http://127.0.0.1:{Port}/");
            api.Start();
            Background(() =>
            {
                while (true)
                {
                    try
                    {
                        var context = api.GetContext();
                        var r = context.Request;
                        var body = new StreamReader(r.InputStream).ReadToEnd();
                        ApiCalls.Enqueue($"{r.HttpMethod} {r.Url.AbsolutePath}|{r.Headers["MaintenanceId"]}|{r.Headers["RequestorReason"]}|{r.Headers["IsDiscarded"]}|{r.Headers["ApplicationId"]}|{r.Headers["ApplicationName"]}|{body}");
                        if (r.Headers["MaintenanceId"] == ModeE.ToString())
                        {
                            Thread.Sleep(3000);
                            context.Response.StatusCode = 500;
                        }
                        var reply = System.Text.Encoding.UTF8.GetBytes(r.Url.AbsolutePath.EndsWith("ApplicationList") ? "[{\"ApplicationId\":\"" + Guid.NewGuid() + "\",\"Name\":\"Office\"}]" : "{\"RequestID\":\"" + Guid.NewGuid() + "\"}");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// The service's own tray pipe servers, calling this test's API.
        /// </summary>
        static void UseServicePipes()
        {
            ServicePipes.Start();
            UseApi(Port);
            CALTADEX.Service.Utilities.ApiHelper.SetupURLs();
        }

        static T Wait<T>(Func<T> get, string what, int seconds = 20) where T : class
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    var value = get();
                    if (value != null && !false.Equals(value))
                        return value;
                }
                catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException(what);
        }

        static void Until(Func<bool> condition, string what, int seconds = 20) => Wait(() => condition() ? "" : null, what, seconds);

        static IEnumerable<T> Open<T>() where T : Form => Application.OpenForms.Cast<Form>().ToArray().OfType<T>();

        static TResult OnUi<TResult>(Control control, Func<TResult> func) => (TResult)control.Invoke(func);

        static void OnUi(Control control, Action action) => control.Invoke(action);

        static TControl Find<TControl>(Control parent, string name) where TControl : Control => OnUi(parent, () => parent.Controls.Find(name, true).OfType<TControl>().FirstOrDefault(c => c.Visible));

        /// <summary>
        /// Runs Program.Main as the tray does, with the VDI flag as given.
        /// </summary>
        static T StartTray<T>(int enabledVdi) where T : Form
        {
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                key.SetValue("EnabledVDI", enabledVdi, RegistryValueKind.DWord);
            Background(() => Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            var form = Wait(() => Open<T>().FirstOrDefault(), typeof(T).Name);
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                key.DeleteValue("EnabledVDI", false);
            return form;
        }

        static readonly Type Program = typeof(fmMain).Assembly.GetType("PritaVio.Program");

        static ConcurrentDictionary<string, TorsaZa.Common.Models.RequestPermission> OfflineRequests => (ConcurrentDictionary<string, TorsaZa.Common.Models.RequestPermission>)Program.GetProperty("OfflinePermissionRequests").GetValue(null);

        static fmMain Tray => (fmMain)(_tray = _tray ?? StartTray<fmMain>(0));

        static fmMainVDI Vdi => (fmMainVDI)(_vdi = _vdi ?? StartTray<fmMainVDI>(1));

        static void Send(string pipe, string line)
        {
            using (var client = new NamedPipeClientStream(pipe + User))
            {
                client.Connect(5000);
                using (var writer = new StreamWriter(client))
                    writer.WriteLine(line);
            }
        }

        static string Blocked(string path) => JsonConvert.SerializeObject(new { username = User, actionType = "execute", actionid = 2, fullpath = path, hash = path.GetHashCode().ToString() });

        static fmElevated Popup(string file) => Wait(() => Open<fmElevated>().FirstOrDefault(f => OnUi(f, () => f.Controls.Find("txtPath", true)[0].Text).Contains(file)), "popup for " + file);

        static void MenuClick(string text)
        {
            var icon = (NotifyIcon)typeof(fmMain).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray);
            OnUi(Tray, () => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick());
        }

        static void Click(Control form, string name) => OnUi(form, () => form.Controls.Find(name, true).OfType<Button>().First().PerformClick());

        [Fact]
        public void BlockedActionOnUserPipeOpensPopupWithItsPath()
        {
            _ = Tray;
            Send("EvroRia", Blocked("/opt/tools/first-blocked.exe"));
            var popup = Popup("first-blocked.exe");
            Assert.Contains("first-blocked.exe has been blocked", OnUi(popup, () => popup.Controls.Find("txtPath", true)[0].Text));
        }

        [Fact]
        public void OpsAlertsNotificationOpensMaintenanceModeWindowWithTextAndQrCode()
        {
            _ = Tray;
            UseServicePipes();
            Send("PushTrayNotification", "{\"TrayPushNotificationQueueId\":7,\"NotificationType\":\"DisableOpsAlerts\",\"Notification\":\"Ops alerts are paused\"}");
            var form = Wait(() => Open<fmEngineerAccess>().FirstOrDefault(), "maintenance mode window");
            Until(() => OnUi(form, () => form.Controls.Find("lblNotification", true)[0].Text == "Ops alerts are paused" && ((PictureBox)form.Controls.Find("picQRC", true)[0]).Image != null), "notification and QR code");
            OnUi(form, () => form.Close());
            Wait(() => ApiCalls.FirstOrDefault(c => c.StartsWith("PATCH /api/TrayPushNotification/UpdateLastTrayReceived/7|")), "notification received call");
            Until(() => CALTADEX.Service.Common.Cache.RapidCheckInDateTime > DateTime.UtcNow.AddMinutes(14), "rapid check-in of 15 minutes");
            CALTADEX.Service.Common.Cache.RapidCheckInDateTime = DateTime.MinValue;
        }

        [Fact]
        public void DontShowAgainStoresTheKeyAndHidesTheNextOne()
        {
            _ = Tray;
            var json = Blocked("/opt/tools/ignored-one.exe");
            Send("EvroRia", json);
            Click(Popup("ignored-one.exe"), "btnIgnore");
            var key = Crypto.GetIgnoredItemsKey(JsonConvert.DeserializeObject<TorsaZa.Common.Models.EvroRiaAction>(json));
            Until(() => Base.IgnoredItems.ContainsKey(key), "ignored key");
            Assert.Contains(key, File.ReadAllText(AppData + @"\EvroRia\IgnoredBlocks.json"));
            Send("EvroRia", json);
            Send("EvroRia", Blocked("/opt/tools/marker.exe"));
            Popup("marker.exe");
            Assert.DoesNotContain(Open<fmElevated>(), f => OnUi(f, () => f.Controls.Find("txtPath", true)[0].Text).Contains("ignored-one.exe"));
        }

        [Fact]
        public void RequestMadeWhileApiIsDownIsSavedAndLaterSubmitted()
        {
            _ = Tray;
            fmMain.OfflineSubmitSeconds = 1;
            var file = AppData + @"\EvroRia\offlinepermissionrequests.json";
            UseApi(FreePort());
            try
            {
                Send("EvroRia", Blocked("/opt/tools/needs-access.exe"));
                Click(Popup("needs-access.exe"), "btnRequestPermissions");
                var form = Wait(() => Open<fmRequestPermission>().FirstOrDefault(), "request form");
                OnUi(form, () => form.Controls.Find("txtReason", true)[0].Text = "for the audit");
                Click(form, "btnSend");
                Until(() => File.Exists(file) && File.ReadAllText(file).Contains("needs-access.exe"), "saved request");
                Thread.Sleep(1500);
                Assert.True(OfflineRequests.Any());
            }
            finally
            {
                UseApi(Port);
            }
            Wait(() => ApiCalls.FirstOrDefault(c => c.Contains("/requestpermissionjson.ashx|") && c.Contains("for the audit") && c.Contains("needs-access.exe")), "submitted request");
            Until(() => !OfflineRequests.Any() && !File.ReadAllText(file).Contains("needs-access.exe"), "request removed");
        }

        [Fact]
        public void OverrideAcceptsTheStoredCodeOnlyAndWritesTheFile()
        {
            const string file = @"c:\programdata\evroria\override.txt";
            if (Environment.GetEnvironmentVariable("MONO_IOMAP") != null)
                Directory.CreateDirectory("c:/programdata/evroria");
            File.Delete(file);
            MenuClick("Override");
            var form = Wait(() => Open<fmOverride>().FirstOrDefault(), "override form");
            var code = Find<TextBox>(form, "txtOverrideCode");
            OnUi(form, () => code.Text = "1234");
            form.BeginInvoke(new Action(() => ((Button)form.Controls.Find("btnOverride", true)[0]).PerformClick()));
            var box = Wait(() => Open<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")), "invalid code message");
            OnUi(box, () => box.Close());
            Until(() => OnUi(form, () => code.Text) == "", "code cleared");
            Assert.False(File.Exists(file));
            OnUi(form, () => code.Text = "4711");
            Click(form, "btnOverride");
            Assert.Equal("4711", File.ReadAllText(file));
            OnUi(form, () => form.Close());
            File.Delete(file);
        }

        [Fact]
        public void RealtimeActionLogFillsItsGridFromTheServicePipe()
        {
            ServicePipes.Start();
            CALTADEX.Service.Common.Cache.RealtimeActionQueue.Enqueue(new CALTADEX.Service.Common.Models.EvroRiaAction { username = User, actionType = "execute", actionid = 2, fullpath = "/opt/tools/realtime.exe", datetime = DateTime.UtcNow });
            // Mono's Unix pipes reset a connection made while a server instance closes, which ends
            // the window's reader; the window is then opened again.
            for (var attempt = 1; ; attempt++)
            {
                MenuClick("Realtime Action Log");
                var form = Wait(() => Open<RealtimeActionLog>().FirstOrDefault(), "realtime log");
                var grid = Find<DataGridView>(form, "dgvRealtimeActionLog");
                try
                {
                    Until(() => OnUi(form, () => grid.Rows.Count > 0 && (string)grid.Rows[0].Cells["Details"].Value == "/opt/tools/realtime.exe"), "grid row", 8);
                    break;
                }
                catch (TimeoutException) when (attempt < 3) { }
                finally
                {
                    OnUi(form, () => form.Close());
                }
            }
            Until(() => !CALTADEX.Service.Common.Cache.GetRealtimeActions, "EndRealtimeQueue");
        }

        [Fact]
        public void MaintenanceModeListsEndableModeAndEndCallsApi()
        {
            _ = Tray;
            var form = Wait(() => Open<frmMaintenanceMode>().FirstOrDefault(f => Find<Button>(f, "btn" + ModeA) != null), "maintenance panel");
            Click(form, "btn" + ModeA);
            Wait(() => ApiCalls.FirstOrDefault(c => c.StartsWith("GET /api/maintenancemode|" + ModeA)), "maintenance mode call");
        }

        [Fact]
        public void AModeWhoseEndFailsComesBackToTheMaintenanceWindow()
        {
            _ = Tray;
            var form = Wait(() => Open<frmMaintenanceMode>().FirstOrDefault(f => Find<Button>(f, "btn" + ModeE) != null), "maintenance panel");
            Click(form, "btn" + ModeE);
            Until(() => Find<Button>(form, "btn" + ModeE) == null, "row hidden");
            Wait(() => Find<Button>(form, "btn" + ModeE), "row shown again");
        }

        [Fact]
        public void WithVdiFlagTheTrayStartsTheVdiWindow()
        {
            Assert.IsType<fmMainVDI>(Vdi);
            Wait(() => ApiCalls.FirstOrDefault(c => c.StartsWith("GET /api/VDI/ApplicationList")), "application list call");
        }

        static fmMaintenanceModeVDI VdiPanel() => Wait(() => Open<fmMaintenanceModeVDI>().FirstOrDefault(f => Find<Button>(f, "btnDiscard_" + ModeA) != null && Find<ComboBox>(f, "ddlExistingApplicationsVDI") != null), "VDI panel");

        [Fact]
        public void VdiWindowShowsPanelOfEndableMode()
        {
            _ = Vdi;
            Assert.True(OnUi(VdiPanel(), () => VdiPanel().Visible));
        }

        /// <summary>
        /// Ends the first panel's mode with a button against the service's own EndVDILearning pipe
        /// server, and returns the recycle call it made once its completion text shows.
        /// </summary>
        static string EndFirstMode(Action<fmMaintenanceModeVDI> choose, string button)
        {
            _ = Vdi;
            UseServicePipes();
            var form = VdiPanel();
            foreach (var message in Open<frmVDIMessage>())
                OnUi(message, () => message.Close());
            var first = OnUi(form, () => form.Controls.Cast<Control>().First().Controls[0].Name.Substring(3));
            OnUi(form, () => choose(form));
            Click(form, button + first);
            Wait(() => ApiCalls.FirstOrDefault(c => c.StartsWith("GET /api/maintenancemode|" + first)), "maintenance mode call", 30);
            var call = Wait(() => ApiCalls.FirstOrDefault(c => c.StartsWith("POST /api/VDI/Recycle|" + first)), "VDI recycle call");
            Until(() => Open<frmVDIMessage>().Any(m => OnUi(m, () => m.Controls[0].Text).StartsWith("The session has ended")), "completion text");
            return call;
        }

        [Fact]
        public void EndAndCaptureWithNewNameEndsTheSession()
        {
            var call = EndFirstMode(form =>
            {
                ((RadioButton)form.Controls.Find("rbInstallNewVDI", true)[0]).Checked = true;
                form.Controls.Find("txtNewApplicationVDI", true)[0].Text = "Packaged App";
            }, "btnMerge_");
            Assert.Matches(@"^POST /api/VDI/Recycle\|[-0-9a-f]{36}\|\|False\|[-0-9a-f]{36}\|Packaged App\|$", call);
        }

        [Fact]
        public void DiscardEndsTheSessionUnassigned()
        {
            var call = EndFirstMode(form => { }, "btnDiscard_");
            Assert.EndsWith("||True|99999999-9999-9999-9999-999999999999||", call);
        }

        [Fact]
        public void EndAndCaptureWithoutChoiceShowsTheFormsError()
        {
            _ = Vdi;
            var form = VdiPanel();
            var first = OnUi(form, () => form.Controls.Cast<Control>().First().Controls[0].Name.Substring(3));
            Click(form, "btnMerge_" + first);
            var error = Wait(() => Find<Label>(form, "lblErrorVDI"), "error label");
            Assert.Equal("Please select an installed application", OnUi(form, () => error.Text));
        }

        [Fact]
        public void EndAndCaptureOnTheSecondPanelReadsItsOwnChoice()
        {
            _ = Vdi;
            var form = VdiPanel();
            var second = OnUi(form, () => form.Controls.Cast<Control>().First().Controls[1]);
            OnUi(form, () => ((RadioButton)second.Controls.Find("rbInstallNewVDI", true)[0]).Checked = true);
            Click(second, "btnMerge_" + second.Name.Substring(3));
            Assert.Equal("Please enter a name for a new application", OnUi(form, () => second.Controls.Find("lblErrorVDI", true)[0].Text));
        }

        [Fact]
        public void AVdiModeWhoseEndFailsSaysSoAndComesBack()
        {
            _ = Vdi;
            var form = VdiPanel();
            Click(form, "btnDiscard_" + ModeE);
            Until(() => Find<Button>(form, "btnDiscard_" + ModeE) == null, "panel hidden");
            Until(() => Open<frmVDIMessage>().Any(m => OnUi(m, () => m.Controls[0].Text) == "The session could not be ended. Please try again."), "failure text", 30);
            Wait(() => Find<Button>(form, "btnDiscard_" + ModeE), "panel shown again");
        }
    }
}

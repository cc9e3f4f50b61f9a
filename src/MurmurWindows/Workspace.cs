/*
 * Runs a single-instance tray app that hosts a local web page in WebView2 and drives System.Speech
 * dictation on its behalf. The page posts JSON actions to MessageReceived, and native results go
 * back through Emit as "murmur-" events that an injected script re-dispatches on window. A global
 * hotkey starts or stops a session. Sessions started in the app stream results to the page.
 * Sessions aimed at another program show the RecordingPill, format the transcript through the
 * page's murmurFormat function, and try to paste it into the field that had focus at the start.
 * Start, Stop, Cancel and Finish share engine, stopping, finishing and sessionEpoch on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MurmurWindows
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // The named mutex is held for the whole Application.Run call, so a second launch sees
            // createdNew false and exits after the message while the first instance keeps running
            // in the tray.
            using (var mutex = new System.Threading.Mutex(true, @"Local\Murmur.Windows.Workspace", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Murmur is already running. Use its icon in the notification area to reopen it.", "Murmur");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Workspace());
            }
        }
    }

    /// <summary>
    /// Main window and coordinator: owns the WebView bridge, the hotkey, the tray icon, the speech
    /// engine and the clipboard-based insertion into other programs.
    /// </summary>
    internal sealed class Workspace : Form
    {
        private const string Origin = "https://murmur.local";
        private const int HotkeyId = 3101;
        private readonly WebView2 browser = new WebView2();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly RecordingPill pill = new RecordingPill();
        private readonly StringBuilder raw = new StringBuilder();
        /// <summary>
        /// After Stop asks the engine to finish gracefully, this 12-second timer forces a cancel if
        /// RecognizeCompleted has not arrived, so a stuck engine cannot keep a session open.
        /// </summary>
        private readonly System.Windows.Forms.Timer stopDeadline = new System.Windows.Forms.Timer { Interval = 12000 };
        /// <summary>
        /// Hides the pill 1.8 seconds after a successful insertion shows its confirmation.
        /// </summary>
        private readonly System.Windows.Forms.Timer hidePill = new System.Windows.Forms.Timer { Interval = 1800 };
        private SpeechRecognitionEngine engine;
        private AutomationElement targetField;
        private IntPtr targetWindow;
        private DateTime started;
        /// <summary>
        /// True when the current session targets another program rather than the page.
        /// </summary>
        private bool external;
        private bool stopping;
        private bool quitting;
        private bool hotkeyReady;
        private bool insertionEnabled;
        /// <summary>
        /// True while Finish awaits the page's formatter; Start, the hotkey and OpenVoiceTyping
        /// ignore requests meanwhile, and Cancel clears it.
        /// </summary>
        private bool finishing;
        /// <summary>
        /// Incremented by Start and Cancel; Finish compares it after its await so a result from a
        /// session cancelled or replaced in the meantime is dropped.
        /// </summary>
        private int sessionEpoch;
        private List<RecognizerInfo> recognizers = new List<RecognizerInfo>();
        private Dictionary<string, object> configuration = new Dictionary<string, object>();
        private string language = "en-US";
        private string shortcut = "f5";

        public Workspace()
        {
            Text = "Murmur — Your voice, in writing";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(1160, 820);
            MinimumSize = new Size(760, 580);
            StartPosition = FormStartPosition.CenterScreen;
            browser.Dock = DockStyle.Fill;
            Controls.Add(browser);
            // If enumeration throws, the list stays empty and the language remains en-US;
            // otherwise the first installed recognizer's culture becomes the default.
            try { recognizers = SpeechRecognitionEngine.InstalledRecognizers().ToList(); } catch { }
            if (recognizers.Count > 0) language = recognizers[0].Culture.Name;
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Murmur", null, (s, e) => Reopen());
            menu.Items.Add("Stop dictation", null, (s, e) => Stop());
            menu.Items.Add("Quit Murmur", null, (s, e) => { quitting = true; Close(); });
            tray.Text = "Murmur";
            tray.Icon = Icon;
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => Reopen();
            pill.StopClicked += (s, e) => Stop();
            pill.CancelClicked += (s, e) => Cancel();
            pill.CopyClicked += (s, e) => { try { Clipboard.SetText(pill.RecoveryText); pill.Hide(); } catch { } };
            // Cancelling still raises RecognizeCompleted, whose handler calls Finish; if the
            // cancel call throws, Finish is called directly instead.
            stopDeadline.Tick += (s, e) => {
                stopDeadline.Stop();
                if (engine != null)
                {
                    try { engine.RecognizeAsyncCancel(); }
                    catch { Finish(); }
                }
            };
            hidePill.Tick += (s, e) => { hidePill.Stop(); pill.Hide(); };
            Shown += async (s, e) => await Initialize();
            FormClosing += (s, e) => {
                // Closing the window only hides it to the tray unless Quit was chosen or Windows is
                // ending the session. A dictation started inside the workspace is stopped, while
                // one aimed at another program keeps running.
                if (!quitting && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; if (!external) Stop(); Hide(); return; }
                // On a real exit, Cancel discards any running session without formatting or
                // inserting, then the hotkey and tray icon are released.
                Cancel();
                Native.UnregisterHotKey(Handle, HotkeyId);
                tray.Dispose();
                pill.Dispose();
            };
        }

        /// <summary>
        /// Hotkey registration needs a window handle, so it runs here and again whenever the handle
        /// is recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RegisterShortcut();
        }

        private void RegisterShortcut()
        {
            // Unregistering first lets a shortcut change replace the old binding; hotkeyReady
            // records whether Windows accepted the new one, and Status reports that to the page.
            Native.UnregisterHotKey(Handle, HotkeyId);
            // The "f5" setting selects one modifier and key pair, and any other setting selects
            // the second pair.
            hotkeyReady = Native.RegisterHotKey(Handle, HotkeyId,
              shortcut == "f5" ? 0x4000U : 0x4003U,
              shortcut == "f5" ? 0x74U : 0x20U);
        }

        protected override void WndProc(ref Message m)
        {
            // The hotkey acts as a toggle. It is ignored while finishing and stops a running
            // engine. With Murmur in the foreground it only tells the page. Without a recognizer
            // for the current language it falls back to Native.VoiceTyping.
            if (m.Msg == 0x0312 && m.WParam.ToInt32() == HotkeyId)
            {
                if (finishing) return;
                if (engine != null) { Stop(); return; }
                // Compares the foreground window's owning process id with this process's id.
                uint pid; Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
                bool inMurmur = pid == (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
                if (inMurmur) { Emit("murmur-native-toggle-workspace", new { }); return; }
                if (!HasLanguage(language)) { Native.VoiceTyping(); return; }
                Start(language, true);
                return;
            }
            base.WndProc(ref m);
        }

        private void Reopen()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Runs once when the form is first shown. Any failure in creating or configuring WebView2
        /// shows the runtime message, opens the download page and quits.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                // Browser profile data lives per user under LocalApplicationData.
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Murmur", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, data, null);
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.SetVirtualHostNameToFolderMapping("murmur.local",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web"), CoreWebView2HostResourceAccessKind.DenyCors);
                browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                browser.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                // Navigation is confined to the local origin; new-window requests go to the
                // default browser through OpenLink, which accepts only https links.
                browser.CoreWebView2.NavigationStarting += (s, e) => { if (!IsLocal(e.Uri)) e.Cancel = true; };
                browser.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; OpenLink(e.Uri); };
                // Only clipboard-read requests from the local origin get the Default state; every
                // other permission, microphone included, is denied, because speech is captured
                // natively.
                browser.CoreWebView2.PermissionRequested += (s, e) => e.State =
                    IsLocal(e.Uri) && e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead
                    ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
                // Downloads go through a save dialog, and Handled suppresses WebView2's own
                // download UI; closing the dialog cancels the download.
                browser.CoreWebView2.DownloadStarting += (s, e) => {
                    using (var save = new SaveFileDialog())
                    {
                        save.FileName = Path.GetFileName(e.ResultFilePath);
                        save.Filter = "Text or JSON files|*.txt;*.json|All files|*.*";
                        if (save.ShowDialog(this) == DialogResult.OK) e.ResultFilePath = save.FileName;
                        else e.Cancel = true;
                    }
                    e.Handled = true;
                };
                browser.CoreWebView2.WebMessageReceived += MessageReceived;
                // The script gives the page a window.webkit.messageHandlers.murmur.postMessage
                // shim over chrome.webview, and turns packets whose event starts with "murmur-"
                // into CustomEvents. For example, Emit("murmur-native-speech", new { type = "end"
                // }) arrives as a murmur-native-speech event whose detail.type is "end".
                await browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
          if(location.origin==='https://murmur.local'){
            window.webkit={messageHandlers:{murmur:{postMessage:message=>window.chrome.webview.postMessage(message)}}};
            window.chrome.webview.addEventListener('message',event=>{
              const packet=event.data;
              if(packet && typeof packet.event==='string' && packet.event.startsWith('murmur-'))
                window.dispatchEvent(new CustomEvent(packet.event,{detail:packet.detail}));
            });
          }");
                browser.Source = new Uri(Origin + "/index.html");
            }
            catch (Exception failure)
            {
                MessageBox.Show("Murmur needs Microsoft Edge WebView2 Runtime. Install it from Microsoft's official WebView2 page, then reopen Murmur.\n\n" + failure.Message,
                    "Murmur could not open", MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenLink("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
                quitting = true;
                Close();
            }
        }

        /// <summary>
        /// Requires an absolute https URL on exactly murmur.local; relative or unparsable strings
        /// return false.
        /// </summary>
        private static bool IsLocal(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "murmur.local";
        }

        private static void OpenLink(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "https")
            {
                try { System.Diagnostics.Process.Start(url); }
                catch { }
            }
        }

        /// <summary>
        /// Can be called from background threads because it re-posts itself to the UI thread; it
        /// does nothing before WebView2 is ready or after disposal.
        /// </summary>
        private void Emit(string name, object detail)
        {
            if (IsDisposed || browser.CoreWebView2 == null) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => Emit(name, detail))); return; }
            browser.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { @event = name, detail = detail }));
        }

        /// <summary>
        /// Sends the page a snapshot of native state; accessibilityPrompted and shortcutConflict
        /// are always sent as fixed values.
        /// </summary>
        private void Status()
        {
            Emit("murmur-native-status", new
            {
                shortcut = shortcut,
                shortcutReady = hotkeyReady,
                insertionEnabled = insertionEnabled,
                hasInstalledLanguage = HasLanguage(language),
                languages = recognizers.Select(r => new { id = r.Culture.Name, name = r.Culture.DisplayName }).ToArray(),
                appPath = Application.ExecutablePath,
                accessibilityPrompted = false,
                shortcutConflict = true
            });
        }

        private bool HasLanguage(string requested) {
            return recognizers.Any(r => r.Culture.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Ignores messages from any origin but the local one; exceptions, including JSON that is
        /// not an object, surface as a tray balloon.
        /// </summary>
        private void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsLocal(e.Source)) return;
            try
            {
                var message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                switch (Value(message, "action", ""))
                {
                    case "status": Status(); break;
                    case "configure":
                        // The whole message is kept, because Finish later reads "mode" and
                        // "dictionary" from it; a missing language resets to en-US.
                        configuration = message;
                        language = Value(message, "language", "en-US");
                        Status();
                        break;
                    case "startInApp": Start(Value(message, "language", language), false); break;
                    case "stopInApp": Stop(); break;
                    case "cancelInApp": Cancel(); break;
                    case "previewOverlay":
                        pill.SetIdle(); pill.ShowNearCursor(); break;
                    case "setShortcut":
                        // Any value other than "f5" selects controlAltSpace.
                        shortcut = Value(message, "shortcut", "") == "f5" ? "f5" : "controlAltSpace";
                        RegisterShortcut(); Status(); break;
                    case "requestAccessibility":
                        // Each request flips insertion on or off rather than setting it.
                        insertionEnabled = !insertionEnabled; Status(); break;
                    case "requestMicrophone":
                        System.Diagnostics.Process.Start("ms-settings:privacy-microphone"); break;
                    case "requestSpeech":
                        System.Diagnostics.Process.Start("ms-settings:speech"); break;
                    case "revealApp":
                        System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + Application.ExecutablePath + "\""); break;
                    case "windowsVoiceTyping":
                        OpenVoiceTyping(); break;
                    case "workspaceSessionEnded": break;
                }
            }
            catch (Exception error) { Notify("Murmur", error.Message); }
        }

        /// <summary>
        /// Focuses the page's #transcript element, then waits 180 ms so focus can settle before
        /// Native.VoiceTyping is called.
        /// </summary>
        private async void OpenVoiceTyping()
        {
            if (finishing) return;
            if (engine != null) { Stop(); return; }
            Reopen();
            await browser.CoreWebView2.ExecuteScriptAsync("document.querySelector('#transcript').focus()");
            await Task.Delay(180);
            Native.VoiceTyping();
        }

        /// <summary>
        /// Missing keys and non-string values, such as numbers, both yield the fallback.
        /// </summary>
        private static string Value(Dictionary<string, object> data, string key, string fallback = "")
        {
            object value;
            return data.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        /// <summary>
        /// Only one session runs at a time, and none can start while a previous one is finishing.
        /// Per-session state is reset before the engine is built.
        /// </summary>
        private void Start(string requested, bool outside)
        {
            if (engine != null || finishing) return;
            sessionEpoch++;
            hidePill.Stop();
            external = outside;
            stopping = false;
            raw.Clear();
            targetField = null;
            targetWindow = IntPtr.Zero;
            // Matching ignores case, so "EN-us" finds an en-US recognizer.
            var recognizer = recognizers.FirstOrDefault(r => r.Culture.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
            if (recognizer == null)
            {
                Emit("murmur-native-speech", new { type = "error", error = "language-not-supported",
                    message = "This language has no installed Windows speech engine. Use Windows voice typing in Settings, or install your language's Speech feature in Windows Settings." });
                Emit("murmur-native-speech", new { type = "end" });
                return;
            }
            // The foreground window and focused element are captured now so Insert can later
            // confirm the same place still has focus. No focused element, or a password box,
            // refuses to start. If UI Automation throws, the session continues with no target, and
            // Insert later declines.
            if (outside)
            {
                targetWindow = Native.GetForegroundWindow();
                try { targetField = AutomationElement.FocusedElement;
                    if (targetField == null || targetField.Current.IsPassword) { Notify("Murmur", "Choose an editable field outside a password box first."); return; }
                } catch { targetField = null; }
            }
            try
            {
                language = requested;
                started = DateTime.UtcNow;
                // Every handler captures active and checks engine == active, so events from an
                // engine that Cancel or Finish has cleared are ignored. Events arrive off the UI
                // thread and are marshalled through OnUi.
                var active = new SpeechRecognitionEngine(recognizer);
                engine = active;
                active.LoadGrammar(new DictationGrammar());
                active.SetInputToDefaultAudioDevice();
                active.SpeechRecognized += (s, e) => OnUi(() => {
                    if (engine != active) return;
                    // Final phrases are joined with single spaces into raw, for example "hello
                    // there" then "friend" gives "hello there friend".
                    if (raw.Length > 0) raw.Append(' ');
                    raw.Append(e.Result.Text);
                    if (!external) Emit("murmur-native-speech", new { type = "result", transcript = e.Result.Text, isFinal = true });
                });
                active.SpeechHypothesized += (s, e) => OnUi(() => {
                    if (engine != active) return;
                    if (!external) Emit("murmur-native-speech", new { type = "result", transcript = e.Result.Text, isFinal = false });
                });
                // Audio levels only animate the pill, so they matter only for external sessions.
                active.AudioLevelUpdated += (s, e) => OnUi(() => { if (engine == active && external) pill.SetLevel(e.AudioLevel); });
                // This is the normal route into Finish, after either a graceful stop or a cancel.
                active.RecognizeCompleted += (s, e) => OnUi(() => {
                    if (engine != active) return;
                    if (e.Error != null) Notify("Dictation stopped", e.Error.Message);
                    Finish();
                });
                active.RecognizeAsync(RecognizeMode.Multiple);
                if (outside) { pill.SetRecording(); pill.ShowNearCursor(); }
                else Emit("murmur-native-speech", new { type = "start" });
            }
            catch (Exception error)
            {
                // Disposing the partly built engine and clearing the field lets a later Start try
                // again.
                if (engine != null) { engine.Dispose(); engine = null; }
                string message = "Couldn't start Windows speech recognition. Check microphone access in Windows Settings, or use Windows voice typing. " + error.Message;
                if (outside) Notify("Murmur", message);
                else { Emit("murmur-native-speech", new { type = "error", error = "audio-capture", message = message }); Emit("murmur-native-speech", new { type = "end" }); }
            }
        }

        /// <summary>
        /// Requests a graceful stop. The stopping flag keeps repeated calls from restarting the
        /// deadline timer. With no engine it only hides the pill, as the idle preview's Close
        /// button needs.
        /// </summary>
        private void Stop()
        {
            if (engine == null) { pill.Hide(); return; }
            if (stopping) return;
            stopping = true;
            try { engine.RecognizeAsyncStop(); stopDeadline.Start(); }
            catch { Finish(); }
        }

        /// <summary>
        /// Discards a session. engine is cleared before cancelling, so the RecognizeCompleted
        /// handler sees engine != active and skips Finish. The epoch bump invalidates a Finish
        /// still awaiting the formatter.
        /// </summary>
        private void Cancel()
        {
            sessionEpoch++;
            finishing = false;
            stopDeadline.Stop();
            hidePill.Stop();
            var active = engine;
            engine = null;
            if (active != null)
            {
                try { active.RecognizeAsyncCancel(); active.Dispose(); } catch { }
                if (!external) Emit("murmur-native-speech", new { type = "end" });
            }
            pill.Hide();
            raw.Clear();
            stopping = false;
        }

        /// <summary>
        /// Taking engine out first makes a second call return early. In-app sessions only signal
        /// end, since the page already received every result.
        /// </summary>
        private async void Finish()
        {
            stopDeadline.Stop();
            var active = engine;
            engine = null;
            stopping = false;
            if (active == null) return;
            try { active.Dispose(); } catch { }
            if (!external) { Emit("murmur-native-speech", new { type = "end" }); return; }
            int epoch = sessionEpoch;
            string capturedLanguage = language;
            string words = raw.ToString();
            // Duration is at least one second; 0.4 s truncates to 0 and becomes 1.
            int seconds = Math.Max(1, (int)(DateTime.UtcNow - started).TotalSeconds);
            // Passing empty text makes the pill's button read Close rather than Copy.
            if (string.IsNullOrWhiteSpace(words)) { pill.SetRecovery("No speech detected. Check your microphone.", ""); return; }
            finishing = true;
            string text = words;
            try
            {
                // In the default "clean" mode, the page's murmurFormat receives the words, the
                // dictionary (or an empty array) and the language. ExecuteScriptAsync returns
                // JSON, so a string result is deserialized, and "null" keeps the raw words. Any
                // failure also keeps the raw words.
                if (Value(configuration, "mode", "clean") == "clean")
                {
                    object dictionary;
                    configuration.TryGetValue("dictionary", out dictionary);
                    string result = await browser.CoreWebView2.ExecuteScriptAsync("window.murmurFormat(" + json.Serialize(words) + "," + json.Serialize(dictionary ?? new object[0]) + "," + json.Serialize(capturedLanguage) + ")");
                    if (result != "null") text = json.Deserialize<string>(result);
                }
            }
            catch { }
            // If Cancel or a new session bumped the epoch during the await, or the form was
            // disposed, the result is dropped.
            if (epoch != sessionEpoch || IsDisposed) return;
            finishing = false;
            // The word count splits on spaces and drops empty entries, so "hello  world" counts 2.
            Emit("murmur-native-captured", new { text = text, rawTranscript = words, seconds = seconds, words = words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length, language = capturedLanguage, id = Guid.NewGuid().ToString() });
            // A successful paste shows the confirmation, which hides after 1.8 s. Otherwise the
            // pill offers the text for copying.
            if (insertionEnabled && Insert(text)) { pill.SetConfirmation(); hidePill.Start(); }
            else pill.SetRecovery(insertionEnabled ? "Destination changed. Copy your words." : "Your words are ready to copy.", text);
        }

        /// <summary>
        /// Returns false without touching the clipboard unless the same window is in front with the
        /// same focused, enabled, focusable element that is neither read-only nor a password box.
        /// </summary>
        private bool Insert(string text)
        {
            // The user's clipboard while the text stands in for it, put back if anything fails.
            DataObject replaced = null;
            try
            {
                if (targetWindow == IntPtr.Zero || Native.GetForegroundWindow() != targetWindow || targetField == null || targetField.Current.IsPassword) return false;
                var currentField = AutomationElement.FocusedElement;
                if (currentField == null || !Automation.Compare(targetField, currentField) || !currentField.Current.IsEnabled || !currentField.Current.IsKeyboardFocusable) return false;
                object value;
                if (currentField.TryGetCurrentPattern(ValuePattern.Pattern, out value) && ((ValuePattern)value).Current.IsReadOnly) return false;
                var backup = new DataObject();
                var original = Clipboard.GetDataObject();
                // Every available clipboard format is copied into the backup; any format that
                // fails to read is skipped.
                if (original != null) foreach (string format in original.GetFormats(false)) { try { backup.SetData(format, original.GetData(format, false)); } catch { } }
                Clipboard.SetText(text);
                replaced = backup;
                uint clipboardVersion = Native.GetClipboardSequenceNumber();
                // Focus is checked again after the clipboard changes, because it may have moved;
                // the backup is restored at once if it did.
                if (Native.GetForegroundWindow() != targetWindow || !Automation.Compare(targetField, AutomationElement.FocusedElement)) { Clipboard.SetDataObject(backup, true); return false; }
                bool pasted = Native.Paste();
                var restore = new System.Windows.Forms.Timer { Interval = 600 };
                // After 600 ms the backup is restored only if the clipboard sequence number is
                // unchanged, so anything copied since the paste is kept.
                restore.Tick += (s, e) => { restore.Stop(); restore.Dispose(); if (Native.GetClipboardSequenceNumber() == clipboardVersion) { try { Clipboard.SetDataObject(backup, true); } catch { } } };
                restore.Start();
                return pasted;
            }
            catch { if (replaced != null) try { Clipboard.SetDataObject(replaced, true); } catch { } return false; }
        }

        /// <summary>
        /// Drops the action once the form is disposed or before its handle exists.
        /// </summary>
        private void OnUi(Action action)
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
        }

        private void Notify(string title, string text)
        {
            tray.ShowBalloonTip(7000, title, text, ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Borderless, topmost and kept out of the taskbar; it shows without activation so focus stays
    /// in the target field.
    /// </summary>
    internal sealed class RecordingPill : Form
    {
        private readonly Label message = new Label { AutoSize = false, ForeColor = Color.White, Font = new Font("Segoe UI", 10), TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
        private readonly Button finish = new Button { Text = "Stop", Width = 62, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(70, 65, 82) };
        private readonly Button close = new Button { Text = "×", Width = 35, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        private readonly Label waveform = new Label { Text = "▂▅▇▃▆", ForeColor = Color.FromArgb(190, 163, 255), Font = new Font("Segoe UI", 15), TextAlign = ContentAlignment.MiddleCenter, Width = 70, Dock = DockStyle.Left };
        public string RecoveryText { get; private set; } = "";
        public event EventHandler StopClicked; public event EventHandler CancelClicked; public event EventHandler CopyClicked;
        public RecordingPill()
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; BackColor = Color.FromArgb(36, 34, 45);
            Size = new Size(360, 56); Padding = new Padding(8);
            Controls.Add(message); Controls.Add(finish); Controls.Add(close); Controls.Add(waveform);
            finish.FlatAppearance.BorderSize = 0; close.FlatAppearance.BorderSize = 0;
            // The one button serves as Stop, Close, Done or Copy. With recovery text it raises
            // CopyClicked; otherwise it raises StopClicked, which hides the pill when no session
            // runs.
            finish.Click += (s, e) => { if (RecoveryText.Length > 0) CopyClicked?.Invoke(this, e); else StopClicked?.Invoke(this, e); };
            close.Click += (s, e) => CancelClicked?.Invoke(this, e);
        }
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080; return p; } }
        public void ShowNearCursor()
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centred on the work area of the monitor under the cursor, 32 px above its bottom
            // edge; a 1920-wide area gives a left edge of (1920 - 360) / 2 = 780.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Bottom - Height - 32);
            Show();
        }
        public void SetIdle() { RecoveryText = ""; message.Text = "Ready · F5"; finish.Text = "Close"; }
        public void SetRecording() { RecoveryText = ""; message.Text = "Listening · F5 to finish"; finish.Text = "Stop"; }
        public void SetConfirmation() { RecoveryText = ""; message.Text = "Your words are in."; finish.Text = "Done"; }
        /// <summary>
        /// With empty text the button reads Close, and clicking it raises StopClicked instead of
        /// CopyClicked.
        /// </summary>
        public void SetRecovery(string label, string text) { RecoveryText = text; message.Text = label; finish.Text = text.Length > 0 ? "Copy" : "Close"; }
        /// <summary>
        /// Levels below 12 show the low pattern and 12 to 34 the middle one; for example, 20 shows
        /// the middle pattern, and 35 or more shows the high one.
        /// </summary>
        public void SetLevel(int level) { waveform.Text = level < 12 ? "▁▂▁▂▁" : level < 35 ? "▂▄▆▄▂" : "▄▆█▆▄"; }
    }
}

// Stand-in for WebView2, not a browser: no page is rendered. Lines appended to MURMUR_DESK/page.in
// are the page's messages (or "hotkey N", a WM_HOTKEY for the form); the host's messages go to
// page.out; scripts run in node after the script files of the mapped index.html.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Desktop;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        /// <summary>The runtime is node: without it on the PATH, there is no WebView2 runtime.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (Desk.Run("node", "--version") == null)
                throw new InvalidOperationException("Couldn't find a compatible WebView2 Runtime installation to host WebViews.");
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public string ResultFilePath { get; set; } public bool Cancel { get; set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    public sealed class CoreWebView2
    {
        readonly Control host;
        readonly Dictionary<string, string> folders = new Dictionary<string, string>();
        readonly Timer poll = new Timer { Interval = 100 };
        long read;

        internal CoreWebView2(Control host)
        {
            this.host = host;
            poll.Tick += (s, e) => ReadPage();
            poll.Start();
        }

        internal string Source { get; set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        // The host handles these; no page is rendered here to raise them.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The access kind is ignored and only the host name's folder is kept, for
        /// ExecuteScriptAsync to find the page's script files; WebView2 itself serves the folder's
        /// files to the page under that host name.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            folders[hostName] = folderPath;

        /// <summary>
        /// The script is dropped and never runs, and only a fresh GUID string comes back as its id,
        /// whereas WebView2 runs the script in each new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

        /// <summary>
        /// The message is handed to Desk.Append for page.out instead of reaching a page's message
        /// listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => Desk.Append("page.out", webMessageAsJson);

        /// <summary>Runs the script in node with window as the global object, after the script files that the page includes; a file that fails to load is skipped, and a failing script gives "null".</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            var files = new List<string>();
            if (Uri.TryCreate(Source, UriKind.Absolute, out var page) && folders.TryGetValue(page.Host, out var folder))
            {
                var html = Path.Combine(folder, page.AbsolutePath.TrimStart('/'));
                if (File.Exists(html))
                    foreach (Match m in Regex.Matches(File.ReadAllText(html), "<script[^>]*\\bsrc=\"([^\"]+)\""))
                        files.Add(Path.Combine(Path.GetDirectoryName(html), m.Groups[1].Value));
            }
            var json = new JavaScriptSerializer();
            var program = "globalThis.window = globalThis; const fs = require('fs'), vm = require('vm');\n"
                + "for (const f of " + json.Serialize(files) + ") { try { vm.runInThisContext(fs.readFileSync(f, 'utf8'), { filename: f }); } catch (e) {} }\n"
                + "let result = null; try { result = vm.runInThisContext(" + json.Serialize(javaScript) + "); } catch (e) {}\n"
                + "process.stdout.write(JSON.stringify(result === undefined ? null : result) ?? 'null');\n";
            return Task.Run(() =>
            {
                var script = Path.Combine(Path.GetTempPath(), "murmur-webview-" + Guid.NewGuid().ToString("N") + ".js");
                File.WriteAllText(script, program, new UTF8Encoding(false));
                try { return Desk.Run("node", Desk.Quote(script))?.Trim() is string r && r.Length > 0 ? r : "null"; }
                finally { File.Delete(script); }
            });
        }

        void ReadPage()
        {
            var path = Desk.File("page.in");
            if (path == null || !File.Exists(path)) return;
            string text;
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (f.Length <= read) return;
                f.Seek(read, SeekOrigin.Begin);
                var bytes = new byte[f.Length - read];
                int n = f.Read(bytes, 0, bytes.Length);
                // Only whole lines; a line still being written is read next time.
                n = Array.LastIndexOf(bytes, (byte)'\n', n - 1) + 1;
                if (n == 0) return;
                read += n;
                text = Encoding.UTF8.GetString(bytes, 0, n);
            }
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var hotkey = Regex.Match(line, "^hotkey (\\d+)$");
                if (hotkey.Success) PostHotkey(int.Parse(hotkey.Groups[1].Value));
                else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            }
        }

        /// <summary>Posts WM_HOTKEY to the form through Mono's own message queue, as the system would.</summary>
        void PostHotkey(int id)
        {
            var xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
            var post = xplat.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            var form = host.FindForm();
            post.Invoke(null, new object[] { form.Handle, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x0312), (IntPtr)id, IntPtr.Zero });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>Stand-in for the WebView2 control: an empty control whose CoreWebView2 talks through MURMUR_DESK's page files.</summary>
    public class WebView2 : Control
    {
        Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                // Setting Source only records it for CoreWebView2 and navigates nowhere, unlike
                // WebView2, which navigates; a Source set before EnsureCoreWebView2Async is not
                // copied over when the core is made.
                if (CoreWebView2 != null) CoreWebView2.Source = value.ToString();
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, and the task is already complete when it is
            // returned.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}

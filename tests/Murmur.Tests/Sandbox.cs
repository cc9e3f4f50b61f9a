/*
 * Prepares a per-run temporary root as soon as the test assembly loads. Enter creates the desk and
 * points XDG_DATA_HOME, LOCALAPPDATA and MURMUR_DESK there, so program classes used in-process by
 * the tests read and write there too. The helpers make speech with espeak-ng and sox, run
 * command-line tools, and poll conditions. FakeService answers HTTP on a free loopback port,
 * records every request, and replies through a delegate a test can swap at any time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Murmur;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declares the attribute type so [ModuleInitializer] on Enter can be used on a target
    /// framework that does not supply it; C# recognizes it by its full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Murmur.Tests
{
    /// <summary>Gives the tests a data folder of their own (settings, log, meetings) and a desk for the stand-ins, before any class of the program reads them.</summary>
    internal static class Sandbox
    {
        /// <summary>
        /// The GUID makes the root unique per run, and static readonly fixes it once for all tests.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "murmur-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Desk = Path.Combine(Root, "desk");

        /// <summary>
        /// Runs at module load, before any test or program class reads these environment variables.
        /// </summary>
        [ModuleInitializer]
        internal static void Enter()
        {
            Directory.CreateDirectory(Desk);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("MURMUR_DESK", Desk);
        }

        /// <summary>Speech made by espeak-ng, as 16 kHz mono 16-bit WAV (or at the rate and channels given).</summary>
        public static void Speak(string text, string wav, int rate = 16000, int channels = 1)
        {
            // espeak-ng writes to a side file, and sox converts it to the requested rate, channels
            // and 16-bit samples; the side file is then deleted.
            var raw = wav + ".espeak.wav";
            Run("espeak-ng", "-s 140 -w \"" + raw + "\" \"" + text + "\"");
            Run("sox", "\"" + raw + "\" -r " + rate + " -c " + channels + " -b 16 \"" + wav + "\"");
            File.Delete(raw);
        }

        /// <summary>
        /// Reads all standard output before WaitForExit, because waiting first could block if the
        /// child fills the pipe. A non-zero exit throws with the program's name; otherwise the
        /// output is returned as it was read.
        /// </summary>
        public static string Run(string program, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(program + " failed");
                return output;
            }
        }

        /// <summary>Waits until the condition holds, or the seconds run out.</summary>
        public static bool Until(Func<bool> condition, double seconds)
        {
            // The condition is checked before any sleep, so one that already holds returns at
            // once. Checks then repeat every 100 ms. False is returned only after a failed check
            // past the deadline; for 10 seconds that is about 100 checks.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>Plays the Murmur service on a local port with the test's own replies, and keeps what was asked.</summary>
    internal sealed class FakeService : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// Serve adds to this list and Json reads it, both under a lock on the list.
        /// </summary>
        public readonly List<(string Path, string Authorization, byte[] Body)> Asked = new List<(string, string, byte[])>();
        /// <summary>
        /// Tests may swap this delegate mid-test; each request uses whatever is set when it is
        /// answered.
        /// </summary>
        public Func<string, string, (int, string)> Answer = (path, body) => (200, "{}");
        /// <summary>
        /// Applied after the request is recorded and before the answer, so a client that gives up
        /// still leaves its request in Asked.
        /// </summary>
        public int DelayMs;

        /// <summary>
        /// Binding a TcpListener to port 0 lets the system pick a free port, which is then released
        /// and used for the HttpListener prefix. pointSettings sets Settings.Server without the
        /// trailing slash for program code running in this process.
        /// </summary>
        public FakeService(bool pointSettings = true)
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
            if (pointSettings) Settings.Server = Url.TrimEnd('/');
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose stops the listener, and that ends the loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                var body = new MemoryStream();
                c.Request.InputStream.CopyTo(body);
                var path = c.Request.Url.AbsolutePath;
                lock (Asked) Asked.Add((path, c.Request.Headers["Authorization"], body.ToArray()));
                if (DelayMs > 0) await Task.Delay(DelayMs);
                var (status, text) = Answer(path, Encoding.UTF8.GetString(body.ToArray()));
                var bytes = Encoding.UTF8.GetBytes(text);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                // Write errors are ignored, for example when the client has already timed out and
                // closed the connection.
                try { c.Response.OutputStream.Write(bytes, 0, bytes.Length); c.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Parses the body of the most recent request to path and returns the value of key. Last
        /// throws if no request to that path was recorded.
        /// </summary>
        public string Json(string path, string key)
        {
            lock (Asked)
                return Api.Str(Api.ParseObject(Encoding.UTF8.GetString(Asked.Last(a => a.Path == path).Body)), key);
        }

        public void Dispose()
        {
            // Once stopped, the port refuses connections; the "reach" test relies on this.
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}

/*
 * Runs the tray side of a dictation program: a global key watcher drives recording, transcription
 * and pasting, and the same key can read selected text aloud. Key events flow in order Started,
 * then Interrupted, Finished or Tapped, and the handlers share recorder, busy, pressCount and
 * readStarting to decide which of these actions a press becomes. Meeting recording is separate:
 * StartMeeting creates the MeetingRecorder and RecordingBar, and StopMeeting tears them down,
 * stores the meeting and asks for a write-up. Refresh copies Settings and account state back into
 * the menu whenever the menu opens or a choice changes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Murmur
{
    /// <summary>
    /// The tray icon, the menu, and the windows that belong to it: sign-in,
    /// the meetings list and the recording bar.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext
    {
        /// <summary>
        /// The icon stays visible until Quit hides and disposes it, and the balloons for updates,
        /// sign-in and meeting notes all go through it.
        /// </summary>
        private readonly NotifyIcon tray;
        private readonly Hud hud;
        /// <summary>
        /// Raises Started, Interrupted, Finished and Tapped, which are wired to the handlers below.
        /// </summary>
        private readonly KeyWatcher keys;
        private readonly Reader reader = new Reader();
        /// <summary>
        /// Drives the update check. Its first tick comes after a short delay, and that tick
        /// lengthens the interval for every check after it.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Delays the start of recording after a press, so that a chord can cancel the press before
        /// the microphone opens.
        /// </summary>
        private readonly System.Windows.Forms.Timer startDelay = new System.Windows.Forms.Timer();
        /// <summary>
        /// Runs for the app's whole life and is stopped only in Quit.
        /// </summary>
        private readonly System.Windows.Forms.Timer holdWatch = new System.Windows.Forms.Timer();

        private readonly ToolStripMenuItem who, hint, signInOut, aiTidy, startup, holdMenu, update;
        private readonly ToolStripMenuItem tapRead, readIntoMenu, typeInMenu;
        /// <summary>
        /// The last update found. It stays null until a check returns one, and the update item and
        /// the update balloon do nothing while it is null.
        /// </summary>
        private Updates.Available latest;
        /// <summary>
        /// Set after the first balloon, so that later checks only refresh the menu item.
        /// </summary>
        private bool updateShown;
        // The tray shows one balloon at a time, and only the update's opens its link.
        private bool updateBalloon;

        /// <summary>
        /// Non-null only between BeginRecording and OnFinished or OnInterrupted. StillWanted treats
        /// a live recorder as a sign that dictation has taken over the key.
        /// </summary>
        private Recorder recorder;
        /// <summary>
        /// True while a dictation is being transcribed and pasted. It blocks new recordings and
        /// reading aloud, and the finally in OnFinished clears it.
        /// </summary>
        private bool busy;
        private SignInForm signInForm;

        // The held key that starts and stops dictation also reads things aloud.
        // A second press while Murmur is reading cancels it, and whether or not
        // it speaks a second time is worked out when the key comes up.
        private string lastDictation;
        /// <summary>
        /// Bumped on each key down. Reading aloud captures it so that a later press can make a slow
        /// reply stale.
        /// </summary>
        private int pressCount;
        /// <summary>
        /// wasReadingAtPress records whether this press stopped a reading, and such a press is not
        /// also a tap that starts one. readStarting keeps a second tap out while a read is still
        /// being set up.
        /// </summary>
        private bool wasReadingAtPress, readStarting;
        private readonly ToolStripMenuItem meetingItem;
        /// <summary>
        /// Non-null while a meeting is recording. Both the menu item and the bar's Stop button
        /// check it, so only one meeting runs at a time.
        /// </summary>
        private MeetingRecorder meeting;
        private RecordingBar bar;
        private MeetingsForm meetingsForm;

        public TrayApp()
        {
            hud = new Hud();
            // The control is created before the KeyWatcher exists, so it is ready before any key
            // event reaches a handler.
            hud.CreateControl();

            // Create the window's handle now, so the first press has no lag.
            var _ = hud.Handle;

            // Starts with the saved key. The Key to hold menu later changes keys.Key directly,
            // without making a new watcher.
            keys = new KeyWatcher(Settings.HoldKey);
            keys.Started += OnStarted;
            keys.Interrupted += OnInterrupted;
            keys.Finished += OnFinished;
            keys.Tapped += OnTapped;

            // Wait a moment before recording, and check now and then that the key
            // is still held, in case the hook never sees it come up.
            startDelay.Interval = 150;
            // Every tick calls BeginRecording, which stops this timer first, so one press opens
            // the microphone at most once.
            startDelay.Tick += (s, e) => BeginRecording();

            holdWatch.Interval = 100;
            // Polled every 100 ms. Given 600, the watcher can notice a release the hook missed;
            // what it does with that number is up to KeyWatcher.
            holdWatch.Tick += (s, e) => keys.CheckStillHeld(600);
            holdWatch.Start();

            who = new ToolStripMenuItem { Enabled = false };
            hint = new ToolStripMenuItem { Enabled = false };

            aiTidy = new ToolStripMenuItem("AI tidy (clear sentences)") { CheckOnClick = true };
            // Settings is written on every check change, including the changes Refresh makes when
            // it syncs aiTidy.Checked.
            aiTidy.CheckedChanged += (s, e) => Settings.AiTidy = aiTidy.Checked;

            // Which key to hold. Changes at once, and works for the next hold.
            holdMenu = new ToolStripMenuItem("Key to hold");
            // Each item keeps its HoldKey in Tag, and Refresh compares the Id in that Tag to tick
            // the current key.
            foreach (var k in HoldKey.All)
            {
                var item = new ToolStripMenuItem(k.Label) { Tag = k };
                // The loop variable k is captured per item, so each click saves and applies its
                // own key.
                item.Click += (s, e) =>
                {
                    Settings.HoldKey = k;
                    keys.Key = k;
                    Refresh();
                    hud.Say("Hold " + k.Label + " and speak.", 3);
                };
                holdMenu.DropDownItems.Add(item);
            }

            startup = new ToolStripMenuItem("Start with Windows") { CheckOnClick = true };
            startup.CheckedChanged += (s, e) =>
            {
                // A failure to change the startup setting is only logged, and the check mark is
                // set right again on the next Refresh.
                try { Settings.StartWithWindows = startup.Checked; }
                catch (Exception ex) { Log.Write("startup: " + ex.Message); }
            };

            signInOut = new ToolStripMenuItem();
            signInOut.Click += (s, e) =>
            {
                if (Account.IsSignedIn) { Account.SignOut(); Refresh(); }
                else ShowSignIn();
            };

            update = new ToolStripMenuItem
            {
                Visible = false,
                Font = new Font(SystemFonts.MenuFont, FontStyle.Bold),
            };
            update.Click += (s, e) =>
            {
                // Opens the download link from the latest check. Until a check finds something,
                // the item is hidden and latest is null.
                if (latest != null) SignInForm.Open(latest.Url);
            };

            tapRead = new ToolStripMenuItem("Tap the key to read aloud") { CheckOnClick = true };
            tapRead.CheckedChanged += (s, e) => Settings.TapToRead = tapRead.Checked;

            // Both language menus share one builder. An empty string in Settings stands for the
            // first, unnamed choice.
            readIntoMenu = LanguageMenu("Read aloud in", "As written",
                () => Settings.ReadInto, v => Settings.ReadInto = v);
            typeInMenu = LanguageMenu("Type in", "The language I speak",
                () => Settings.TypeIn, v => Settings.TypeIn = v);

            meetingItem = new ToolStripMenuItem("Record a meeting");
            // One item both starts and stops a meeting, and Refresh swaps its text to match.
            meetingItem.Click += async (s, e) =>
            {
                if (meeting != null) await StopMeeting(); else await StartMeeting();
            };

            var menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[]
            {
                update,
                who,
                hint,
                new ToolStripSeparator(),
                meetingItem,
                new ToolStripMenuItem("Meetings...", null, (s, e) => ShowMeetings()),
                new ToolStripSeparator(),
                aiTidy,
                typeInMenu,
                holdMenu,
                new ToolStripSeparator(),
                tapRead,
                readIntoMenu,
                new ToolStripSeparator(),
                startup,
                new ToolStripMenuItem("Open voicetool.example", null, (s, e) =>
                    SignInForm.Open("https://voicetool.example")),
                signInOut,
                new ToolStripMenuItem("Quit Murmur", null, (s, e) => Quit()),
            });
            // The menu re-reads settings each time it opens, so changes made elsewhere show up.
            menu.Opening += (s, e) => Refresh();

            tray = new NotifyIcon
            {
                Icon = Program.AppIcon,
                Text = "Murmur",
                ContextMenuStrip = menu,
                Visible = true,
            };
            // Only the left button is handled; the right button opens the ContextMenuStrip.
            tray.MouseClick += (s, e) =>
            {
                // A left click shows what to do, or asks the user to sign in.
                if (e.Button == MouseButtons.Left)
                {
                    if (Account.IsSignedIn) hud.Say(HintText, 3);
                    else ShowSignIn();
                }
            };
            tray.MouseDoubleClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && Account.IsSignedIn) ShowMeetings();
            };

            // Stored meetings are loaded before any meeting can be started or listed.
            MeetingsStore.Load();

            Refresh();

            // Every six hours, and the first time once Murmur has settled in.
            updateTimer.Interval = 10 * 1000;
            // The first tick is 10 s after start, and it resets the interval to 6 × 3600 × 1000 =
            // 21,600,000 ms, so each later check is six hours after the previous one.
            updateTimer.Tick += async (s, e) =>
            {
                updateTimer.Interval = 6 * 3600 * 1000;
                await CheckForUpdate();
            };
            updateTimer.Start();

            // Clicking the update balloon opens the download.
            tray.BalloonTipClicked += (s, e) =>
            {
                // The tray has one balloon slot. updateBalloon is cleared whenever another balloon
                // is shown, so clicking the sign-in or meeting-notes balloon doesn't open the
                // download.
                if (latest != null && updateBalloon) SignInForm.Open(latest.Url);
            };

            if (!Recorder.HasMicrophone)
                hud.Say("Murmur can't find a microphone. Plug one in, then try again.", 6);

            // Being signed out wins: the sign-in window opens, and the ready message is shown only
            // when signed in and a microphone exists.
            if (!Account.IsSignedIn) ShowSignIn();
            else if (Recorder.HasMicrophone) hud.Say("Murmur is ready. " + HintText, 4);
        }

        /// <summary>
        /// Shows a new version in the menu whenever one is found, and in a
        /// balloon only the first time.
        /// </summary>
        private async Task CheckForUpdate()
        {
            // A null result means there is nothing new, and the menu is left as it was.
            var found = await Updates.Check();
            if (found == null) return;

            latest = found;
            // Set on every find, so a newer version found later replaces the text and link.
            update.Text = "Update to Murmur " + found.Version + "...";
            update.Visible = true;

            if (updateShown) return;
            updateShown = true;

            updateBalloon = true;
            tray.ShowBalloonTip(8000, "A new Murmur is ready",
                "Click here to download version " + found.Version + ", then open it to update.",
                ToolTipIcon.Info);
        }

        /// <summary>A submenu for one of the two languages picker.</summary>
        private ToolStripMenuItem LanguageMenu(string title, string offLabel,
            Func<string> get, Action<string> set)
        {
            var menu = new ToolStripMenuItem(title);
            // The first choice has an empty-string Tag, which is the value Settings uses for
            // "off".
            var off = new ToolStripMenuItem(offLabel) { Tag = "" };
            menu.DropDownItems.Add(off);
            menu.DropDownItems.Add(new ToolStripSeparator());

            // Languages.All holds (code, name) pairs. Each code goes into Tag, and the click
            // handlers hand it to set.
            foreach (var (code, name) in Languages.All)
            {
                var item = new ToolStripMenuItem(name) { Tag = code };
                menu.DropDownItems.Add(item);
            }

            // Handlers are added in a second pass so that the "off" item gets one too; the
            // separator is skipped by OfType.
            foreach (ToolStripMenuItem item in menu.DropDownItems.OfType<ToolStripMenuItem>())
            {
                // After saving, Refresh re-ticks the menu and rewrites its title.
                item.Click += (s, e) => { set((string)item.Tag); Refresh(); };
            }
            return menu;
        }

        /// <summary>Tick the language in a menu and show what it is in the menu's title.</summary>
        private static void CheckLanguage(ToolStripMenuItem menu, string code)
        {
            // Exactly one item is ticked: the one whose Tag equals code.
            foreach (var item in menu.DropDownItems.OfType<ToolStripMenuItem>())
                item.Checked = (string)item.Tag == code;

            // When nothing matches, the default tuple gives a null name, and the title is just the
            // word. This is the case for the empty "off" code, unless Languages.All holds one.
            var name = Languages.All.FirstOrDefault(l => l.Item1 == code).Item2;
            // The title may already carry ": name" from an earlier call, so only the part before
            // the colon is kept. For example, "Type in: French" becomes "Type in".
            var word = menu.Text.Split(':')[0];
            menu.Text = name == null ? word : word + ": " + name;
        }


        /// <summary>
        /// Reads the selection aloud, or stops if Murmur is already reading.
        /// </summary>
        private void OnTapped()
        {
            // A tap that stopped a reading, or one that comes while dictating or while a read is
            // starting, does nothing.
            if (!Settings.TapToRead || wasReadingAtPress || busy || readStarting) return;
            // Reading with no target language is allowed while signed out. Translating needs an
            // account.
            if (!Account.IsSignedIn && Settings.ReadInto != "") { ShowSignIn(); return; }

            ReadAloud();
        }

        private async void ReadAloud()
        {
            // async void with try/finally, so the flag is cleared even if ReadAloudNow throws.
            readStarting = true;

            try { await ReadAloudNow(); }
            finally { readStarting = false; }
        }

        /// <summary>
        /// Whether the press that asked for this is still the one that counts.
        /// Asking takes a while, and by then the user may have pressed the key
        /// again, or started dictating.
        /// </summary>
        private bool StillWanted(int press)
        {
            // A reply is dropped if any key press came after it was asked for, or if dictation is
            // recording or writing.
            return press == pressCount && recorder == null && !busy;
        }

        private async Task ReadAloudNow()
        {
            // Captured before any await and checked again after each await.
            int press = pressCount;

            // What is highlighted wins, because that is what the user is pointing
            // at. If they have not selected anything, copying does nothing and
            // we read back whatever they dictated last.
            string grabbed = await Selection.Grab(() => StillWanted(press));
            // A null from Grab means nothing was copied, and the last dictation is used in its
            // place.
            string text = grabbed ?? lastDictation;
            if (!StillWanted(press)) return;

            if (string.IsNullOrWhiteSpace(text))
            {
                hud.Say("Nothing to read. Highlight some text, then tap " + Settings.HoldKey.Label + ".", 4);
                return;
            }
            // Longer text is cut to its first 20,000 characters before it is detected, translated
            // or read.
            if (text.Length > 20000) text = text.Substring(0, 20000);

            string into = Settings.ReadInto;
            string source = Languages.Guess(text);

            // Asking for the same language back would pay for an identical reply.
            if (into == "" || source == into)
            {
                // With no target or a matching language, the text is read as is, with no note.
                reader.Read(text, source, null);
                return;
            }

            string name = Languages.Name(into);
            // Shown with 0 and cleared once the reply or the error arrives.
            hud.Say("Translating to " + name + "...", 0);

            try
            {
                // The third argument grows with length and stops at 40. For example, 1,200
                // characters give 6 + 20 = 26, and 2,400 characters would give 46, so 40 is used.
                string translation = await Api.Generate(Languages.TranslateInto(name), text,
                    Math.Min(40, 6 + text.Length / 60.0));

                // Cleared before the staleness check, so a dropped reply doesn't leave the message
                // on screen.
                hud.Clear();
                if (!StillWanted(press)) return;

                reader.Read(translation, into, "Translated into " + name);
            }
            catch (Exception ex)
            {
                hud.Clear();
                Log.Write("read translate: " + ex.Message);
                if (!StillWanted(press)) return;

                // When translation fails, the original is still read, with the reason in front of
                // it.
                string why = ex is FriendlyException f ? f.Message : "The translation didn't work.";
                reader.Read(text, source, why + " Reading it as written.");
            }
        }

        /// <summary>Reads text somebody else needs read, such as a shared document.</summary>
        public void ReadText(string text, string note)
        {
            // The language is passed as null, and the choice is left to Reader.
            reader.Read(text, null, note);
        }

        private void ShowMeetings(string selectId = null)
        {
            // One window is reused; a new one is made only when there is none or it was disposed.
            if (meetingsForm == null || meetingsForm.IsDisposed)
            {
                meetingsForm = new MeetingsForm(
                    () => StartMeeting(),
                    text => reader.Read(text, null, null));

                // Closing forgets the window, so the next call builds a new one.
                meetingsForm.FormClosed += (s, e) => meetingsForm = null;
                meetingsForm.Show();
            }

            // Passing an id reloads the list with that meeting picked, which is how StopMeeting
            // shows the new one.
            if (selectId != null) meetingsForm.Reload(selectId);
            if (meetingsForm.WindowState == FormWindowState.Minimized)
                meetingsForm.WindowState = FormWindowState.Normal;
            meetingsForm.Activate();
        }

        /// <summary>
        /// The work is synchronous, and a Task is returned only so the menu and form callers can
        /// await it.
        /// </summary>
        private Task StartMeeting()
        {
            if (!Account.IsSignedIn) { ShowSignIn(); return Task.CompletedTask; }
            // If a meeting is already running, its bar is brought forward instead of starting a
            // second meeting.
            if (meeting != null) { bar?.Activate(); return Task.CompletedTask; }

            var m = new Meeting();
            var rec = new MeetingRecorder(m);

            // If Start fails, the half-started recorder is stopped and its Meeting is deleted, and
            // the fields stay null.
            try { rec.Start(); }
            catch (Exception ex)
            {
                rec.Stop();
                MeetingsStore.Delete(m);
                Log.Write("meeting start: " + ex.Message);
                hud.Say(ex is FriendlyException f ? f.Message : "Murmur can't use your microphone.", 6);
                return Task.CompletedTask;
            }

            // The recorder is kept only after Start succeeds, and the meeting is saved right away
            // so the record exists while it runs.
            meeting = rec;
            MeetingsStore.Save(m);
            Log.Write("meeting started, call sound " + rec.HasCallSound);

            bar = new RecordingBar(rec);
            // The bar's Stop and the menu item both go through StopMeeting.
            bar.StopClicked += async () => await StopMeeting();
            bar.Show();

            hud.Say(
                rec.HasCallSound
                    ? "Recording. Murmur hears you and your computer's sound."
                    : "Recording your microphone.", 4);

            Refresh();
            return Task.CompletedTask;
        }

        private async Task StopMeeting()
        {
            // meeting is cleared before anything awaits, so a second Stop click returns at once.
            var rec = meeting;
            if (rec == null) return;
            meeting = null;

            bar?.Close();
            bar = null;
            rec.Stop();
            Refresh();

            var m = rec.Meeting;
            // The length is taken from the stored audio, not from a clock.
            m.Seconds = MeetingsStore.AudioSeconds(m.Id);

            // Under two seconds of audio, the meeting is deleted and is never listed or written
            // up.
            if (m.Seconds < 2)
            {
                MeetingsStore.Delete(m);
                hud.Say("That recording was too short to keep.", 3);
                return;
            }

            ShowMeetings(m.Id);

            // The Meetings window is already open, so the write-up can be watched as it happens.
            // The balloon comes only if it ends "ready" with no error.
            await MeetingAI.WriteUp(m);

            if (m.Status == "ready" && m.Error == null)
            {
                updateBalloon = false;
                tray.ShowBalloonTip(6000, "Meeting notes are ready",
                    m.DisplayTitle, ToolTipIcon.Info);
            }
        }

        private string HintText => "Hold " + Settings.HoldKey.Label + ", speak, then let go.";

        private void Refresh()
        {
            bool signedIn = Account.IsSignedIn;
            // When the account has no email, "you" is shown.
            who.Text = signedIn ? "Signed in as " + (Account.Email ?? "you") : "Not signed in";
            hint.Text = HintText;
            signInOut.Text = signedIn ? "Sign out" : "Sign in...";
            aiTidy.Checked = Settings.AiTidy;
            tapRead.Checked = Settings.TapToRead;
            CheckLanguage(readIntoMenu, Settings.ReadInto);
            CheckLanguage(typeInMenu, Settings.TypeIn);

            meetingItem.Text = meeting != null ? "Stop the meeting and write it up" : "Record a meeting";

            startup.Checked = Settings.StartWithWindows;
            // Every item in this menu is a HoldKey item, which is why the direct cast works.
            foreach (ToolStripMenuItem item in holdMenu.DropDownItems)
                item.Checked = ((HoldKey)item.Tag).Id == Settings.HoldKey.Id;
        }

        private void ShowSignIn()
        {
            // Only one sign-in window: a second request brings the open one to the front.
            if (signInForm != null && !signInForm.IsDisposed)
            {
                signInForm.Activate();
                return;
            }

            signInForm = new SignInForm();
            signInForm.FormClosed += (s, e) =>
            {
                // SignedIn is read before the field is cleared, and the welcome is shown only on a
                // real sign-in.
                bool done = signInForm.SignedIn;
                signInForm = null;
                Refresh();
                if (done)
                {
                    hud.Say("You're in. " + HintText, 5);
                    updateBalloon = false;
                    tray.ShowBalloonTip(6000, "Murmur is ready", HintText + " Murmur lives here, by the clock.", ToolTipIcon.Info);
                }
            };
            signInForm.Show();
            signInForm.Activate();
        }

        // The key went down: wait a beat before opening the microphone, in
        // case it is the first press of a chord. A chord cancels below.
        private void OnStarted()
        {
            // Each down press counts, even a chord that is cancelled later.
            pressCount++;
            wasReadingAtPress = reader.IsReading;
            // A press during a reading stops it. OnTapped then sees wasReadingAtPress, so the same
            // press doesn't start a new reading.
            if (wasReadingAtPress) reader.StopReading();

            startDelay.Stop();
            // Stop then Start restarts the 150 ms wait from this press.
            startDelay.Start();
        }

        private void OnInterrupted()
        {
            startDelay.Stop();
            // If the delay hadn't run out, nothing was recorded, and stopping the timer is enough.
            if (recorder == null) return;

            // The recording is thrown away, and OnFinished will then find no recorder.
            recorder.Dispose();
            recorder = null;
            hud.Clear();
        }

        private void BeginRecording()
        {
            startDelay.Stop();
            if (!Account.IsSignedIn)
            {
                hud.Say("Sign in to Murmur first: click the Murmur icon by the clock.", 4);
                return;
            }
            // Only one dictation is written at a time, and this press records nothing.
            if (busy) { hud.Say("One moment, still writing...", 2); return; }

            try
            {
                recorder = new Recorder();
                recorder.Start();
                hud.Say(Settings.TypeIn == "" ? "Listening..."
                    : "Listening... (typing in " + Languages.Name(Settings.TypeIn) + ")", 0);

                // Wake the connection now. By the time the key comes up, not
                // much handshaking is left to do.
                Api.Prewarm();
            }
            catch (Exception ex)
            {
                // On failure the field stays null, so the coming OnFinished does nothing.
                recorder = null;
                hud.Say(ex is FriendlyException fe ? fe.Message : "Murmur can't use your microphone.", 6);
                Log.Write("record start: " + ex.Message);
            }
        }

        private async void OnFinished(bool use)
        {
            startDelay.Stop();
            var rec = recorder;
            // The field is cleared before awaiting, so a new press can record while this one is
            // written.
            recorder = null;
            if (rec == null) return;

            byte[] pcm;
            // Stop returns the captured audio, and the logging below treats it as 32,000 bytes per
            // second.
            try { pcm = rec.Stop(); }
            catch (Exception ex)
            {
                Log.Write("record stop: " + ex.Message);
                hud.Clear();
                return;
            }

            // A tap, or a chord like Ctrl+C, is not a dictation.
            if (!use || pcm.Length < 16000 * 2 * 0.4) { hud.Clear(); return; }

            // The audio is long enough but close to silent, which usually means the microphone is
            // muted or blocked.
            if (Recorder.Peak(pcm) < 150)
            {
                // Not an error we can guess at. Tell them it will not work until
                // Windows is allowed to listen.
                hud.Say("Murmur heard nothing. Check your microphone is on, and allowed in Windows Settings > Privacy > Microphone.", 7);
                return;
            }

            // Set only here, after the checks, and cleared in finally on every path, including the
            // early return on no words.
            busy = true;
            hud.Say("Writing...", 0);

            var started = DateTime.UtcNow;
            string note = null;

            try
            {
                bool tidy = Settings.AiTidy;
                string text = await Api.Transcribe(pcm, tidy);

                if (string.IsNullOrWhiteSpace(text))
                {
                    hud.Say("Murmur didn't catch any words. Please try again.", 3);
                    return;
                }

                double sttSeconds = (DateTime.UtcNow - started).TotalSeconds;

                // Say it in one language, have it come out as another.
                string into = Settings.TypeIn;
                // Translation is asked for only when the guessed language differs from the target.
                // When translation is chosen, tidying is skipped.
                if (into != "" && Languages.Guess(text) != into)
                {
                    hud.Say("Writing in " + Languages.Name(into) + "...", 0);
                    try
                    {
                        // The same length-based third argument as reading aloud. For example, 600
                        // characters give 6 + 10 = 16.
                        string translated = await Api.Generate(Languages.DictateInto(Languages.Name(into)),
                            text, Math.Min(40, 6 + text.Length / 60.0));

                        // A garbled translation is worse than none.
                        if (translated.Length == 0 || translated.Length > text.Length * 3 + 120)
                            note = "The translation looked wrong, so your words are typed as you said them.";
                        else text = translated;
                    }
                    catch (Exception ex) when (!(ex is FriendlyException f && f.Status == 401))
                    {
                        // The filter lets a 401 pass to the outer handler, which signs the user
                        // out. Other failures keep the spoken text and explain why.
                        note = ex is FriendlyException f2 ? f2.Message : "The translation didn't work, so your words are typed as you said them.";
                        Log.Write("translate: " + ex.Message);
                    }
                }
                else if (tidy)
                {
                    // Tidying failures fall back to the raw transcript in the same way.
                    try { text = await Api.CleanUp(text); }
                    // Signed out is the one failure that stops everything.
                    catch (Exception ex) when (!(ex is FriendlyException f && f.Status == 401))
                    {
                        note = ex is FriendlyException f2 ? f2.Message : "The AI didn't answer, so your words are typed as you said them.";
                        Log.Write("tidy: " + ex.Message);
                    }
                }

                // pcm.Length / 32000.0 turns bytes into seconds. "untidied" marks a dictation
                // where translating or tidying fell back.
                Log.Write(string.Format("dictation {0:0.0}s audio, speech {1:0.0}s, total {2:0.0}s, {3} chars{4}",
                    pcm.Length / 32000.0, sttSeconds, (DateTime.UtcNow - started).TotalSeconds, text.Length,
                    note != null ? ", untidied" : ""));

                // Kept so that a tap with nothing selected can read it back.
                lastDictation = text;
                Paster.Paste(text);
                if (note != null) hud.Say(note, 5); else hud.Clear();
            }
            catch (FriendlyException fe)
            {
                // Only the status and code are logged, not the message.
                Log.Write("dictation refused: " + fe.Status + " " + fe.Code);
                hud.Say(fe.Message, 6);

                // The session is no longer valid. Let them sign in again.
                if (fe.Status == 401)
                {
                    // A 401 ends the session: sign out, update the menu, then ask to sign in
                    // again.
                    Account.SignOut();
                    Refresh();
                    ShowSignIn();
                }
            }
            catch (Exception ex)
            {
                Log.Write("dictation failed: " + ex);
                hud.Say("Something went wrong. Please try again.", 4);
            }
            finally
            {
                busy = false;
            }
        }

        private void Quit()
        {
            // Polling stops first, so no key check runs during shutdown.
            holdWatch.Stop();
            reader.StopReading();

            if (meeting != null)
            {
                // A running meeting is saved as "stopped" with its stored length, and it is not
                // written up.
                meeting.Stop();
                meeting.Meeting.Status = "stopped";
                meeting.Meeting.Seconds = MeetingsStore.AudioSeconds(meeting.Meeting.Id);
                MeetingsStore.Save(meeting.Meeting);
                meeting = null;
                bar?.Close();
            }

            keys.Dispose();
            recorder?.Dispose();
            // Hidden before disposing, so the icon doesn't linger in the tray.
            tray.Visible = false;
            tray.Dispose();
            // Ends the message loop that Application.Run started with this context.
            ExitThread();
        }
    }
}

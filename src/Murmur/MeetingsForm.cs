/*
 * A WinForms window lists stored meetings in an owner-drawn side list and shows the selected one
 * in a header and four tabs: notes, transcript, dates and emails, and questions about that
 * meeting. Reload rebuilds the list from MeetingsStore.All and picks a selection, and ShowMeeting
 * redraws the header, toolbar and tabs from Current. Reload runs on construction, whenever
 * MeetingsStore.Changed fires, and at the end of each long job. Long AI calls go through Run,
 * which owns the shared busy flag, disables the toolbar, reports failures, and saves and reloads
 * the meeting by id. Small helper windows handle prompts, speaker names and generated text.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Murmur {
  // The hub: every meeting Murmur made notes for, what is in each one, and what you can
  // do with them. This is the window people are here for, so it stays plain.
  sealed class MeetingsForm : Form {
    /// <summary>
    /// Pins date formatting to British day and month names and order, whatever the machine's own
    /// culture is.
    /// </summary>
    static readonly CultureInfo GB = CultureInfo.GetCultureInfo("en-GB");
    /// <summary>
    /// Shared by every instance; the heights of Bold and Small also set the side list's row height.
    /// </summary>
    static readonly Font Body = new Font("Segoe UI", 11f);
    static readonly Font Bold = new Font("Segoe UI", 11f, FontStyle.Bold);
    static readonly Font Head = new Font("Segoe UI", 12.5f, FontStyle.Bold);
    static readonly Font Big = new Font("Segoe UI", 16f, FontStyle.Bold);
    static readonly Font Small = new Font("Segoe UI", 9.5f);

    /// <summary>
    /// Awaited by the Record button; readAloud is handed the plain-text notes of the open meeting.
    /// </summary>
    readonly Func<Task> startRecording;
    readonly Action<string> readAloud;
    /// <summary>
    /// When false, the transcript shows the translated lines, but only if a translation exists and
    /// has one line per original line.
    /// </summary>
    bool showOriginal;

    readonly ComboBox transLang = new ComboBox();

    readonly ListBox list = new ListBox();
    readonly Label title = new Label(), sub = new Label(), status = new Label(), empty = new Label();
    readonly FlowLayoutPanel tools = new FlowLayoutPanel();
    readonly TabControl tabs = new TabControl();
    readonly RichTextBox notes = new RichTextBox(), transcript = new RichTextBox(), chat = new RichTextBox();
    readonly ListBox things = new ListBox();
    readonly TextBox question = new TextBox();
    readonly Button askBtn = new Button(), writeUp = new Button(), redo = new Button(), handover = new Button();
    readonly ComboBox styleBox = new ComboBox();
    readonly ComboBox langBox = new ComboBox();
    readonly Panel right = new Panel();
    /// <summary>
    /// Set by Run for the length of one job; ShowMeeting, Ask, Delete and Run itself check it, so a
    /// second job cannot start while one is pending.
    /// </summary>
    bool busy;

    /// <summary>
    /// Pairs a stored id with the text shown; ToString makes the ComboBox display Label, while the
    /// code reads Id back from SelectedItem.
    /// </summary>
    sealed class Choice {
      public readonly string Id, Label;
      public Choice(string id, string label) { Id = id; Label = label; }
      public override string ToString() { return Label; }
    }

    /// <summary>
    /// Null when the list is empty or nothing is selected; every action reads it again at click
    /// time rather than keeping a copy.
    /// </summary>
    Meeting Current { get { return list.SelectedItem as Meeting; } }

    public MeetingsForm(Func<Task> startRecording, Action<string> readAloud) {
      this.startRecording = startRecording;
      this.readAloud = readAloud;
      // Layout is held off until ResumeLayout at the end of the constructor, so the many docked
      // controls are arranged once.
      SuspendLayout();
      // Sizes below are in 96 DPI pixels and scale up with the screen's DPI.
      AutoScaleDimensions = new SizeF(96f, 96f);
      AutoScaleMode = AutoScaleMode.Dpi;
      Text = "Murmur meetings";
      Icon = Program.AppIcon;
      Font = Body;
      ClientSize = new Size(1120, 740);
      MinimumSize = new Size(820, 560);
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Color.White;

      var side = new Panel {
        Dock = DockStyle.Left, Width = 320, Padding = new Padding(10),
        BackColor = Color.FromArgb(246, 245, 255),
      };
      // The Button helper takes an EventHandler, so this async lambda runs as a fire-and-forget
      // handler.
      var record = Button("●  Record a meeting", async (s, e) => await startRecording());
      record.Dock = DockStyle.Top;
      record.Height = 44;
      record.BackColor = Color.FromArgb(92, 77, 245);
      record.ForeColor = Color.White;
      var askAll = Button("Ask all my meetings", (s, e) => AskAll());
      askAll.Dock = DockStyle.Top;
      askAll.Height = 38;
      var gap = new Panel { Dock = DockStyle.Top, Height = 8 };
      list.Dock = DockStyle.Fill;
      list.BorderStyle = BorderStyle.None;
      list.BackColor = side.BackColor;
      list.DrawMode = DrawMode.OwnerDrawFixed;
      // A ListBox item height above 255 is rejected, hence the cap; each row holds a bold title
      // line and a small details line plus 20 pixels of spacing.
      list.ItemHeight = Math.Min(255, Bold.Height + Small.Height + 20);
      list.DrawItem += DrawItem;
      list.SelectedIndexChanged += (s, e) => ShowMeeting();
      var pad = new Panel { Dock = DockStyle.Top, Height = 10 };
      // Docked controls added later sit nearer the edge, so the list is added first to fill what
      // remains: top to bottom the side reads record, gap, ask-all, pad, then the list.
      side.Controls.Add(list);
      side.Controls.Add(pad);
      side.Controls.Add(askAll);
      side.Controls.Add(gap);
      side.Controls.Add(record);

      right.Dock = DockStyle.Fill;
      right.Padding = new Padding(16, 10, 16, 10);

      // Title, sub and status take 86 of the 170 pixels, leaving the rest for the wrapping
      // toolbar.
      var header = new Panel { Dock = DockStyle.Top, Height = 170 };
      title.Dock = DockStyle.Top; title.Height = 36; title.Font = Big; title.AutoEllipsis = true;
      sub.Dock = DockStyle.Top; sub.Height = 24; sub.ForeColor = Color.DimGray; sub.AutoEllipsis = true;
      status.Dock = DockStyle.Top; status.Height = 26; status.ForeColor = Color.Firebrick; status.AutoEllipsis = true;
      tools.Dock = DockStyle.Fill;
      tools.WrapContents = true;
      header.Controls.Add(tools);
      header.Controls.Add(status);
      header.Controls.Add(sub);
      header.Controls.Add(title);

      // What turns the recording into notes and not just a transcript, with the choice
      // of what sort of notes - it does not know whether this was a sales call or a
      // lesson, so it offers to shape itself to either.
      writeUp.Text = "Write it up";
      writeUp.AutoSize = true;
      // Run shows the message, disables the toolbar and reloads the meeting when the write-up
      // finishes or fails.
      writeUp.Click += async (s, e) => await Run("Writing it up...",
          () => MeetingAI.WriteUp(Current), refresh: true);
      styleBox.DropDownStyle = ComboBoxStyle.DropDownList;
      styleBox.Width = 200;
      // The selection is set per meeting in ShowMeeting, and read back in RedoNotes.
      foreach (var p in MeetingSpec.Styles.Keys) styleBox.Items.Add(new Choice(p, MeetingSpec.StyleLabel(p)));
      redo.Text = "Redo notes";
      redo.AutoSize = true;
      redo.Click += async (s, e) => await RedoNotes();

      langBox.DropDownStyle = ComboBoxStyle.DropDownList;
      langBox.Width = 110;
      // Item2 becomes the Id passed to the handover and Item1 the label shown.
      foreach (var l in HandoverLanguages) langBox.Items.Add(new Choice(l.Item2, l.Item1));
      langBox.SelectedIndex = 0;                                 // English
      handover.Text = "Handover email";
      handover.AutoSize = true;
      handover.Click += async (s, e) => await Handover();
      // ShowMeeting enables these by caption: "Delete" and "Rename" are matched by their Text, so
      // changing those captions changes when they are enabled.
      tools.Controls.AddRange(new Control[] {
        writeUp,
        Button("Rename", (s, e) => Rename()),
        Button("Names", (s, e) => EditNames()),
        Button("Copy notes", (s, e) => {
          if (Current != null) Docs.CopyHtml(NotesHtml(Current), Current.NotesText(true));
          Toast("Notes copied.");
        }),
        Button("Save as Word", (s, e) => SaveWord()),
        Button("Read notes aloud", (s, e) => { if (Current != null) readAloud(Current.NotesText(false)); }),
        handover, langBox,
        styleBox, redo,
        Button("Delete", (s, e) => Delete()),
      });

      tabs.Dock = DockStyle.Fill;
      tabs.Font = Bold;
      tabs.Padding = new Point(14, 6);
      // The three read-only boxes share one look; their content is appended with formatting by
      // Add.
      foreach (RichTextBox r in new[] { notes, transcript, chat }) {
        r.Dock = DockStyle.Fill;
        r.ReadOnly = true;
        r.BorderStyle = BorderStyle.None;
        r.BackColor = Color.White;
        r.Font = Body;
        r.DetectUrls = false;
      }
      tabs.TabPages.Add(Page("Notes", notes));
      var trans = Page("Transcript", transcript);
      var transBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44 };
      transLang.DropDownStyle = ComboBoxStyle.DropDownList;
      transLang.Width = 130;
      // Here Item1 is the id, a code with "en" as the fallback, and Item2 the label, the reverse of
      // langBox.
      foreach (var l in Languages.All) transLang.Items.Add(new Choice(l.Item1, l.Item2));
      transLang.SelectedIndex = 0;
      transBar.Controls.Add(Button("Translate into", async (s, e) => {
        var m = Current;
        // Falls back to "en" if nothing is selected; a meeting with no transcript lines is skipped
        // before any call is made.
        var code = (transLang.SelectedItem as Choice)?.Id ?? "en";
        if (m == null || m.Lines.Count == 0) return;
        showOriginal = false;                                    // without this nothing appears to happen
        await Run("Translating the transcript...", () => MeetingAI.TranslateTranscript(m, code));
      }));
      transBar.Controls.Add(transLang);
      // Flips the view and redraws only the transcript tab, without calling the AI again.
      transBar.Controls.Add(Button("Show original / translation", (s, e) => { showOriginal = !showOriginal; if (Current != null) RenderTranscript(Current); }));
      trans.Controls.Add(transBar);
      tabs.TabPages.Add(trans);
      var cues = new TabPage("Dates and emails") {
        Padding = new Padding(8), BackColor = Color.White,
      };
      things.Dock = DockStyle.Fill;
      things.Font = Body;
      things.BorderStyle = BorderStyle.None;
      // Lets the list fill the docked area exactly instead of shrinking to a whole number of rows.
      things.IntegralHeight = false;
      // Double-click and the Open button share OpenThing.
      things.DoubleClick += async (s, e) => await OpenThing();
      var thingButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44 };
      thingButtons.Controls.Add(Button("Open", async (s, e) => await OpenThing()));
      thingButtons.Controls.Add(new Label {
        Text = "Dates open in Google Calendar (nothing is saved until you press Save there). Emails are written for you.",
        AutoSize = true, ForeColor = Color.DimGray, Font = Small,
        Padding = new Padding(0, 9, 0, 0),
      });
      cues.Controls.Add(things);
      cues.Controls.Add(thingButtons);
      tabs.TabPages.Add(cues);
      var ask = new TabPage("Ask") {
        Padding = new Padding(8), BackColor = Color.White,
      };
      // The asking bar is for the meeting you have open; the whole-account question lives
      // where it always did, with the others.
      var askBar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
      // These two are placed by hand; the Resize handler below keeps them spread across the bar.
      question.SetBounds(0, 8, 600, 30);
      question.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      askBtn.Text = "Ask";
      askBtn.SetBounds(610, 6, 90, 34);
      askBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      askBtn.Click += async (s, e) => await Ask();
      // Enter asks the question; SuppressKeyPress stops the key from also reaching the text box.
      question.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await Ask(); } };
      askBar.Controls.AddRange(new Control[] { question, askBtn });
      // With an 800-pixel bar the box becomes 700 wide and the button sits at 710, ending flush at
      // 800.
      askBar.Resize += (s, e) => { question.Width = askBar.Width - 100; askBtn.Left = askBar.Width - 90; };
      ask.Controls.Add(chat);
      ask.Controls.Add(askBar);
      tabs.TabPages.Add(ask);

      // What shows when there is nothing to show.
      empty.Dock = DockStyle.Fill;
      empty.TextAlign = ContentAlignment.MiddleCenter;
      empty.ForeColor = Color.DimGray;
      empty.Font = Head;
      empty.Text = "No meetings yet.\n\nClick \"Record a meeting\" when it starts." +
                   "\nMurmur hears you and, on a call, the other side too.";

      right.Controls.Add(tabs);
      right.Controls.Add(header);
      Controls.Add(right);                   // docking order: the empty message fills the space...
      Controls.Add(empty);
      // Added last, so the side panel takes the left edge first; right and empty both fill the
      // rest, and Reload keeps exactly one of them visible.
      Controls.Add(side);
      ResumeLayout(false);

      // The store's event is static, so the handler is removed on close so it is not called for a
      // closed form.
      MeetingsStore.Changed += OnChanged;
      FormClosed += (s, e) => MeetingsStore.Changed -= OnChanged;
      Reload(null);
    }

    /// <summary>
    /// Every toolbar and dialog button comes from here: sized to its caption with a little padding,
    /// click handler attached.
    /// </summary>
    static Button Button(string text, EventHandler click) {
      var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
          Padding = new Padding(6, 2, 6, 2), UseVisualStyleBackColor = true };
      b.Click += click;
      return b;
    }

    /// <summary>
    /// Wraps one control in a padded white tab page.
    /// </summary>
    static TabPage Page(string text, Control c) {
      return new TabPage(text) { Padding = new Padding(8), BackColor = Color.White, Controls = { c } };
    }

    /// <summary>
    /// The store may raise Changed from another thread; BeginInvoke re-runs this on the UI thread,
    /// and a disposed form is ignored.
    /// </summary>
    void OnChanged() {
      if (IsDisposed) return;
      if (InvokeRequired) { BeginInvoke((Action)OnChanged); return; }
      // Keep what's open. The app writes meetings in the background and this form may
      // show an older copy until reopened.
      Reload(Current?.Id);
    }

    /// <summary>
    /// Clears and refills the list from the store, then selects selectId, or the first meeting if
    /// that id is null or gone, for example after a delete.
    /// </summary>
    public void Reload(string selectId) {
      list.BeginUpdate();
      list.Items.Clear();
      foreach (var m in MeetingsStore.All) list.Items.Add(m);
      list.EndUpdate();
      // The index is looked up in the store's list, which matches the ListBox because the items
      // were just added in that order.
      var i = MeetingsStore.All.FindIndex(m => m.Id == selectId);
      if (i < 0 && list.Items.Count > 0) i = 0;
      // Selecting raises SelectedIndexChanged, which shows the meeting; the explicit ShowMeeting
      // call below covers an empty list and any case where no event fires.
      if (i >= 0) list.SelectedIndex = i;
      empty.Visible = list.Items.Count == 0;
      right.Visible = list.Items.Count > 0;
      ShowMeeting();
    }

    /// <summary>
    /// Maps a status to a short label for the side list; "ready" and any unknown status give an
    /// empty string, so nothing is appended.
    /// </summary>
    static string StatusText(Meeting m) {
      switch (m.Status) {
        case "recording": return "Recording";
        case "transcribing": return "Writing up...";
        case "failed": return "Not written up";
        case "stopped": return "Waiting to be written up";
        default: return "";
      }
    }

    /// <summary>
    /// Draws one row of the side list: background by selection, the title, then date, length and
    /// status on a smaller second line.
    /// </summary>
    void DrawItem(object sender, DrawItemEventArgs e) {
      // The list asks for index -1 when it has no items.
      if (e.Index < 0) return;
      var m = (Meeting)list.Items[e.Index];
      using (var back = new SolidBrush((e.State & DrawItemState.Selected) != 0
          ? Color.FromArgb(222, 218, 255) : list.BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
      var r = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 6, e.Bounds.Width - 16, Bold.Height + 2);
      TextRenderer.DrawText(e.Graphics, m.DisplayTitle, Bold, r, Color.FromArgb(26, 20, 82),
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
      var details = m.CreatedAt.ToString("ddd d MMM, HH:mm", GB) + "  ·  " + Meeting.Clock(m.Seconds) +
                    (StatusText(m).Length > 0 ? "  ·  " + StatusText(m) : "");
      TextRenderer.DrawText(e.Graphics, details, Small,
          new Rectangle(r.X, r.Bottom + 2, r.Width, Small.Height + 2),
          m.Status == "ready" ? Color.DimGray : Color.Firebrick,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    void ShowMeeting() {
      var m = Current;
      if (m == null) return;
      title.Text = m.DisplayTitle;
      sub.Text = m.CreatedAt.ToString("dddd d MMMM yyyy, HH:mm", GB) + "  ·  " + Meeting.Clock(m.Seconds)
          + (string.IsNullOrEmpty(m.Client) ? "" : "  ·  about " + m.Client)
          + (m.CallSound ? "  ·  with call sound" : "");
      // A stopped or failed meeting with its audio kept can still be written up.
      bool hasRec = (m.Status == "stopped" || m.Status == "failed") && m.HasAudio;
      // The status line prefers transcribing, then recording, then any stored error, then the hint
      // for an unwritten recording.
      status.Text = m.Status == "transcribing" ? "Writing it up. This takes about a minute for each 10 minutes recorded."
          : m.Status == "recording" ? "Recording now."
          : m.Error ?? (hasRec ? "This recording has not been written up yet." : "");
      status.ForeColor = m.Error != null ? Color.Firebrick : Color.DimGray;
      // Also offered for a ready meeting that carries an error, as long as its audio is there.
      writeUp.Visible = hasRec || (m.Status == "ready" && m.Error != null && m.HasAudio);
      // Notes tools need a ready meeting with at least one transcript line; Delete and Rename need
      // only that no job is running; writeUp is handled on its own.
      bool ready = m.Status == "ready" && m.Lines.Count > 0;
      foreach (Control c in tools.Controls)
        if (c != writeUp && c.Text != "Delete" && c.Text != "Rename") c.Enabled = ready && !busy;
        else if (c != writeUp) c.Enabled = !busy;
      writeUp.Enabled = !busy && m.Status != "recording" && m.Status != "transcribing";
      // A meeting with no style counts as "auto"; if that id is not among the styles, the first
      // style is chosen.
      styleBox.SelectedItem = styleBox.Items.Cast<Choice>().FirstOrDefault(c => c.Id == (m.Style ?? "auto"))
                              ?? (styleBox.Items.Count > 0 ? styleBox.Items[0] : null);
      askBtn.Enabled = question.Enabled = ready && !busy;

      RenderNotes(m);
      RenderTranscript(m);
      RenderChat(m);
      // The list is rebuilt for each meeting; when empty it holds a plain string, which
      // OpenThing's cast turns into null, so opening it does nothing.
      things.Items.Clear();
      foreach (var ev in m.Events) things.Items.Add(new Thing { Event = ev });
      foreach (var em in m.Emails) things.Items.Add(new Thing { Email = em });
      if (things.Items.Count == 0)
        things.Items.Add("Nothing with a date or an email to send.");
    }

    /// <summary>
    /// Puts the caret at the end with an empty selection, so the font and colour set here apply to
    /// the text appended next.
    /// </summary>
    static void Add(RichTextBox r, string text, Font f, Color? c = null) {
      r.SelectionStart = r.TextLength;
      r.SelectionLength = 0;
      r.SelectionFont = f;
      r.SelectionColor = c ?? Color.FromArgb(29, 29, 31);
      r.AppendText(text);
    }

    void RenderNotes(Meeting m) {
      notes.Clear();
      // A meeting with a transcript but no sections gets a hint instead of a blank tab.
      if (m.Status == "ready" && m.Lines.Count > 0 && m.Sections(true).Count == 0)
        Add(notes, "The notes are not written yet. Click Redo notes.\n", Body, Color.DimGray);
      foreach (var sec in m.Sections(true)) {
        Add(notes, sec.Item1 + "\n", Head, Color.FromArgb(26, 20, 82));
        foreach (var line in sec.Item2)
          Add(notes, (line.StartsWith("- ") ? "•  " + line.Substring(2) : line) + "\n", Body);
        Add(notes, "\n", Small);
      }
      notes.SelectionStart = 0;
    }

    void RenderTranscript(Meeting m) {
      transcript.Clear();
      if (m.Lines.Count == 0) { Add(transcript, "No transcript yet.", Body, Color.DimGray); return; }
      // Speakers are coloured by their place in the speaker list, wrapping after five, so a sixth
      // speaker shares the first one's colour.
      var colours = new[] { Color.FromArgb(92, 77, 245), Color.FromArgb(0, 128, 96), Color.FromArgb(190, 80, 0), Color.FromArgb(160, 40, 120), Color.FromArgb(30, 110, 180) };
      var speakers = m.Speakers;
      foreach (var line in m.Lines) {
        // A speaker missing from the list has index -1 and is clamped to the first colour.
        int si = Math.Max(0, speakers.IndexOf(line.Speaker));
        Add(transcript, m.Name(line.Speaker), Bold, colours[si % colours.Length]);
        Add(transcript, "  " + Meeting.Clock(line.Start) + "\n", Small, Color.Gray);
        // The line's position picks the matching translated line; the count check below keeps the
        // two lists aligned.
        var idx = m.Lines.IndexOf(line);
        bool usingTranslation = !showOriginal && m.TranslatedLines != null
                                && m.TranslatedLines.Count == m.Lines.Count;
        Add(transcript, (usingTranslation ? m.TranslatedLines[idx] : line.Text) + "\n\n", Body);
      }
      transcript.SelectionStart = 0;
    }

    void RenderChat(Meeting m) {
      chat.Clear();
      // An empty chat shows example questions instead.
      if (m.Chat.Count == 0)
        Add(chat, "Ask anything about this meeting, for example:\n" +
          "•  What did they say about the price?\n•  What do I need to do next?\n" +
          "•  Write a WhatsApp to Sam with the next steps.\n", Body, Color.DimGray);
      foreach (var turn in m.Chat) {
        Add(chat, turn.Question + "\n", Bold, Color.FromArgb(92, 77, 245));
        Add(chat, turn.Answer + "\n\n", Body);
      }
      // Scrolls to the end so the newest answer is the one in view.
      chat.SelectionStart = chat.TextLength;
      chat.ScrollToCaret();
    }

    /// <summary>
    /// Builds the HTML for the clipboard: title and date, then each section as a bulleted list if
    /// every line starts "- ", or else one paragraph per line.
    /// </summary>
    static string NotesHtml(Meeting m) {
      var html = "<p><b style=\"font-size:18px\">" + Esc(m.DisplayTitle) + "</b><br>"
                 + Esc(m.CreatedAt.ToString("d MMMM yyyy, HH:mm", GB)) + "</p>";
      foreach (var sec in m.Sections(true)) {
        html += "<p style=\"margin:16px 0 4px 0\"><b>" + Esc(sec.Item1) + "</b></p>";
        var lines = sec.Item2.Where(l => l.StartsWith("- ")).ToList();
        // For example, a section of three lines with two bullets fails this test, and all three
        // are written as paragraphs with their dashes kept.
        if (lines.Count == sec.Item2.Count)
          html += "<ul style=\"margin-top:0\">" + string.Concat(lines.Select(
                    l => "<li>" + Esc(l.Substring(2)) + "</li>")) + "</ul>";
        else
          html += string.Concat(sec.Item2.Select(l => "<p style=\"margin-top:0\">" + Esc(l) + "</p>"));
      }
      return "<html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;line-height:1.5\">"
             + html + "</body></html>";
    }

    /// <summary>
    /// Escapes &amp; first so the ampersands of the entities added after it are not escaped again;
    /// null becomes an empty string.
    /// </summary>
    internal static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }

    // One place that runs anything long: disables the buttons, shows what is happening,
    // and keeps the window usable underneath.
    async Task Run(string working, Func<Task> job, bool refresh = false) {
      // Needs a selected meeting and no running job; the id is taken before awaiting because the
      // selection can change while the job runs.
      if (busy || Current == null) return;
      busy = true;
      var id = Current.Id;
      UseWaitCursor = true;
      status.ForeColor = Color.DimGray;
      status.Text = working;
      // Disables every tool including writeUp; the Reload at the end lets ShowMeeting enable them
      // again.
      foreach (Control c in tools.Controls) c.Enabled = false;
      try {
        await job();
      } catch (Exception ex) {
        Log.Write("meetings action: " + ex.GetType().Name + " " + ex.Message);
        // Only FriendlyException messages reach the user as they are; others get a generic line
        // and go to the log by type and message.
        MessageBox.Show(this, ex is FriendlyException ? ex.Message
            : "That didn't work. Please try again in a moment.", "Murmur",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
      } finally {
        // Cleared before Reload so ShowMeeting enables the buttons again.
        busy = false;
        if (!IsDisposed) {
          UseWaitCursor = false;
          // Keep what was done rather than losing it when the list is rebuilt.
          var done = MeetingsStore.Get(id);
          if (done != null) MeetingsStore.Save(done);
          Reload(id);
        }
      }
    }

    /// <summary>
    /// The chosen style is written onto the meeting before the job, so Summarise uses it and Run's
    /// closing save keeps it.
    /// </summary>
    async Task RedoNotes() {
      var m = Current;
      if (m == null) return;
      m.Style = (styleBox.SelectedItem as Choice)?.Id ?? "auto";
      await Run("Writing the notes again...", async () => { m.Error = null; await MeetingAI.Summarise(m); });
    }

    // Ask about the open meeting. The answer is kept with it.
    async Task Ask() {
      var m = Current;
      var q = question.Text.Trim();
      // Checked here as well as in Run, since the lines below are appended first and Run would
      // otherwise return silently, leaving "Thinking..." on screen.
      if (m == null || q.Length == 0 || busy) return;
      question.Text = "";
      // These lines are provisional; the Reload after Run redraws the chat from the meeting's
      // stored turns.
      Add(chat, q + "\n", Bold, Color.FromArgb(92, 77, 245));
      Add(chat, "Thinking...\n", Body, Color.Gray);
      await Run("Thinking...", async () => {
        var answer = await MeetingAI.Ask(m, q);
        m.Chat.Add(new ChatTurn { Question = q, Answer = answer });
      });
      // Index 3 is the Ask tab, the fourth page added.
      tabs.SelectedIndex = 3;
    }

    // Ask across every meeting Murmur has notes for. Nothing is saved to any of them.
    void AskAll() {
      // Prompt returns null on Cancel; a blank question also stops here.
      var q = Prompt("Ask all my meetings", "What would you like to know? For example: What did I promise Sam?", "");
      if (string.IsNullOrWhiteSpace(q)) return;
      // A modal wait window rather than ShowDialog being blocked - the caller needs the
      // UI thread free and the result needs showing on return.
      var wait = new Form {
        Text = "Murmur", Size = new Size(360, 120), StartPosition = FormStartPosition.CenterParent,
        FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false,
      };
      wait.Controls.Add(new Label { Text = "Reading your meetings...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
      // Shown fires once the wait window is up, so the question runs while it is visible; closing
      // it ends ShowDialog below.
      wait.Shown += async (s, e) => {
        string answer;
        try { answer = await MeetingAI.AskAll(q.Trim()); }
        catch (Exception ex) { answer = ex is FriendlyException ? ex.Message : "That didn't work. Please try again in a moment."; }
        wait.Close();
        // The answer window is modeless and owned by this form.
        ShowText("Answer", q.Trim() + "\n\n" + answer, null);
      };
      wait.ShowDialog(this);
      // A closed dialog is hidden, not disposed.
      wait.Dispose();
    }

    void Rename() {
      var m = Current;
      if (m == null) return;
      // Starts from the current title; Cancel returns null and nothing changes.
      var name = Prompt("Rename", "Meeting name:", m.DisplayTitle);
      if (name == null) return;
      m.Title = name.Trim();
      MeetingsStore.Save(m);
    }

    // Give real names to the masked speakers. The suggestion is only ever a guess, so it
    // is shown and left in the box to be changed rather than trusted.
    void EditNames() {
      var m = Current;
      if (m == null || m.Speakers.Count == 0) return;
      using (var win = new Form {
               Text = "Who is speaking?", FormBorderStyle = FormBorderStyle.FixedDialog,
               MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
               Font = Body, AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi,
             }) {
        // Pairs each speaker id with its text box, to read the names back once the dialog closes.
        var boxes = new System.Collections.Generic.List<(string id, TextBox box)>();
        int y = 14;
        win.Controls.Add(new Label { Text = "Give each voice a name. Suggestions came from the conversation: check them.",
          Bounds = new Rectangle(14, y, 520, 24) });
        y += 34;
        foreach (var id in m.Speakers) {
          // The speaker's first transcript line reminds the user which voice this is, cut to 60
          // characters plus "...".
          var said = m.Lines.First(l => l.Speaker == id).Text;
          if (said.Length > 60) said = said.Substring(0, 60) + "...";
          win.Controls.Add(new Label { Text = Meeting.Number(id) + ": \"" + said + "\"",
            ForeColor = Color.DimGray, Bounds = new Rectangle(14, y, 520, 22) });
          // A saved name comes first, then the suggestion, then an empty box.
          string current = m.Names.TryGetValue(id, out var n) ? n
                         : (m.Suggested.TryGetValue(id, out var s) ? s : "");
          var box = new TextBox { Text = current, Bounds = new Rectangle(14, y + 24, 300, 28) };
          win.Controls.Add(box);
          boxes.Add((id, box));
          // Each speaker takes 64 pixels; with three speakers y ends at 240 and the window is 550
          // by 292.
          y += 64;
        }
        var ok = new Button { Text = "Save", DialogResult = DialogResult.OK, Bounds = new Rectangle(434, y + 4, 100, 34) };
        win.Controls.Add(ok);
        win.AcceptButton = ok;
        win.ClientSize = new Size(550, y + 52);
        // Closing without Save leaves both names and suggestions as they were.
        if (win.ShowDialog(this) != DialogResult.OK) return;
        foreach (var (id, box) in boxes) {
          var name = box.Text.Trim();
          // An emptied box removes the name rather than saving an empty one.
          if (name.Length > 0) m.Names[id] = name; else m.Names.Remove(id);
          m.Suggested.Remove(id);       // a person has now decided
        }
        MeetingsStore.Save(m);
      }
    }

    void SaveWord() {
      var m = Current;
      if (m == null) return;
      // Offers the meeting's FileName in the Documents folder.
      using (var dlg = new SaveFileDialog {
               FileName = m.FileName + ".docx", Filter = "Word document|*.docx",
               InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
             }) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { Docs.SaveWord(m, dlg.FileName); Toast("Saved."); }
        catch (Exception ex) { Log.Write("word: " + ex.Message); MessageBox.Show(this, "Murmur couldn't save that file. Is it open in Word?", "Murmur"); }
      }
    }

    void Delete() {
      var m = Current;
      // Refused while the meeting records, transcribes or a job runs; the dialog defaults to No.
      if (m == null || m.Status == "recording" || m.Status == "transcribing" || busy) return;
      if (MessageBox.Show(this, "Delete \"" + m.DisplayTitle + "\", its notes and its recording?" +
            " This can't be undone.", "Murmur", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      MeetingsStore.Delete(m);
    }

    async Task Handover() {
      var m = Current;
      if (m == null) return;
      // The Id here is the language's English name, with English as the fallback.
      var lang = (langBox.SelectedItem as Choice)?.Id ?? "English";
      // Set inside the job; it stays null if the job failed or Run returned early, and then
      // nothing is copied or shown.
      Handover h = null;
      await Run("Writing the handover email...", async () => { h = await MeetingAI.MakeHandover(m, lang); });
      if (h == null) return;
      // Copied before the window opens, as the window's own label says.
      Docs.CopyHtml(h.Html, h.PlainText);
      ShowText(h.Subject, "Subject: " + h.Subject + "\n\n" + h.PlainText, h);
    }

    // A date or an email from the meeting, opened ready to use rather than left as text
    // to go and copy by hand - which is where it stops being net time saved. The calendar
    // is not written to until the person themselves presses Save there.
    async Task OpenThing() {
      var m = Current;
      var thing = things.SelectedItem as Thing;
      if (thing == null || m == null) return;
      // A date opens its calendar link if it has one; one without a link does nothing.
      if (thing.Event != null) {
        if (thing.Event.CalendarUrl != null) SignInForm.Open(thing.Event.CalendarUrl);
        return;
      }
      // An email draft is written once and kept on the email, so later opens reuse it; after a
      // failed job Draft stays null and nothing is shown.
      if (thing.Email.Draft == null)
        await Run("Writing the email...", () => MeetingAI.Draft(thing.Email, m));
      if (thing.Email.Draft != null)
        ShowText(thing.Email.Subject ?? "Email", "Subject: " + thing.Email.Subject + "\n\n" + thing.Email.Draft, null);
    }

    /// <summary>
    /// Reuses the status line in green; the next ShowMeeting or Run overwrites it.
    /// </summary>
    void Toast(string text) {
      status.ForeColor = Color.SeaGreen;
      status.Text = text;
    }

    /// <summary>
    /// Small modal text prompt: returns the box text on OK or Enter, and null on Cancel, Escape or
    /// closing the window.
    /// </summary>
    string Prompt(string caption, string label, string initial) {
      using (var f = new Form {
               Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
               MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = Body,
               ClientSize = new Size(560, 140), AutoScaleDimensions = new SizeF(96f, 96f),
               AutoScaleMode = AutoScaleMode.Dpi,
             }) {
        var l = new Label { Text = label, Bounds = new Rectangle(14, 14, 530, 24) };
        var box = new TextBox { Text = initial, Bounds = new Rectangle(14, 44, 530, 28) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(334, 90, 100, 34) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(444, 90, 100, 34) };
        f.Controls.AddRange(new Control[] { l, box, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
      }
    }

    /// <summary>
    /// Modeless and owned by this form, so it is not wrapped in using; Close ends it.
    /// </summary>
    void ShowText(string caption, string text, Handover h) {
      var win = new Form {
        Text = caption, StartPosition = FormStartPosition.CenterParent, Font = Body,
        ClientSize = new Size(720, 560), Icon = Program.AppIcon,
        AutoScaleDimensions = new SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi,
      };
      var box = new RichTextBox {
        Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None,
        BackColor = Color.White, Text = text.Replace("\n", Environment.NewLine), Font = Body,
      };
      // Right-to-left flow, so the first button added, Close, sits at the right edge.
      var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
      bar.Controls.Add(Button("Close", (s, e) => win.Close()));
      bar.Controls.Add(Button("Copy", (s, e) => {
        if (h != null) Docs.CopyHtml(h.Html, h.PlainText);
        else Clipboard.SetDataObject(text, true, 10, 50);
        win.Text = caption + "  (copied)";
      }));
      if (h != null) {
        bar.Controls.Add(Button("Open in email app", (s, e) => {
          // Opens the file WriteEml returns with whatever program the shell associates with it.
          try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(h.WriteEml()) { UseShellExecute = true }); }
          catch (Exception ex) { Log.Write("eml: " + ex.Message); MessageBox.Show(win, "No email app opened. The email is copied: paste it into Gmail or Outlook.", "Murmur"); }
        }));
        bar.Controls.Add(new Label { Text = "Copied, with formatting: paste it into Gmail or Outlook.",
          AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(0, 8, 12, 0) });
      }
      var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
      pad.Controls.Add(box);
      win.Controls.Add(pad);
      win.Controls.Add(bar);
      win.Show(this);
    }

    /// <summary>
    /// One entry in the dates and emails list: Event is read first, so an entry is shown as an
    /// email only when Event is null.
    /// </summary>
    sealed class Thing {
      public MeetingEvent Event;
      public MeetingEmail Email;
      public override string ToString() {
        return Event != null
            ? "📅  " + Event.Title + ": " + Event.When
            : "✉  Email to " + (string.IsNullOrEmpty(Email.To) ? "someone" : Email.To) + ": " + Email.About
              + (Email.Draft != null ? "  (written)" : "");
      }
    }

    // Languages the handover can be written into.
    static readonly (string, string)[] HandoverLanguages = new[] {
      ("English", "English"), ("Spanish", "Spanish"), ("French", "French"), ("German", "German"),
      ("Dutch", "Dutch"), ("Italian", "Italian"), ("Portuguese", "Portuguese"), ("Russian", "Russian"),
    };
  }
}

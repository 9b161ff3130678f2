/*
 * Main window of a local companion that records a game's scoreboard statistics in three ways. It
 * polls every 3 s for the game process to open and close observed sessions. It imports screenshots
 * into a hash-named evidence folder, reads their text with a PowerShell script, and saves match
 * records only after the user reviews them. Live tracking captures the game window through one
 * LivePipe about every 100 ms and hands cropped regions to a second LivePipe for recognition. A
 * scoreboard snapshot is stored only after StableReading accepts it. Optional sync queues accepted
 * snapshots, and feed candidates if allowed, as JSON records and posts them in batches of up to 25
 * to a paired site. Three WinForms timers drive all of this; generation counters discard async
 * replies that arrive after a stop, and busy flags keep one import, capture, recognition and
 * upload running at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Recon
{
    /// <summary>
    /// The busy flags are plain bools because the timer ticks and await continuations that read and
    /// set them run on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Holds settings, evidence, matches and sessions in Data; almost every action ends with
        /// store.Save() so edits persist at once.
        /// </summary>
        readonly Store store;
        /// <summary>
        /// Keyed by the exact sidebar caption; ShowPage and each Build method look pages up by that
        /// string, so a caption change must be made in both places.
        /// </summary>
        readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        readonly Panel content = new Panel();
        Label topStatus, dashSummary, dashDetails, reviewMessage, storageLabel;
        TextBox nick, folder, ocrText, notes, matchLabel, map, server, kills, deaths, assists, score, revives;
        ComboBox serverType, result, updateTarget;
        CheckBox consent, autoOcr, reviewed, partial;
        ListView queue, history, sessions;
        PictureBox preview;
        NotifyIcon tray;
        Button armButton;
        Timer timer;
        /// <summary>
        /// armed means session and screenshot monitoring is on; busy guards the single screenshot
        /// import or text read; game is the result of the latest process check; closing stops UI
        /// work once the form is shutting down; refreshingQueue mutes the queue's selection event
        /// while it is rebuilt.
        /// </summary>
        bool armed, busy, game, closing, refreshingQueue;
        /// <summary>
        /// currentSession is empty while no session is open; selectedId is the evidence shown in
        /// Review queue; editingId is the match being edited, or empty for a new one.
        /// </summary>
        string currentSession = "", editingId = "", selectedId = "";
        /// <summary>
        /// Only files written at or after scanAfter are picked up, so screenshots older than arming
        /// or a folder change are ignored; lastSave limits periodic saves to one per 30 s.
        /// </summary>
        DateTime scanAfter = DateTime.UtcNow, lastSave = DateTime.MinValue;
        /// <summary>
        /// Maps a screenshot path to the write time last queued, so a file is queued again only if
        /// it is rewritten; paths compare case-insensitively as on Windows.
        /// </summary>
        readonly Dictionary<string, DateTime> observed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths whose automatic import threw; they are skipped until arming or a folder change
        /// clears the set, so a bad file is not retried every tick.
        /// </summary>
        readonly HashSet<string> rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// FIFO of screenshot paths awaiting automatic import; Tick takes one path per tick.
        /// </summary>
        readonly List<string> pending = new List<string>();
        bool playMode;
        /// <summary>
        /// Consecutive ticks with no game process while a session is open; at two (about 6 s) the
        /// session is ended.
        /// </summary>
        int lostCount;
        static readonly Color Bg = Color.FromArgb(15, 19, 25), Card = Color.FromArgb(24, 30, 39), Line = Color.FromArgb(46, 55, 69), Ink = Color.FromArgb(235, 241, 247), Muted = Color.FromArgb(155, 171, 190), Accent = Color.FromArgb(244, 159, 61);

        /// <summary>
        /// Live snapshots, feed candidates and reading-area config, loaded from and saved to
        /// live-data.json by BuildLive and SaveLive.
        /// </summary>
        LiveData live = new LiveData();
        LivePipe livePipe;
        /// <summary>
        /// liveRequested is the user's start/stop choice; liveBusy keeps one capture request in
        /// flight; liveClosing suppresses UI updates during shutdown; freezePreview stops replacing
        /// the preview image.
        /// </summary>
        bool liveRequested, liveBusy, liveClosing, freezePreview;
        /// <summary>
        /// generation is incremented on every stop or window loss; async capture and recognition
        /// code captures it as a token and drops its result when the token no longer matches.
        /// failures counts consecutive capture errors, and three stop tracking.
        /// </summary>
        int generation, failures;
        /// <summary>
        /// freezeAt stays at MaxValue until a freeze is scheduled; nextBoard spaces scoreboard
        /// reads at least 900 ms apart.
        /// </summary>
        DateTime freezeAt = DateTime.MaxValue, nextBoard = DateTime.MinValue, lastCapture = DateTime.MinValue;
        /// <summary>
        /// block groups snapshots and feed candidates; blockSession is the session it was opened
        /// in; latestKey is the key of the last stored snapshot, so an unchanged reading is not
        /// stored twice.
        /// </summary>
        string livePath, block = "", blockSession = "", latestKey = "", liveState = "Stopped. No window is being captured.";
        StableReading stable = new StableReading();
        FeedDeduper deduper = new FeedDeduper();
        FeedTrackSet feedTracks = new FeedTrackSet();
        Timer liveTimer;
        PictureBox livePreview;
        Label liveStatus, liveTotals, feedTotals;
        TextBox liveName, liveDebug;
        CheckBox liveConsent, feedEnabled;
        NumericUpDown interval;
        ListView liveHistory, liveEvents;
        Bitmap lastPreview;
        Button liveStart;
        /// <summary>
        /// Window handle of the game as returned by LiveNative.FindGameWindow; zero means no window
        /// is known and capture is idle.
        /// </summary>
        long liveWindow;
        Stopwatch timing = new Stopwatch();
        LivePipe recognitionPipe;
        /// <summary>
        /// boardVisible is true while the latest recognition saw the scoreboard; feed entries are
        /// not turned into events then.
        /// </summary>
        bool recognitionBusy, boardVisible;
        /// <summary>
        /// nextCapture spaces captures 100 ms apart, nextRead spaces recognitions by the configured
        /// interval, nextWindowCheck re-finds the window every 750 ms, and metricStart with
        /// metricFrames yields the capture rate over windows of at least 2 s.
        /// </summary>
        DateTime nextCapture = DateTime.MinValue, nextRead = DateTime.MinValue, metricStart = DateTime.UtcNow, nextWindowCheck = DateTime.MinValue;
        int metricFrames, capturePid, recognitionFailures;
        double captureFps;
        long captureMilliseconds, recognitionMilliseconds;
        string recognitionState = "Waiting for text recognition.";
        string lastBoardText = "", lastFeedText = "";

        /// <summary>
        /// Pairing, opt-in flags and the pending upload queue; persisted through
        /// SyncProtection.Write after every change.
        /// </summary>
        WebsiteSyncState website = new WebsiteSyncState();
        string syncPath, syncMessage = "Not connected. All records remain local.";
        SyncTransport syncTransport;
        Timer syncTimer;
        /// <summary>
        /// Ids the site has acknowledged, mirrored in website.Acknowledged, so QueueForSync never
        /// queues them again.
        /// </summary>
        readonly HashSet<string> syncAck = new HashSet<string>();
        bool syncBusy;
        /// <summary>
        /// syncGeneration is incremented by pairing, saving, disconnecting and closing so an upload
        /// reply that returns afterwards is ignored; syncFailures sets the retry backoff.
        /// </summary>
        int syncGeneration, syncFailures;
        DateTime nextSync = DateTime.MinValue;
        CheckBox syncEnabled, syncFeed;
        TextBox pairingCode;
        Label syncStatus, connectionInfo;

        /// <summary>
        /// Combo item for an existing match; ToString supplies the shown text and Id links back to
        /// the record, while the plain string "New match" stays at index 0.
        /// </summary>
        class MatchChoice { public string Id, Label; public MatchChoice(MatchRecord m) { Id = m.Id; Label = Util.When(m.RecordedUtc) + " | " + m.Label; } public override string ToString() { return Label; } }

        public MainForm(Store s, bool play)
        {
            store = s; playMode = play;
            Text = "WARDOGS RECON Companion | Companion 0.3.0";
            Size = new Size(1320, 850); MinimumSize = new Size(1100, 730); StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg; ForeColor = Ink; Font = new Font("Segoe UI", 10);
            Icon = System.Drawing.SystemIcons.Application;
            AutoScaleMode = AutoScaleMode.Dpi;
            // BuildUI has to run before RefreshAll, because RefreshHistory and RefreshSessions use
            // their list controls without a null check.
            BuildUI();
            RefreshAll();
            // Monitoring tick every 3 s; the session and screenshot logic in Tick relies on this
            // spacing for its two-miss rule.
            timer = new Timer { Interval = 3000 };
            timer.Tick += delegate { Tick(); };
            timer.Start();
            FormClosing += OnClosing;
            // Deferred to Shown so the recovery notice and first-launch prompts have a visible
            // owner window.
            Shown += delegate
            {
                if (!string.IsNullOrEmpty(store.RecoveryWarning)) MessageBox.Show(this, store.RecoveryWarning, "Recovery notice");
                // In play mode a missing saved consent sends the user to Settings; otherwise
                // monitoring is armed and the game is started through Safe, which itself starts
                // live tracking first.
                if (playMode)
                {
                    if (!store.Data.Settings.Consent)
                    {
                        ShowPage("Settings");
                        MessageBox.Show(this, "Review the test notice, enter your player name, save settings, then click Arm tracker and Play WARDOGS.", "First launch");
                    }
                    else { Arm(); Safe(LaunchGame); }
                }
                // Runs one check at once so the status line reflects the game state without
                // waiting for the first 3 s tick.
                Tick();
            };
        }

        /// <summary>
        /// Layout helpers place each control at absolute coordinates on the given parent and add it
        /// there; Box and Select put a caption label at y and the input 24 px below it.
        /// </summary>
        Label LabelAt(Control p, string text, int x, int y, int w, int h, int size = 10, Color? color = null)
        { var l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color ?? Ink, Font = new Font("Segoe UI", size) }; p.Controls.Add(l); return l; }
        /// <summary>
        /// Every click runs through Safe, so validation code in handlers can simply throw
        /// InvalidOperationException and the user sees its message in a warning box.
        /// </summary>
        Button Btn(Control p, string text, int x, int y, int w, Action action, bool primary = false)
        { var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 36), BackColor = primary ? Accent : Card, ForeColor = primary ? Bg : Ink, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, TabStop = true }; b.FlatAppearance.BorderColor = Line; b.Click += delegate { Safe(action); }; p.Controls.Add(b); return b; }
        TextBox Box(Control p, string caption, int x, int y, int w = 190)
        { LabelAt(p, caption, x, y, w, 22, 9, Muted); var t = new TextBox { Location = new Point(x, y + 24), Size = new Size(w, 28), BackColor = Bg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle }; p.Controls.Add(t); return t; }
        /// <summary>
        /// DropDownList with index 0 chosen means SelectedItem is never null while items exist;
        /// serverType and result always start at "Unknown".
        /// </summary>
        ComboBox Select(Control p, string caption, int x, int y, int w, string[] items)
        { LabelAt(p, caption, x, y, w, 22, 9, Muted); var c = new ComboBox { Location = new Point(x, y + 24), Size = new Size(w, 28), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Bg, ForeColor = Ink, FlatStyle = FlatStyle.Flat }; c.Items.AddRange(items); c.SelectedIndex = 0; p.Controls.Add(c); return c; }
        CheckBox Check(Control p, string text, int x, int y, int w)
        { var c = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(w, 42), ForeColor = Ink }; p.Controls.Add(c); return c; }
        ListView List(Control p, int x, int y, int w, int h, string[] cols, int[] widths)
        { var l = new ListView { Location = new Point(x, y), Size = new Size(w, h), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BackColor = Card, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle }; for (int i = 0; i < cols.Length; i++) l.Columns.Add(cols[i], widths[i]); p.Controls.Add(l); return l; }
        /// <summary>
        /// The full exception text goes to the log while the user sees only its message; no box is
        /// shown once closing is set.
        /// </summary>
        void Safe(Action a)
        { try { a(); } catch (Exception ex) { store.Log(ex.ToString()); if (!closing) MessageBox.Show(this, ex.Message, "RECON could not complete that action", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }

        void BuildUI()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Card };
            Controls.Add(top);
            LabelAt(top, "WARDOGS  /  RECON", 24, 12, 420, 32, 20);
            LabelAt(top, "COMPANION  0.3.0     VISUAL TRACKING", 26, 47, 450, 20, 9, Muted);
            topStatus = LabelAt(top, "Starting local helper", 520, 26, 670, 32, 11, Accent);
            topStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var menu = new Panel { Dock = DockStyle.Left, Width = 188, BackColor = Card };
            // Docked controls lay out from the back of the z-order forward, so the Fill-docked
            // content panel has to end up in front of the top bar and menu.
            Controls.Add(menu); menu.BringToFront();
            string[] names = { "Live tracking", "Dashboard", "Review queue", "Match history", "Sessions", "Settings", "Website sync" };
            int y = 20;
            // Each button captures its own copy of the page name; seven buttons at 48 px steps
            // from y=20 end before the Start live button at y=376.
            foreach (string n in names) { string copy = n; Btn(menu, n, 12, y, 164, () => ShowPage(copy), primary: false); y += 48; }
            armButton = Btn(menu, "Start live", 12, 376, 164, ToggleArm, primary: true);
            Btn(menu, "Play WARDOGS", 12, 421, 164, LaunchGame, false);
            Btn(menu, "Hide to tray", 12, 462, 164, delegate { Hide(); }, false);
            Btn(menu, "Exit companion", 12, 510, 164, delegate { Close(); }, false);
            LabelAt(menu, "LOCAL CAPTURE\nOptional website sync\nNo game modifications", 18, 565, 156, 116, 9, Muted);

            content.Dock = DockStyle.Fill; content.Padding = new Padding(22); Controls.Add(content); content.BringToFront();
            // Final z-order: top bar at the back, then menu, then content, so the top bar spans
            // the width, the menu takes the left below it, and content fills the rest.
            top.BringToFront(); menu.BringToFront(); content.BringToFront();
            // One Fill-docked, scrollable panel per page, all stacked in content; ShowPage toggles
            // their visibility.
            foreach (string n in names)
            {
                var p = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
                content.Controls.Add(p); pages[n] = p;
            }
            // The page builders fetch their panels from pages, so they must follow the loop above;
            // BuildLive and BuildWebsiteSync throw if their saved files are unreadable, which
            // stops the form from being built.
            BuildDashboard(); BuildReview(); BuildHistory(); BuildSessions(); BuildSettings(); BuildLive(); BuildWebsiteSync();
            ShowPage("Live tracking");

            // The tray icon stays available while the window is hidden; its menu and double-click
            // restore the window.
            tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "WARDOGS RECON: local helper", Visible = true };
            var menuTray = new ContextMenuStrip();
            menuTray.Items.Add("Open RECON", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            menuTray.Items.Add("Arm / pause", null, delegate { Safe(ToggleArm); });
            menuTray.Items.Add("Exit", null, delegate { Close(); });
            tray.ContextMenuStrip = menuTray;
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
        }
        /// <summary>
        /// Hides every page but the named one; showing Settings also recomputes the storage line,
        /// which can change after imports.
        /// </summary>
        void ShowPage(string name) { foreach (var kv in pages) kv.Value.Visible = kv.Key == name; pages[name].BringToFront(); if (name == "Settings") RefreshSettingsStatus(); }

        void BuildDashboard()
        {
            var p = pages["Dashboard"];
            LabelAt(p, "Your games. Your records.", 0, 0, 850, 45, 25);
            LabelAt(p, "A local proof of concept, not an official stats API or a verified leaderboard.", 0, 49, 900, 28, 11, Muted);
            dashSummary = LabelAt(p, "", 0, 101, 950, 95, 20, Accent);
            dashDetails = LabelAt(p, "", 0, 209, 950, 135, 11);
            Btn(p, "Import screenshot", 0, 364, 188, () => ImportDialog(), true);
            Btn(p, "Review queue", 203, 364, 170, () => ShowPage("Review queue"));
            Btn(p, "Open data folder", 388, 364, 180, () => Process.Start(store.Root));
            LabelAt(p, "FIRST TEST", 0, 440, 900, 27, 13, Accent);
            LabelAt(p, "1. Open Settings, enter your exact in-game name, and accept the test notice.\n2. Arm the tracker. Keep this helper open, or hide it to the tray.\n3. For automatic reading, use the new Live tracking page. No screenshot hotkey is needed.\n4. Review the imported image and suggested stats. Save one record per match.\n5. Use Update existing match for another screenshot of that same match.", 0, 477, 950, 166, 11);
            LabelAt(p, "Offline test: import samples\\SAMPLE-scoreboard.png. Use player name RECON_TEST.\nSample results must not be treated as real gameplay. No records are preloaded.", 0, 655, 950, 62, 10, Muted);
        }
        void BuildReview()
        {
            var p = pages["Review queue"];
            LabelAt(p, "Review before counting", 0, 0, 1000, 43, 24);
            LabelAt(p, "Snapshots are never summed automatically. Unknown statistics stay blank.", 0, 46, 1000, 27, 10, Muted);
            Btn(p, "Import image", 0, 83, 150, () => ImportDialog(), true);
            Btn(p, "Read text", 161, 83, 135, () => ReadSelected());
            Btn(p, "Discard image", 307, 83, 150, () => Discard());
            Btn(p, "View full image", 468, 83, 160, () => ViewImage());
            // Each queue row's Tag holds the evidence Id used by LoadEvidence.
            queue = List(p, 0, 134, 255, 326, new[] { "Added", "State" }, new[] { 130, 120 });
            // Ignored while RefreshQueue rebuilds the list, so restoring a selection does not
            // reload the evidence and wipe values the user has typed.
            queue.SelectedIndexChanged += delegate { if (!refreshingQueue && queue.SelectedItems.Count > 0) LoadEvidence((string)queue.SelectedItems[0].Tag); };
            preview = new PictureBox { Location = new Point(271, 134), Size = new Size(685, 326), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Card, BorderStyle = BorderStyle.FixedSingle };
            p.Controls.Add(preview);
            reviewMessage = LabelAt(p, "Select an image, or import a saved screenshot.", 0, 474, 958, 65, 10, Accent);
            matchLabel = Box(p, "Match label", 0, 548, 300); map = Box(p, "Map (optional)", 316, 548, 200); server = Box(p, "Server name (optional)", 532, 548, 424);
            serverType = Select(p, "Server type (you confirm)", 0, 616, 190, new[] { "Unknown", "Official", "Community" });
            result = Select(p, "Outcome (you confirm)", 206, 616, 190, new[] { "Unknown", "Win", "Loss", "Draw", "Left early" });
            partial = Check(p, "Partial / left early / mid-match snapshot", 421, 633, 525);
            kills = Box(p, "Kills", 0, 686, 155); deaths = Box(p, "Deaths", 170, 686, 155); assists = Box(p, "Assists", 340, 686, 155); score = Box(p, "Score", 510, 686, 205); revives = Box(p, "Revives", 730, 686, 226);
            // Index 0 is the plain string "New match"; later items are MatchChoice objects, so
            // casting SelectedItem with "as" yields null for a new match.
            updateTarget = Select(p, "Save target (update the same match; never add its snapshots together)", 0, 757, 590, new[] { "New match" });
            Btn(p, "Apply update target", 610, 779, 200, () => LoadUpdateTarget());
            notes = Box(p, "Notes (optional)", 0, 830, 956);
            reviewed = Check(p, "I checked my player row, values, outcome, and whether this is the same match as an existing record.", 0, 899, 950);
            Btn(p, "Save reviewed match", 0, 955, 220, () => SaveMatch(), true);
            Btn(p, "Clear stat fields", 235, 955, 177, () => ClearStats());
            LabelAt(p, "LOCAL TEXT READER OUTPUT   (may contain other names visible in your screenshot)", 0, 1011, 956, 26, 10, Muted);
            ocrText = new TextBox { Location = new Point(0, 1044), Size = new Size(956, 180), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Card, ForeColor = Ink };
            p.Controls.Add(ocrText);
            LabelAt(p, "Only explicit Kills / Deaths / Assists / Score / Revives headers are matched. Icon-only columns need manual entry.\nNo Steam credentials, game session tokens, network traffic, game files or process memory are read.", 0, 1235, 956, 60, 9, Muted);
        }
        void BuildHistory()
        {
            var p = pages["Match history"];
            LabelAt(p, "Reviewed match history", 0, 0, 950, 45, 24);
            LabelAt(p, "Client-recorded and user-reviewed, not server-verified. Double-click a record to edit it.", 0, 50, 960, 30, 10, Muted);
            Btn(p, "Export stats JSON", 0, 95, 195, () => Export(), true);
            Btn(p, "Edit selected", 210, 95, 160, () => EditMatch());
            Btn(p, "Delete selected", 385, 95, 170, () => DeleteMatch());
            // Row Tags hold match Ids, read back by SelectedMatch.
            history = List(p, 0, 152, 960, 500, new[] { "Recorded", "Label", "K", "D", "A", "Outcome", "Type", "Partial" }, new[] { 148, 255, 55, 55, 55, 95, 100, 85 });
            history.DoubleClick += delegate { Safe(EditMatch); };
        }
        void BuildSessions()
        {
            var p = pages["Sessions"];
            LabelAt(p, "Game sessions", 0, 0, 950, 45, 24);
            LabelAt(p, "Observed running time, not automatic match detection. One session can contain multiple matches.", 0, 51, 960, 35, 10, Muted);
            sessions = List(p, 0, 111, 960, 480, new[] { "Observed start", "Last observation / end", "Duration", "State" }, new[] { 195, 215, 130, 405 });
            LabelAt(p, "Pausing or exiting ends the observed session. Interruptions are closed at the last saved observation,\nnot at the next launch. Time before you armed the tracker is not counted.", 0, 609, 960, 64, 10, Muted);
        }
        void BuildSettings()
        {
            var p = pages["Settings"];
            LabelAt(p, "Settings & test notice", 0, 0, 950, 44, 24);
            nick = Box(p, "Exact in-game player name (required for automatic row suggestions)", 0, 60, 590);
            folder = Box(p, "WARDOGS screenshot folder (only this folder is monitored; no subfolders)", 0, 132, 790);
            Btn(p, "Browse", 805, 154, 135, () => ChooseFolder());
            Btn(p, "Detect Steam folder", 0, 205, 207, () => DetectFolder());
            autoOcr = Check(p, "Read text locally when a new screenshot is imported during a game session", 0, 263, 920);
            LabelAt(p, "READ BEFORE ARMING", 0, 332, 940, 28, 13, Accent);
            LabelAt(p, "This is an unofficial, unapproved experimental companion. Publisher and anti-cheat compatibility are not\nguaranteed. Start with saved screenshots while the game is closed. Seek BULKHEAD approval before\nusing a third-party companion during online play or distributing it.\n\nThe app checks process names and reads screenshots you choose. It does not capture the desktop,\nread game memory or Steam credentials, inject code, simulate inputs, or inspect traffic.\nOptional structured uploads are controlled separately on Website sync.\n\nScreenshots can include other players' names or chat. They stay in your local evidence folder until\nyou delete them. At 500 MB, new imports pause instead of deleting evidence silently.", 0, 371, 960, 214, 10, Muted);
            consent = Check(p, "I understand this is an unapproved prototype and choose to enable local session and screenshot monitoring.", 0, 602, 950);
            Btn(p, "Save settings", 0, 664, 180, () => SaveSettings(), true);
            Btn(p, "Open local data", 195, 664, 175, () => Process.Start(store.Root));
            Btn(p, "Export diagnostics", 385, 664, 185, () => ExportDiagnostics());
            storageLabel = LabelAt(p, "", 0, 726, 960, 110, 10, Muted);
            LabelAt(p, "LAUNCH BEHAVIOR\nThe small helper stays open while waiting for WARDOGS. Screenshot work starts only while armed\nand the game is detected, or when you explicitly import an offline image. Nothing is added to\nWindows startup. Closing RECON stops the helper. Hiding to tray keeps it available.", 0, 855, 960, 116, 10, Muted);
            // Settings are copied into the controls once here; later changes only reach the store
            // through SaveSettings.
            nick.Text = store.Data.Settings.PlayerName; folder.Text = store.Data.Settings.ScreenshotFolder; consent.Checked = store.Data.Settings.Consent; autoOcr.Checked = store.Data.Settings.AutomaticTextReading;
        }
        void SaveSettings()
        {
            // Drops whitespace and surrounding quotes, as in a pasted path, then expands a
            // relative path against the current directory; an empty value means no folder.
            string val = folder.Text.Trim().Trim('"');
            if (val.Length > 0) val = Path.GetFullPath(val);
            // Compared case-insensitively, so changing only letter case does not count as a new
            // folder.
            bool changed = !string.Equals(store.Data.Settings.ScreenshotFolder, val, StringComparison.OrdinalIgnoreCase);
            store.Data.Settings.PlayerName = nick.Text.Trim();
            store.Data.Settings.ScreenshotFolder = val;
            store.Data.Settings.Consent = consent.Checked;
            store.Data.Settings.AutomaticTextReading = autoOcr.Checked;
            // Withdrawing consent while armed ends the open session at once.
            if (armed && !consent.Checked) Pause("Consent disabled");
            // A new folder resets all scan memory and moves scanAfter to now, so screenshots
            // already lying in that folder are not imported.
            if (changed) { observed.Clear(); pending.Clear(); rejected.Clear(); scanAfter = DateTime.UtcNow; }
            store.Save(); RefreshAll(); MessageBox.Show(this, "Settings saved. Nothing was added to Windows startup.", "RECON");
        }
        void ChooseFolder() { using (var b = new FolderBrowserDialog { Description = "Choose the folder containing WARDOGS screenshots" }) if (b.ShowDialog(this) == DialogResult.OK) folder.Text = b.SelectedPath; }
        /// <summary>
        /// Takes the first candidate returned by Util.ScreenshotFolders and asks the user to check
        /// it when there are several.
        /// </summary>
        void DetectFolder()
        {
            var candidates = Util.ScreenshotFolders();
            if (candidates.Count == 0) { MessageBox.Show(this, "No WARDOGS screenshot folder exists yet. Take a screenshot in Steam, then detect again, or browse to your saved image folder.", "Steam folder"); return; }
            folder.Text = candidates[0];
            if (candidates.Count > 1) MessageBox.Show(this, "Multiple Steam screenshot folders were found. The most recently changed folder was selected. Check that it belongs to your account.", "Check folder");
        }
        void RefreshSettingsStatus()
        {
            if (storageLabel == null) return;
            // Bytes shown as MB with one decimal, for example 5,242,880 bytes as "5.0", next to
            // the configured limit.
            storageLabel.Text = "Storage: " + (store.EvidenceBytes() / 1048576.0).ToString("F1") + " MB of " + store.Data.Settings.EvidenceLimitMB + " MB\nData: " + store.Root + "\nGame process: WardogsClient-Win64-Shipping\nWebsite connection and upload controls are on the Website sync page.";
        }
        /// <summary>
        /// The sidebar and tray arm actions now start or stop live tracking, which sets armed
        /// itself.
        /// </summary>
        void ToggleArm() { ToggleLive(); }
        /// <summary>
        /// Requires the saved consent, not just the checkbox; resetting scanAfter and the scan sets
        /// means only screenshots written after arming are considered.
        /// </summary>
        void Arm()
        {
            if (!store.Data.Settings.Consent) { Show(); ShowPage("Settings"); MessageBox.Show(this, "Read the notice, check the consent box, and save settings before arming. Offline screenshot import is available without arming.", "Review test notice"); return; }
            armed = true; scanAfter = DateTime.UtcNow; observed.Clear(); rejected.Clear(); pending.Clear(); store.Log("Monitoring armed by user"); Tick();
        }
        /// <summary>
        /// Clears queued imports before ending the session, so nothing is imported under a closed
        /// session.
        /// </summary>
        void Pause(string why)
        {
            armed = false; pending.Clear(); EndSession(why); store.Log(why); RefreshAll();
        }
        /// <summary>
        /// The game is only launched when live tracking is running; if ToggleLive did not switch it
        /// on, the method returns without launching.
        /// </summary>
        void LaunchGame()
        {
            if (!liveRequested) { ToggleLive(); if (!liveRequested) return; }
            // Opens a protocol link through the shell, which hands it to whatever client is
            // registered for it.
            Process.Start(new ProcessStartInfo("steam://rungameid/1867240") { UseShellExecute = true });
        }
        /// <summary>
        /// Runs every 3 s and on demand; it keeps sessions in step with the game process, queues
        /// and imports screenshots, and refreshes the dashboard and session list.
        /// </summary>
        void Tick()
        {
            if (closing) return;
            try
            {
                game = Util.GameRunning();
                if (armed && game)
                {
                    lostCount = 0;
                    // A fresh session forgets earlier scan state, so only screenshots written
                    // after the game appeared are queued for it.
                    if (currentSession.Length == 0)
                    {
                        scanAfter = DateTime.UtcNow; observed.Clear(); pending.Clear();
                        var s = new GameSession { Id = Util.Id(), StartedUtc = Util.Utc(), LastSeenUtc = Util.Utc(), EndReason = "Active" };
                        store.Data.Sessions.Add(s); currentSession = s.Id; store.Save();
                    }
                    // Updating LastSeenUtc on every tick lets an interrupted session later be
                    // closed at its last observation.
                    var current = store.Data.Sessions.First(s => s.Id == currentSession);
                    current.LastSeenUtc = Util.Utc();
                    // Folder scanning runs only while live tracking is off; while it is on, window
                    // capture takes the place of screenshots.
                    if (!liveRequested) ScanScreenshots();
                }
                else if (armed && currentSession.Length > 0) { lostCount++; if (lostCount >= 2) EndSession("Game closed (observed)"); }
                // Saves at least every 30 s so LastSeenUtc survives a crash with at most about
                // that much loss.
                if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(30)) { store.Save(); lastSave = DateTime.UtcNow; }
                // One queued screenshot is imported per tick and only while armed, the game runs
                // and no other read is active; the rest wait in order.
                if (armed && game && !busy && pending.Count > 0)
                {
                    string path = pending[0]; pending.RemoveAt(0); Import(path, automatic: true);
                }
                RefreshSummary(); RefreshSessions();
            }
            catch (Exception ex) { store.Log("Monitor: " + ex.Message); topStatus.Text = "Monitor error: " + ex.Message; }
        }
        /// <summary>
        /// The end time is the last observation, not the moment of the call, so time after the game
        /// vanished is not counted; with no observation it falls back to now.
        /// </summary>
        void EndSession(string why)
        {
            if (currentSession.Length == 0) return;
            var s = store.Data.Sessions.FirstOrDefault(q => q.Id == currentSession);
            if (s != null) { s.EndedUtc = s.LastSeenUtc ?? Util.Utc(); s.EndReason = why; }
            currentSession = ""; pending.Clear(); store.Save();
        }
        /// <summary>
        /// Looks only at the top level of the configured folder and adds new or rewritten images to
        /// pending.
        /// </summary>
        void ScanScreenshots()
        {
            string folderPath = store.Data.Settings.ScreenshotFolder;
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;
            // Extensions are lower-cased before the check, so ".PNG" and ".png" both match.
            foreach (var f in new DirectoryInfo(folderPath).GetFiles().Where(q => new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(q.Extension.ToLowerInvariant())))
            {
                if (f.LastWriteTimeUtc < scanAfter || rejected.Contains(f.FullName)) continue;
                DateTime prior;
                // A file already queued with the same write time is skipped; a newer write time
                // queues it again.
                if (observed.TryGetValue(f.FullName, out prior) && prior == f.LastWriteTimeUtc) continue;
                if ((DateTime.UtcNow - f.LastWriteTimeUtc).TotalSeconds < 2) continue; // writer may still be saving
                // Recorded only after the 2 s settle check, so a file still being written is
                // looked at again on the next tick.
                observed[f.FullName] = f.LastWriteTimeUtc;
                if (!pending.Contains(f.FullName)) pending.Add(f.FullName);
            }
        }
        void ImportDialog()
        {
            using (var d = new OpenFileDialog { Filter = "Screenshots|*.png;*.jpg;*.jpeg;*.bmp", Multiselect = false })
                if (d.ShowDialog(this) == DialogResult.OK) Import(d.FileName, false);
        }
        /// <summary>
        /// Copies one image into the evidence store and optionally reads its text; automatic
        /// imports fail quietly to the status line while manual ones show dialogs.
        /// </summary>
        async void Import(string path, bool automatic)
        {
            // Only one import or text read runs at once; an automatic import that finds busy set
            // is dropped here, not requeued.
            if (busy)
            {
                if (!automatic) MessageBox.Show(this, "An image is already being processed. Try again when the status is ready.", "Image reader");
                return;
            }
            busy = true;
            try
            {
                // The 25 MB limit is checked from the file length before any bytes are read.
                if (new FileInfo(path).Length > 25 * 1024 * 1024) throw new InvalidDataException("Image exceeds the 25 MB import limit.");
                // The content hash identifies duplicates regardless of file name or location.
                string hash; var bytes = File.ReadAllBytes(path); hash = Util.Hash(bytes);
                var existing = store.Data.Evidence.FirstOrDefault(q => q.Hash == hash);
                // Only content that is not stored yet counts against the quota; the limit is
                // widened to long, for example 500 MB gives 524,288,000 bytes.
                if (existing == null && store.EvidenceBytes() + bytes.Length > store.Data.Settings.EvidenceLimitMB * 1024L * 1024L) throw new IOException("Evidence storage is full. Delete unwanted imported images in Review queue. Original Steam screenshots are never deleted.");
                // A duplicate is never stored twice: a manual import jumps to the existing entry,
                // an automatic one is dropped.
                if (existing != null)
                {
                    if (!automatic) { RefreshQueue(existing.Id); ShowPage("Review queue"); }
                    return;
                }
                // The image is decoded only to count pixels; long arithmetic avoids overflow, and
                // exactly 40,000,000 pixels, such as 8000 by 5000, still passes.
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                    if ((long)img.Width * img.Height > 40000000L) throw new InvalidDataException("Image is too large. Import a scoreboard crop below 40 megapixels.");
                // Only automatic imports are tied to the running session; manual imports carry an
                // empty session id.
                var e = new Evidence { Id = Util.Id(), Hash = hash, OriginalName = Path.GetFileName(path), AddedUtc = Util.Utc(), SessionId = automatic ? currentSession : "", Status = "Needs review" };
                // Naming the stored copy by hash means identical content always maps to one file.
                e.FileName = hash + Path.GetExtension(path).ToLowerInvariant();
                File.WriteAllBytes(Path.Combine(store.EvidencePath, e.FileName), bytes);
                // A background import keeps the current selection so it does not replace what the
                // user is reviewing.
                store.Data.Evidence.Add(e); store.Save(); RefreshQueue(automatic ? selectedId : e.Id);
                if (!automatic) { ShowPage("Review queue"); LoadEvidence(e.Id); }
                // The read is awaited while busy is still set, so no second import or read can
                // start meanwhile.
                if (store.Data.Settings.AutomaticTextReading) await ReadOcr(e);
                if (automatic) tray.ShowBalloonTip(2500, "Screenshot imported", "Review the scoreboard in RECON before saving match statistics.", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                store.Log("Import failed: " + ex.Message);
                // A failed automatic path is remembered in rejected so the scan does not queue it
                // again.
                if (automatic) { rejected.Add(path); topStatus.Text = "Import error: " + ex.Message; }
                else MessageBox.Show(this, ex.Message, "Import failed");
            }
            finally { busy = false; if (!closing) RefreshAll(); }
        }
        /// <summary>
        /// Re-reads the selected image on request, using the same busy guard as Import.
        /// </summary>
        async void ReadSelected()
        {
            var e = Selected(); if (e == null) return;
            if (busy) { MessageBox.Show(this, "Text reader is already working.", "RECON"); return; }
            busy = true;
            try { await ReadOcr(e); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Text reader"); }
            finally { busy = false; if (!closing) RefreshAll(); }
        }
        /// <summary>
        /// Sets a visible status, renders a scaled PNG, runs the PowerShell reader on it, and
        /// stores the parsed result or an error on the evidence.
        /// </summary>
        async Task ReadOcr(Evidence e)
        {
            e.Status = "Reading text";
            store.Save();
            if (!closing) { RefreshQueue(selectedId); topStatus.Text = "Reading one screenshot locally..."; }
            string src = Path.Combine(store.EvidencePath, e.FileName);
            // Temporary input and output names include the evidence id, so reads of different
            // images never share files.
            string input = Path.Combine(store.Root, "ocr-input-" + e.Id + ".png");
            string output = Path.Combine(store.Root, "ocr-output-" + e.Id + ".json");
            try
            {
                // Image scaling and the script run off the UI thread; the code after the await
                // touches the evidence and controls again on the UI thread.
                OcrResult r = await Task.Run(delegate
                {
                    using (var image = Image.FromFile(src))
                    {
                        // The longer side is capped at 2600 px and smaller images keep their size;
                        // a 3840 by 2160 image scales by about 0.677 to 2600 by 1462.
                        double scale = Math.Min(1.0, 2600.0 / Math.Max(image.Width, image.Height));
                        using (var resized = new Bitmap((int)(image.Width * scale), (int)(image.Height * scale)))
                        using (var gfx = Graphics.FromImage(resized))
                        {
                            gfx.DrawImage(image, 0, 0, resized.Width, resized.Height);
                            resized.Save(input, ImageFormat.Png);
                        }
                    }
                    // Uses the PowerShell binary under the system folder rather than whatever a
                    // PATH search would find.
                    string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
                    // The reader script is expected at src\Ocr.ps1 under the application
                    // directory.
                    string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "src", "Ocr.ps1");
                    var psi = new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" -ImagePath \"" + input + "\" -OutputPath \"" + output + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                    // Waits up to 45 s; on timeout the process is killed, a failed kill is
                    // ignored, and the timeout becomes the stored error.
                    using (var p = Process.Start(psi)) if (!p.WaitForExit(45000)) { try { p.Kill(); } catch { } throw new TimeoutException("Windows text reader took too long. Manual entry is still available."); }
                    // The script must write the output JSON; no file is treated as a failure.
                    if (!File.Exists(output)) throw new IOException("Windows text reader returned no result. Check PowerShell restrictions or enter values manually.");
                    return Store.Json().Deserialize<OcrResult>(File.ReadAllText(output));
                });
                e.Ocr = r; if (e.Ocr == null) throw new InvalidDataException("Empty text reader response.");
                // Evidence already linked to a match stays Reviewed; otherwise a successful read
                // needs review and a failed one falls back to manual entry.
                e.Status = e.MatchId != null ? "Reviewed" : e.Ocr.Ok ? "Needs review" : "Manual entry";
                
            }
            catch (Exception ex)
            {
                // Any failure, including a null result, is stored as a failed OcrResult so
                // LoadEvidence shows the error text instead of OCR text.
                e.Ocr = new OcrResult { Ok = false, Error = ex.Message, Text = "" }; e.Status = "Manual entry"; store.Log("OCR: " + ex.Message);
            }
            finally
            {
                // Temporary files are removed whether the read succeeded or not, and errors during
                // removal are ignored.
                try { if (File.Exists(input)) File.Delete(input); if (File.Exists(output)) File.Delete(output); } catch { }
            }
            store.Save();
            // The form is reloaded only if this evidence is still the one selected, so a
            // background read never replaces a different selection.
            if (!closing) { RefreshQueue(selectedId); if (selectedId == e.Id) LoadEvidence(e.Id); }
        }
        Evidence Selected() { return store.Data.Evidence.FirstOrDefault(e => e.Id == selectedId); }
        void ClearStats() { kills.Text = deaths.Text = assists.Text = score.Text = revives.Text = ""; reviewed.Checked = false; }
        /// <summary>
        /// Resets the review form to this evidence, fills OCR suggestions, then, for linked
        /// evidence, overwrites them with the saved match.
        /// </summary>
        void LoadEvidence(string id)
        {
            var e = store.Data.Evidence.FirstOrDefault(q => q.Id == id); if (e == null) return;
            // Every load starts with partial ticked and outcome and server type at Unknown, so the
            // user must clear them explicitly for a full result.
            selectedId = id; editingId = ""; ClearStats(); map.Text = server.Text = notes.Text = ""; partial.Checked = true; result.SelectedIndex = 0; serverType.SelectedIndex = 0;
            matchLabel.Text = "Match " + Util.When(e.AddedUtc);
            ResetTargets(e.MatchId);
            // The previous preview bitmap is disposed before a new one is set, so repeated
            // selection does not build up image memory.
            if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
            string p = Path.Combine(store.EvidencePath, e.FileName);
            // Drawing into a new Bitmap and disposing the loaded image releases the file, which
            // Image.FromFile otherwise keeps locked, so Discard can delete it.
            if (File.Exists(p)) using (var img = Image.FromFile(p)) preview.Image = new Bitmap(img);
            ocrText.Text = e.Ocr == null ? "Text has not been read yet." : (e.Ocr.Ok ? e.Ocr.Text : e.Ocr.Error);
            var hints = Util.Suggest(e.Ocr, store.Data.Settings.PlayerName);
            // Each suggestion is written into the matching stat field; Field sends any key other
            // than the first four to Revives.
            foreach (var kv in hints) Field(kv.Key).Text = kv.Value.ToString();
            reviewMessage.Text = "Source: " + e.OriginalName + "  |  " + e.Status + "\n" + (hints.Count > 0 ? "Suggested " + hints.Count + " fields for " + store.Data.Settings.PlayerName + ". Check every value against the image." : "No unambiguous row/header match. Enter your exact player name in Settings, or fill values manually. Blank means unknown.");
            // For evidence already linked to a match, the stored values replace the suggestions
            // and editing targets that match.
            if (!string.IsNullOrEmpty(e.MatchId)) { editingId = e.MatchId; FillMatch(store.Data.Matches.FirstOrDefault(m => m.Id == e.MatchId)); }
        }
        /// <summary>
        /// Any key that is not Kills, Deaths, Assists or Score maps to the Revives box.
        /// </summary>
        TextBox Field(string key)
        {
            switch (key) { case "Kills": return kills; case "Deaths": return deaths; case "Assists": return assists; case "Score": return score; default: return revives; }
        }
        /// <summary>
        /// Rebuilds the target list newest first and selects the entry whose Id matches, falling
        /// back to "New match" when none does.
        /// </summary>
        void ResetTargets(string matchId)
        {
            updateTarget.Items.Clear(); updateTarget.Items.Add("New match");
            foreach (var m in store.Data.Matches.OrderByDescending(m => m.RecordedUtc)) updateTarget.Items.Add(new MatchChoice(m));
            updateTarget.SelectedIndex = 0;
            for (int i = 1; i < updateTarget.Items.Count; i++) if (((MatchChoice)updateTarget.Items[i]).Id == matchId) updateTarget.SelectedIndex = i;
        }
        /// <summary>
        /// Switches the form between creating a new match and editing the chosen one, filling the
        /// fields from that record.
        /// </summary>
        void LoadUpdateTarget()
        {
            var choice = updateTarget.SelectedItem as MatchChoice;
            if (choice == null) { editingId = ""; reviewMessage.Text = "Saving as a NEW match. Use Update existing match for another screenshot from the same game."; return; }
            editingId = choice.Id; FillMatch(store.Data.Matches.FirstOrDefault(m => m.Id == choice.Id));
            reviewMessage.Text = "Editing existing match. Replaced values will not be added to the previous scoreboard.";
        }
        /// <summary>
        /// Copies a stored match into the form; a null record leaves it unchanged, and the review
        /// box is cleared so each load must be confirmed again.
        /// </summary>
        void FillMatch(MatchRecord m)
        {
            if (m == null) return;
            matchLabel.Text = m.Label; map.Text = m.Map; server.Text = m.Server; notes.Text = m.Notes; serverType.SelectedItem = m.ServerType ?? "Unknown"; result.SelectedItem = m.Result ?? "Unknown"; partial.Checked = m.Partial;
            kills.Text = m.Kills.HasValue ? m.Kills.ToString() : ""; deaths.Text = m.Deaths.HasValue ? m.Deaths.ToString() : ""; assists.Text = m.Assists.HasValue ? m.Assists.ToString() : ""; score.Text = m.Score.HasValue ? m.Score.ToString() : ""; revives.Text = m.Revives.HasValue ? m.Revives.ToString() : "";
            reviewed.Checked = false;
        }
        /// <summary>
        /// Blank means unknown and returns null; otherwise only plain digits from 0 to 10,000,000
        /// pass, so "12 " gives 12 while "-1", "+5" and "1,000" throw.
        /// </summary>
        int? Number(TextBox t, string name)
        {
            if (string.IsNullOrWhiteSpace(t.Text)) return null;
            int n;
            if (!System.Text.RegularExpressions.Regex.IsMatch(t.Text.Trim(), @"^\d+$") || !int.TryParse(t.Text.Trim(), out n) || n < 0 || n > 10000000)
                throw new InvalidDataException(name + " must be a whole number from 0 to 10,000,000, or blank for unknown.");
            return n;
        }
        /// <summary>
        /// Validates in order (no read running, evidence selected, player name saved, review
        /// ticked, stats valid), then creates or updates one match and links it to the evidence.
        /// </summary>
        void SaveMatch()
        {
            if (busy) throw new InvalidOperationException("Finish the current text reading before saving.");
            var e = Selected(); if (e == null) throw new InvalidOperationException("Import and select a screenshot first.");
            if (string.IsNullOrWhiteSpace(store.Data.Settings.PlayerName)) throw new InvalidOperationException("Save your exact player name in Settings first.");
            if (!reviewed.Checked) throw new InvalidOperationException("Check the review confirmation after verifying the image and values.");
            int? k = Number(kills, "Kills"), d = Number(deaths, "Deaths"), a = Number(assists, "Assists"), sco = Number(score, "Score"), rev = Number(revives, "Revives");
            // A match with every stat blank is refused; blank stays unknown and is never turned
            // into zero.
            if (!k.HasValue && !d.HasValue && !a.HasValue && !sco.HasValue && !rev.HasValue) throw new InvalidOperationException("Enter at least one observed statistic. Do not use zero for unavailable data.");
            var choice = updateTarget.SelectedItem as MatchChoice;
            string targetId = choice == null ? "" : choice.Id;
            // Evidence already linked to a match may only be saved back into that same match, so
            // one screenshot cannot count toward two records.
            if (!string.IsNullOrEmpty(e.MatchId) && targetId != e.MatchId) throw new InvalidOperationException("This screenshot is already linked to a match. Edit that match rather than counting it twice.");
            // An empty target id finds no record, which leads to creating a new match.
            MatchRecord m = store.Data.Matches.FirstOrDefault(q => q.Id == targetId);
            if (m == null)
            {
                // The duplicate prompt appears only when other matches exist; answering anything
                // but Yes saves nothing.
                if (store.Data.Matches.Count > 0 && MessageBox.Show(this, "Create a separate match? If this is another scoreboard from the same match, choose Update existing match instead.", "Prevent duplicate matches", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                m = new MatchRecord { Id = Util.Id(), RecordedUtc = Util.Utc() }; store.Data.Matches.Add(m);
            }
            m.Player = store.Data.Settings.PlayerName;
            // Without a label, the default is "Match" plus the evidence's import time.
            m.Label = string.IsNullOrWhiteSpace(matchLabel.Text) ? "Match " + Util.When(e.AddedUtc) : matchLabel.Text.Trim();
            m.Map = map.Text.Trim(); m.Server = server.Text.Trim(); m.ServerType = Convert.ToString(serverType.SelectedItem); m.Result = Convert.ToString(result.SelectedItem); m.Notes = notes.Text.Trim(); m.Partial = partial.Checked;
            m.Kills = k; m.Deaths = d; m.Assists = a; m.Score = sco; m.Revives = rev;
            // The link is stored both ways, match to evidence and evidence to match, and editingId
            // moves to the saved record.
            m.EvidenceId = e.Id; m.SessionId = e.SessionId; e.MatchId = m.Id; e.Status = "Reviewed"; editingId = m.Id;
            store.Save(); ResetTargets(m.Id); RefreshAll();
            MessageBox.Show(this, "Saved as client-recorded, user-reviewed data. Nothing was uploaded.", "Match saved");
        }
        void ViewImage()
        {
            var e = Selected(); if (e != null) Process.Start(Path.Combine(store.EvidencePath, e.FileName));
        }
        /// <summary>
        /// Deletes only the imported copy in the evidence folder and its entry; evidence linked to
        /// a match and deletion during a read are refused first.
        /// </summary>
        void Discard()
        {
            var e = Selected(); if (e == null) return;
            if (!string.IsNullOrEmpty(e.MatchId)) throw new InvalidOperationException("Delete the linked match in Match history before discarding its evidence.");
            if (busy) throw new InvalidOperationException("Wait for the current text reading to finish.");
            if (MessageBox.Show(this, "Delete this imported copy and its text? The original screenshot is left untouched.", "Discard evidence", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The preview image is disposed and detached before the stored file is deleted.
            if (preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
            File.Delete(Path.Combine(store.EvidencePath, e.FileName)); store.Data.Evidence.Remove(e); selectedId = ""; store.Save(); RefreshAll();
        }
        /// <summary>
        /// Reads the match Id from the selected row's Tag; null when no row is selected.
        /// </summary>
        MatchRecord SelectedMatch() { if (history.SelectedItems.Count == 0) return null; return store.Data.Matches.FirstOrDefault(m => m.Id == (string)history.SelectedItems[0].Tag); }
        void EditMatch()
        {
            var m = SelectedMatch(); if (m == null) return;
            // LoadEvidence clears editingId, so the match id is set again afterwards and the match
            // values are loaded on top.
            ShowPage("Review queue"); RefreshQueue(m.EvidenceId); LoadEvidence(m.EvidenceId); editingId = m.Id; ResetTargets(m.Id); FillMatch(m);
        }
        /// <summary>
        /// Removing a match unlinks its evidence and returns it to Needs review, so screenshots are
        /// kept and count again in the queue.
        /// </summary>
        void DeleteMatch()
        {
            var m = SelectedMatch(); if (m == null) return;
            if (MessageBox.Show(this, "Delete this match record? Its screenshots remain available for review.", "Delete match", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            store.Data.Matches.Remove(m);
            foreach (var e in store.Data.Evidence.Where(e => e.MatchId == m.Id)) { e.MatchId = null; e.Status = "Needs review"; }
            store.Save(); RefreshAll();
        }

        /// <summary>
        /// Refreshes every page from the store; called after any change to matches, evidence or
        /// settings.
        /// </summary>
        void RefreshAll() { RefreshSummary(); RefreshQueue(selectedId); RefreshHistory(); RefreshSessions(); RefreshSettingsStatus(); }
        void RefreshSummary()
        {
            // Returns early when called before BuildUI has created the controls.
            if (armButton == null) return;
            armButton.Text = liveRequested ? "Stop live" : "Start live";
            topStatus.Text = (game ? "WARDOGS detected" : "Game not running") + "  |  " + (busy ? "Reading image" : armed ? "Monitoring armed" : "Monitoring off") + "  |  " + (website.Enabled ? "Website sync on" : "Local only");
            // Only matches with both kills and deaths enter the K/D figure; for example 30 kills
            // and 12 deaths give "2.50", and zero deaths with kills shows "no deaths".
            var complete = store.Data.Matches.Where(m => m.Kills.HasValue && m.Deaths.HasValue).ToList();
            long kills = complete.Sum(x => (long)x.Kills.Value), deaths = complete.Sum(x => (long)x.Deaths.Value);
            // The image count is evidence not linked to any match.
            dashSummary.Text = store.Data.Matches.Count + " reviewed matches     " + store.Data.Evidence.Count(e => e.MatchId == null) + " images to review\nK/D " + (complete.Count == 0 ? "--" : (deaths == 0 ? (kills > 0 ? "no deaths" : "--") : ((double)kills / deaths).ToString("F2"))) + "     " + kills + " kills / " + deaths + " deaths in " + complete.Count + " records with both values";
            dashDetails.Text = "Player: " + (string.IsNullOrWhiteSpace(store.Data.Settings.PlayerName) ? "Set your exact in-game name in Settings" : store.Data.Settings.PlayerName) + "\nScreenshot folder: " + (string.IsNullOrWhiteSpace(store.Data.Settings.ScreenshotFolder) ? "Not selected. Use Detect Steam folder in Settings." : store.Data.Settings.ScreenshotFolder) + "\n" + (armed ? (game ? "Open Live tracking for automatic game-window reading." : "Helper is waiting. Screenshot processing is idle until WARDOGS starts.") : "Monitoring is off. Saved-image imports work without running the game.") + "\nTotals are client-recorded and may include partial matches. Unknown fields are excluded.";
            if (tray != null) tray.Text = "RECON: " + (armed ? (game ? "tracking session" : "waiting for game") : "monitoring off");
        }
        void RefreshQueue(string select)
        {
            // refreshingQueue is set during the rebuild so selecting the restored row does not
            // trigger LoadEvidence.
            if (queue == null) return; refreshingQueue = true; queue.BeginUpdate(); queue.Items.Clear();
            foreach (var e in store.Data.Evidence.OrderByDescending(e => e.AddedUtc)) { var item = new ListViewItem(new[] { Util.When(e.AddedUtc), e.Status ?? "Needs review" }); item.Tag = e.Id; queue.Items.Add(item); if (e.Id == select) item.Selected = true; }
            queue.EndUpdate(); refreshingQueue = false;
        }
        void RefreshHistory()
        {
            history.BeginUpdate(); history.Items.Clear();
            foreach (var m in store.Data.Matches.OrderByDescending(m => m.RecordedUtc))
            { var item = new ListViewItem(new[] { Util.When(m.RecordedUtc), m.Label, m.Kills.HasValue ? m.Kills.ToString() : "?", m.Deaths.HasValue ? m.Deaths.ToString() : "?", m.Assists.HasValue ? m.Assists.ToString() : "?", m.Result, m.ServerType, m.Partial ? "Yes" : "No" }); item.Tag = m.Id; history.Items.Add(item); }
            history.EndUpdate();
        }
        /// <summary>
        /// Lists sessions newest first with a duration from start to end, or to last seen for an
        /// open session, clamped at zero.
        /// </summary>
        void RefreshSessions()
        {
            sessions.BeginUpdate(); sessions.Items.Clear();
            foreach (var s in store.Data.Sessions.OrderByDescending(s => s.StartedUtc))
            {
                DateTime st, end; string dur = "?";
                // Both times are stored as strings; if either fails to parse the duration shows
                // "?".
                if (DateTime.TryParse(s.StartedUtc, out st) && DateTime.TryParse(s.EndedUtc ?? s.LastSeenUtc, out end))
                {
                    double seconds = Math.Max(0, (end - st).TotalSeconds);
                    TimeSpan span = TimeSpan.FromSeconds(seconds);
                    dur = span.ToString(@"hh\:mm\:ss");
                }
                sessions.Items.Add(new ListViewItem(new[] { Util.When(s.StartedUtc), Util.When(s.EndedUtc ?? s.LastSeenUtc), dur, s.EndReason }));
            }
            sessions.EndUpdate();
        }
        void Export()
        {
            using (var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "recon-stats-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json" })
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // Exports only reviewed matches and sessions, tagged as client-recorded, with no
                // screenshots or OCR text.
                var payload = new { exported_by = "WARDOGS RECON Companion", schema_version = "0.3.0", exported_utc = Util.Utc(), status = "client_recorded_user_reviewed_not_server_verified", matches = store.Data.Matches, sessions = store.Data.Sessions };
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(d.FileName, Store.Json().Serialize(payload), new UTF8Encoding(false));
                MessageBox.Show(this, "Exported structured stats. Screenshots and raw OCR text are not included.", "Export complete");
            }
        }
        void ExportDiagnostics()
        {
            using (var d = new SaveFileDialog { Filter = "Text|*.txt", FileName = "recon-diagnostics.txt" })
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // The latest failed read is found among evidence whose Ocr result is not Ok;
                // "None" when there is none.
                string text = "RECON 0.3.0" + "\r\nOS " + Environment.OSVersion + "\r\nCLR " + Environment.Version + "\r\nGame process detected: " + game + "\r\nMonitoring armed: " + armed + "\r\nScreenshot folder exists: " + Directory.Exists(store.Data.Settings.ScreenshotFolder) + "\r\nScreenshots: " + store.Data.Evidence.Count + "\r\nMatches: " + store.Data.Matches.Count + "\r\nEvidence bytes: " + store.EvidenceBytes() + "\r\nLatest text reader error: " + (store.Data.Evidence.LastOrDefault(e => e.Ocr != null && !e.Ocr.Ok) == null ? "None" : store.Data.Evidence.Last(e => e.Ocr != null && !e.Ocr.Ok).Ocr.Error) + "\r\nNo screenshot, player name, token, or raw OCR text included. Review before sharing.\r\n";
                File.WriteAllText(d.FileName, text, new UTF8Encoding(false));
            }
        }
        /// <summary>
        /// Refuses to close during a read, then stops sync and live tracking before setting
        /// closing, so StopLive can still end the session and save.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (busy) { e.Cancel = true; MessageBox.Show(this, "Finish the current image read before exiting. It has a 45-second timeout.", "Text reader running"); return; }
            CloseWebsiteSync(); CloseLive();
            // closing goes up before the final EndSession so the Tick path and message boxes stay
            // quiet; the tray icon is hidden and disposed so it does not linger.
            closing = true; timer.Stop(); EndSession("Companion closed"); store.Save(); tray.Visible = false; tray.Dispose(); if (preview.Image != null) preview.Image.Dispose();
        }

        /// <summary>
        /// Loads or validates live-data.json, applies a default layout if the saved layout version
        /// is below 1, builds the Live tracking page and starts the 50 ms pump.
        /// </summary>
        void BuildLive()
        {
            livePath = Path.Combine(store.Root, "live-data.json");
            if (File.Exists(livePath))
            {
                // Any parse or shape problem is rethrown as IOException and the file is left as it
                // is, so a damaged file is never overwritten with defaults.
                try { live = Store.Json().Deserialize<LiveData>(File.ReadAllText(livePath)); if (live == null || live.Schema != 1 || live.Config == null || live.Snapshots == null || live.Feed == null) throw new IOException("Invalid live data file."); }
                catch (Exception e) { throw new IOException("Live data was preserved but cannot be read: " + e.Message); }
            }
            // Before defaults replace an older layout, the existing file is copied to a name with
            // a timestamp; the copy throws if that name already exists.
            if (live.Config.LayoutVersion < 1)
            {
                if (File.Exists(livePath)) File.Copy(livePath, livePath + ".pre-0.2.1-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), false);
                live.Config.Board = new ReadArea(.155, .223, .69, .69);
                live.Config.Feed = new ReadArea(.008, .43, .4, .2);
                live.Config.Columns = LiveConfig.WardogsColumns();
                live.Config.IntervalMs = 500;
                live.Config.LayoutVersion = 1;
            }
            // Columns is never null after loading, so later code can pass it on without checks.
            if (live.Config.Columns == null) live.Config.Columns = new Dictionary<string, double>();
            // Both reading areas must pass Valid(); otherwise construction stops and the saved
            // file is not replaced.
            if (live.Config.Board == null || !live.Config.Board.Valid() || live.Config.Feed == null || !live.Config.Feed.Valid())
                throw new IOException("Invalid live reading areas. Live data has not been replaced.");
            var p = pages["Live tracking"];
            LabelAt(p, "Live game tracking", 0, 0, 950, 45, 25);
            LabelAt(p, "Automatic game-window reading. No F12, no screenshot folder, no Tracker.gg connection.", 0, 46, 960, 28, 10, Muted);
            liveName = Box(p, "Exact in-game name", 0, 84, 305); liveName.Text = store.Data.Settings.PlayerName;
            feedEnabled = Check(p, "Read kill feed (experimental)", 324, 101, 330); feedEnabled.Checked = live.Config.FeedEnabled;
            LabelAt(p, "Reader interval (ms)", 672, 84, 150, 22, 9, Muted);
            // The saved interval is clamped to 250 to 5000 before assignment, since NumericUpDown
            // throws for a Value outside its range.
            interval = new NumericUpDown { Location = new Point(672, 110), Size = new Size(122, 28), Minimum = 250, Maximum = 5000, Increment = 250, Value = Math.Max(250, Math.Min(5000, live.Config.IntervalMs)), BackColor = Card, ForeColor = Ink }; p.Controls.Add(interval);
            liveConsent = Check(p, "Allow capture of only the WARDOGS window. Local processing; this prototype is not publisher approved.", 0, 149, 955);
            liveConsent.Checked = live.Config.Consent;
            liveStart = Btn(p, "Start live tracking", 0, 198, 190, ToggleLive, primary: true);
            Btn(p, "Save settings", 204, 198, 145, SaveLiveSettings);
            Btn(p, "Reading areas", 363, 198, 150, Calibrate);
            Btn(p, "Freeze preview in 5s", 527, 198, 196, FreezeNext);
            Btn(p, "Resume preview", 738, 198, 181, delegate { freezePreview = false; freezeAt = DateTime.MaxValue; });
            liveStatus = LabelAt(p, liveState, 0, 248, 960, 58, 10, Accent);
            liveTotals = LabelAt(p, "Scoreboard: waiting for your player row.", 0, 309, 960, 70, 19);
            feedTotals = LabelAt(p, "Kill-feed candidates stay separate from scoreboard totals.", 0, 385, 960, 55, 10, Muted);
            livePreview = new PictureBox { Location = new Point(0, 448), Size = new Size(660, 343), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Card, BorderStyle = BorderStyle.FixedSingle }; p.Controls.Add(livePreview);
            liveDebug = new TextBox { Location = new Point(676, 448), Size = new Size(275, 343), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Card, ForeColor = Ink }; p.Controls.Add(liveDebug);
            LabelAt(p, "Preview is held in memory, not saved as a screenshot. Windows may show a capture border.", 0, 804, 960, 26, 9, Muted);
            Btn(p, "Mark new match / block", 0, 846, 219, () => NewBlock("User marked a new match; not server verified"));
            Btn(p, "Export live observations", 233, 846, 235, () => ExportLive());
            Btn(p, "Clear live test records", 483, 846, 220, () => ClearLive());
            LabelAt(p, "AUTOMATIC SCOREBOARD OBSERVATIONS   (unreviewed; not a verified match archive)", 0, 908, 955, 28, 11, Accent);
            liveHistory = List(p, 0, 943, 953, 225, new[] { "Time", "Kills", "Deaths", "Assists", "Score", "Block / note" }, new[] { 145, 70, 75, 75, 100, 467 });
            LabelAt(p, "EXPERIMENTAL FEED CANDIDATES   (isolated name cells; two independent frames required)", 0, 1190, 955, 27, 11, Accent);
            liveEvents = List(p, 0, 1225, 953, 225, new[] { "Time", "Type", "Visible text" }, new[] { 145, 150, 637 });
            LabelAt(p, "Open the scoreboard for several seconds. Two matching reads are required before updating totals.\nKeep names and numeric columns inside the scoreboard area. For icon-only columns, use Reading areas.\nCounter decreases mark a possible new block, not a confirmed new match. Pauses and missed frames create gaps.\nNo weapon/headshot claims are inferred from unreadable icons. Captured data is not uploaded automatically.", 0, 1471, 958, 110, 10, Muted);
            // The timer fires every 50 ms but PumpLive spaces captures itself to at least 100 ms.
            liveTimer = new Timer { Interval = 50 };
            liveTimer.Tick += delegate { PumpLive(); };
            liveTimer.Start();
            RefreshLiveLists();
        }
        /// <summary>
        /// Writes a temporary file and swaps it in with File.Replace, keeping a .bak, so an
        /// interrupted write leaves the previous file intact.
        /// </summary>
        void SaveLive()
        {
            string tmp = livePath + ".tmp";
            File.WriteAllText(tmp, Store.Json().Serialize(live), new UTF8Encoding(false));
            if (File.Exists(livePath)) File.Replace(tmp, livePath, livePath + ".bak");
            else File.Move(tmp, livePath);
        }
        /// <summary>
        /// Any running tracking is stopped first, so new settings apply only after starting again;
        /// the name is required and is copied to the shared settings and Settings page.
        /// </summary>
        void SaveLiveSettings()
        {
            if (liveRequested) StopLive("Settings changed; start live tracking again.");
            if (string.IsNullOrWhiteSpace(liveName.Text)) throw new InvalidOperationException("Enter your exact in-game name.");
            live.Config.Consent = liveConsent.Checked; live.Config.FeedEnabled = feedEnabled.Checked; live.Config.IntervalMs = (int)interval.Value;
            store.Data.Settings.PlayerName = liveName.Text.Trim(); nick.Text = store.Data.Settings.PlayerName;
            SaveLive(); store.Save();
            liveState = "Settings saved. Click Start live tracking.";
            RefreshLiveStatus();
        }
        /// <summary>
        /// Stops when running; otherwise checks consent, saves settings and resets all per-run
        /// state before the first capture.
        /// </summary>
        void ToggleLive()
        {
            if (liveRequested) { StopLive("Stopped by you."); return; }
            ShowPage("Live tracking");
            if (!liveConsent.Checked) throw new InvalidOperationException("Check the window-capture consent box first. Publisher approval and anti-cheat compatibility are not verified.");
            SaveLiveSettings();
            // SaveLiveSettings has just copied the checkbox into the config, so this only returns
            // if that saved consent is off.
            if (!live.Config.Consent) return;
            // Incrementing generation orphans replies from any earlier run, and arming with a new
            // scanAfter makes Tick open a session when the game appears.
            liveRequested = true; armed = true; scanAfter = DateTime.UtcNow; generation++; failures = 0;
            nextBoard = DateTime.MinValue; nextCapture = DateTime.MinValue; nextRead = DateTime.MinValue; metricStart = DateTime.UtcNow; metricFrames = 0; captureFps = 0; boardVisible = false; block = ""; stable.Reset(); deduper.Reset(); feedTracks.Reset(); latestKey = "";
            liveState = "Waiting for the WARDOGS window. Worker remains off until the game is available.";
            Tick(); PumpLive(); RefreshLiveStatus();
        }
        /// <summary>
        /// Invalidates outstanding async work, disposes both pipes, ends the session and saves live
        /// data; during close it skips updating the page.
        /// </summary>
        void StopLive(string reason)
        {
            liveRequested = false; generation++;
            StopRecognition();
            liveWindow = 0;
            LivePipe p = livePipe; livePipe = null;
            if (p != null) p.Dispose();
            armed = false; pending.Clear(); EndSession(reason);
            liveState = reason; stable.Reset(); deduper.Reset(); feedTracks.Reset();
            // livePath is null only if BuildLive has not run yet, in which case there is nothing
            // to save.
            if (livePath != null) SaveLive();
            if (!liveClosing) RefreshLiveStatus();
        }
        /// <summary>
        /// Starts a new block id tied to the current session; clearing stable, deduper and feed
        /// tracks stops readings from the previous block counting toward it.
        /// </summary>
        void NewBlock(string reason)
        {
            block = Util.Id(); blockSession = currentSession; latestKey = ""; stable.Reset(); deduper.Reset(); feedTracks.Reset(); liveState = reason;
            RefreshLiveStatus();
        }
        /// <summary>
        /// Shows the latest snapshot of the current block and counts feed candidates of that block
        /// by kind.
        /// </summary>
        void RefreshLiveStatus()
        {
            if (liveStatus == null) return;
            liveStatus.Text = liveState;
            liveStart.Text = liveRequested ? "Stop live tracking" : "Start live tracking";
            armButton.Text = liveRequested ? "Stop live" : "Start live";
            var s = live.Snapshots.LastOrDefault(q => q.BlockId == block);
            // K/D from the block's latest snapshot; for example 14 kills and 5 deaths give "2.80",
            // and zero deaths shows "no deaths".
            liveTotals.Text = s == null ? "Scoreboard: waiting for a stable player-row reading." : "Kills  " + Value(s, "Kills") + "     Deaths  " + Value(s, "Deaths") + "     Assists  " + Value(s, "Assists") + "\nK/D  " + (s.Stats["Deaths"] == 0 ? "no deaths" : ((double)s.Stats["Kills"] / s.Stats["Deaths"]).ToString("F2")) + "     Score  " + Value(s, "Score") + "     Last read " + Util.When(s.Utc);
            var fs = live.Feed.Where(q => q.BlockId == block).ToList();
            feedTotals.Text = "Feed candidates in this block: " + fs.Count(q => q.Kind == "Possible kill") + " possible kills / " + fs.Count(q => q.Kind == "Possible death") + " possible deaths.\nExperimental, incomplete, and never added to scoreboard totals.";
            if (tray != null) tray.Text = liveRequested ? "RECON: live game-window reader" : "RECON: stopped";
        }
        /// <summary>
        /// A stat missing from a snapshot is shown as "?".
        /// </summary>
        string Value(LiveSnapshot s, string k) { return s.Stats.ContainsKey(k) ? s.Stats[k].ToString() : "?"; }
        void RefreshLiveLists()
        {
            if (liveHistory == null) return;
            liveHistory.BeginUpdate(); liveHistory.Items.Clear();
            // Newest 300 snapshots first; the block id is cut to six characters for display.
            foreach (var s in live.Snapshots.AsEnumerable().Reverse().Take(300)) liveHistory.Items.Add(new ListViewItem(new[] { Util.When(s.Utc), Value(s, "Kills"), Value(s, "Deaths"), Value(s, "Assists"), Value(s, "Score"), s.BlockId.Substring(0,6) + " | " + s.Note }));
            liveHistory.EndUpdate();
            liveEvents.BeginUpdate(); liveEvents.Items.Clear();
            foreach (var f in live.Feed.AsEnumerable().Reverse().Take(300)) liveEvents.Items.Add(new ListViewItem(new[] { Util.When(f.Utc), f.Kind, f.Text }));
            liveEvents.EndUpdate();
        }
        /// <summary>
        /// Schedules a freeze 5 s ahead; PumpLive freezes after the first preview that arrives at
        /// or after freezeAt, while readings continue.
        /// </summary>
        void FreezeNext()
        {
            if (!liveRequested) throw new InvalidOperationException("Start live tracking first.");
            freezePreview = false; freezeAt = DateTime.UtcNow.AddSeconds(5);
            liveState = "Return to the game and hold the scoreboard open. The preview will freeze after five seconds. Tracking continues.";
            RefreshLiveStatus();
        }
        /// <summary>
        /// Freezes the preview while the dialog is open so lastPreview is not swapped and disposed
        /// under it; on OK tracking stops, the new config is saved and the readers reset.
        /// </summary>
        void Calibrate()
        {
            if (lastPreview == null) throw new InvalidOperationException("Start live tracking to obtain a game-window preview first.");
            bool was = freezePreview; freezePreview = true;
            using (var dialog = new CalibrationForm(lastPreview, live.Config))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    StopLive("Reading areas updated. Start live tracking again.");
                    live.Config = dialog.Result;
                    stable.Reset(); deduper.Reset(); feedTracks.Reset(); latestKey = ""; SaveLive();
                }
            }
            // The earlier freeze state is restored whether the dialog was confirmed or cancelled.
            freezePreview = was;
        }
        void ExportLive()
        {
            using (var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "recon-live-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json" })
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                // Exports snapshots and feed candidates separately with a status text that warns
                // against adding them together.
                var payload = new { exported_by = "WARDOGS RECON", schema_version = "0.3.0", exported_utc = Util.Utc(), status = "Client OCR observations, NOT server-verified. Feed and scoreboard records must NOT be summed together. Blocks are inferred/user-marked, not authoritative matches.", snapshots = live.Snapshots, feed_candidates = live.Feed };
                File.WriteAllText(d.FileName, Store.Json().Serialize(payload), new UTF8Encoding(false));
            }
        }
        /// <summary>
        /// Tracking is stopped before the lists are emptied, so no capture reply can add records
        /// during the clear.
        /// </summary>
        void ClearLive()
        {
            if (MessageBox.Show(this, "Clear ONLY live test observations? Existing reviewed matches and Steam screenshots are not changed. Export first to retain these observations.", "Clear live records", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            StopLive("Live test observations cleared."); live.Snapshots.Clear(); live.Feed.Clear(); SaveLive(); RefreshLiveLists(); RefreshLiveStatus();
        }
        /// <summary>
        /// liveClosing is set first so StopLive skips the page update and pending async
        /// continuations return; the preview is detached from its PictureBox before disposal.
        /// </summary>
        void CloseLive()
        {
            liveClosing = true;
            if (liveTimer != null) { liveTimer.Stop(); liveTimer.Dispose(); }
            StopLive("Companion closed");
            if (lastPreview != null) { livePreview.Image = null; lastPreview.Dispose(); lastPreview = null; }
        }

        /// <summary>
        /// Drops the recognition pipe and clears its busy flag so the next frame starts a fresh
        /// pipe.
        /// </summary>
        void StopRecognition()
        {
            LivePipe p = recognitionPipe; recognitionPipe = null; recognitionBusy = false;
            if (p != null) p.Dispose();
            boardVisible = false; recognitionFailures = 0;
        }

        /// <summary>
        /// Builds the status line from capture rate, capture time, last OCR time and recognition
        /// state.
        /// </summary>
        void DisplayPipelineState()
        {
            liveState = "LIVE | " + captureFps.ToString("F1") + " captured frames/s | Capture " + captureMilliseconds + " ms | Last OCR " + recognitionMilliseconds + " ms\n" + recognitionState + (freezePreview ? " Preview frozen; tracking continues." : "");
            if (liveStatus != null) liveStatus.Text = liveState;
        }

        /// <summary>
        /// Called every 50 ms; sends at most one capture request at a time, spaced by 100 ms, and
        /// may start a recognition for its regions.
        /// </summary>
        async void PumpLive()
        {
            if (!liveRequested || liveBusy || liveClosing || DateTime.UtcNow < nextCapture) return;
            nextCapture = DateTime.UtcNow.AddMilliseconds(100);
            // The window is looked up again every 750 ms, or at once after being lost, so a
            // restarted game is picked up.
            if (liveWindow == 0 || DateTime.UtcNow >= nextWindowCheck) { liveWindow = LiveNative.FindGameWindow(out capturePid); nextWindowCheck = DateTime.UtcNow.AddMilliseconds(750); }
            if (liveWindow == 0)
            {
                // Losing the window disposes the capture pipe and recognition, incrementing
                // generation so replies still on their way are dropped.
                if (livePipe != null) { generation++; LivePipe p = livePipe; livePipe = null; p.Dispose(); StopRecognition(); }
                stable.Reset(); deduper.Reset();
                liveState = "Waiting for WARDOGS. Capture pauses when the game closes or is minimized. No desktop capture.";
                RefreshLiveStatus(); return;
            }
            // A block is opened on the first frame and whenever the session changed since the
            // current block began.
            if (block.Length == 0 || blockSession != currentSession) NewBlock("New observed session. Match boundaries remain unverified.");
            // Token, handle and pid are fixed before any await, so the checks after it compare
            // against the state at send time.
            int token = generation; long handle = liveWindow; int processIdentity = capturePid; liveBusy = true;
            var timer = Stopwatch.StartNew();
            try
            {
                // The capture pipe starts lazily and is rebuilt after any failure cleared it.
                if (livePipe == null)
                {
                    LivePipe p = new LivePipe(); livePipe = p;
                    var ready = await p.Start(false, true);
                    // Checked after every await: a stop or close during the wait ends this call
                    // without touching state.
                    if (token != generation || liveClosing) return;
                    if (!ready.Ok) throw new IOException(ready.Error);
                }
                // Regions are requested only when recognition is idle and the interval has passed;
                // the board additionally needs nextBoard to have passed, and the feed needs it
                // enabled.
                bool attempt = !recognitionBusy && DateTime.UtcNow >= nextRead;
                bool board = attempt && DateTime.UtcNow >= nextBoard;
                bool feed = attempt && live.Config.FeedEnabled;
                var active = livePipe;
                // A preview image is asked for only when the preview is not frozen and the window
                // is visible.
                var frame = await active.Send(new { action = "frame", Window = handle, Pid = processIdentity, Preview = false, PreviewOnly = false, Gameplay = board, Feed = feed, Display = !freezePreview && Visible, B = live.Config.Board, F = live.Config.Feed });
                if (token != generation || liveClosing) return;
                if (frame == null || !frame.Ok) throw new IOException(frame == null ? "Empty capture response" : frame.Error);
                captureMilliseconds = timer.ElapsedMilliseconds;
                lastCapture = DateTime.UtcNow;
                // Any status other than frame records nothing; window_unavailable also forces a
                // new window lookup and resets the stable reading.
                if (frame.Status != "frame") { if (frame.Status == "window_unavailable") { liveWindow = 0; stable.Reset(); } liveState = "Capture: " + frame.Status + ". No new statistics were assumed."; liveStatus.Text = liveState; return; }
                failures = 0; metricFrames++; double metric = (DateTime.UtcNow - metricStart).TotalSeconds;
                // Rate is measured over windows of at least 2 s; for example 21 frames in 2.1 s
                // give 10.0 frames per second.
                if (metric >= 2) { captureFps = metricFrames / metric; metricFrames = 0; metricStart = DateTime.UtcNow; }
                if (!string.IsNullOrEmpty(frame.Preview) && !freezePreview)
                {
                    // The new bitmap is shown before the old one is disposed, so the PictureBox
                    // never holds a disposed image.
                    using (var ms = new MemoryStream(Convert.FromBase64String(frame.Preview)))
                    using (var image = Image.FromStream(ms))
                    {
                        var next = new Bitmap(image); var old = lastPreview; lastPreview = next; livePreview.Image = next; if (old != null) old.Dispose();
                    }
                    if (DateTime.UtcNow >= freezeAt) { freezePreview = true; freezeAt = DateTime.MaxValue; }
                }
                // nextRead and nextBoard move forward before RecognizeFrame starts without being
                // awaited, so the following pumps do not request regions again.
                if (!recognitionBusy && (!string.IsNullOrEmpty(frame.BoardImage) || !string.IsNullOrEmpty(frame.FeedImage)))
                {
                    nextRead = DateTime.UtcNow.AddMilliseconds(live.Config.IntervalMs);
                    if (board) nextBoard = DateTime.UtcNow.AddMilliseconds(900);
                    RecognizeFrame(frame, token);
                }
                DisplayPipelineState();
            }
            catch (Exception e) { if (token != generation || liveClosing) return; failures++; store.Log("Capture pipeline: " + e.Message); LivePipe p = livePipe; livePipe = null; liveWindow = 0; if (p != null) p.Dispose(); if (failures >= 3) StopLive("Stopped after three capture errors: " + e.Message); else { liveState = "Capture retry " + failures + "/3: " + e.Message; nextCapture = DateTime.UtcNow.AddSeconds(2); RefreshLiveStatus(); } }
            finally { liveBusy = false; }
        }

        /// <summary>
        /// Sends the frame's regions to the recognition pipe, turns a stable scoreboard reading
        /// into a snapshot and feed entries into candidates, and saves when anything was added.
        /// </summary>
        async void RecognizeFrame(LiveReply frame, int token)
        {
            // Refuses a second recognition and frames from an older generation or after tracking
            // stopped.
            if (recognitionBusy || token != generation || !liveRequested) return;
            recognitionBusy = true;
            var timer = Stopwatch.StartNew();
            try
            {
                if (recognitionPipe == null)
                {
                    LivePipe p = new LivePipe(); recognitionPipe = p;
                    var ready = await p.Start(false);
                    if (token != generation || liveClosing) return;
                    if (!ready.Ok) throw new IOException(ready.Error);
                }
                var r = await recognitionPipe.Send(new { action = "regions", Width = frame.Width, Height = frame.Height, BoardImage = frame.BoardImage, FeedImage = frame.FeedImage, B = live.Config.Board, F = live.Config.Feed, Stamp = frame.Stamp, Utc = frame.Utc, Name = store.Data.Settings.PlayerName, Columns = live.Config.Columns });
                if (token != generation || liveClosing || !liveRequested) return;
                if (r == null || !r.Ok) throw new IOException(r == null ? "Empty OCR response" : r.Error);
                recognitionMilliseconds = timer.ElapsedMilliseconds; recognitionFailures = 0;
                // Parses the capture time as round-trip UTC; if unparsable, the current time is
                // used.
                DateTime source; if (!DateTime.TryParse(r.Utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out source)) source = DateTime.UtcNow;
                // A result more than 8 s older than now is discarded and stability is reset, so a
                // backlog cannot store stale totals.
                if (DateTime.UtcNow - source > TimeSpan.FromSeconds(8)) { stable.Reset(); recognitionState = "OCR fell behind; stale result discarded. Preview continues."; return; }
                bool changed = false;
                // A TargetBoard result is used as is; otherwise the raw board text is parsed
                // locally with the player name and column layout.
                if (r.TargetBoard != null || r.Board != null)
                {
                    var board = r.TargetBoard;
                    lastBoardText = board != null ? board.Debug : r.Board.Text;
                    var value = board != null ? board.Stats : LiveParser.Board(r.Board, store.Data.Settings.PlayerName, r.Width, live.Config);
                    boardVisible = board != null ? board.Visible : value.Count > 0;
                    recognitionState = board != null ? board.Status : (value.Count == 0 ? "Waiting for your visible scoreboard row." : "Scoreboard found. Confirming an independent second reading.");
                    // Only readings accepted by StableReading are stored; until then the state
                    // asks for an independent second reading.
                    if (stable.Accept(value, source))
                    {
                        recognitionState = "Stable scoreboard read. These are totals, not added kill-feed estimates.";
                        string key = LiveParser.Key(value);
                        // An accepted reading equal to the last stored one, by key, is not stored
                        // again.
                        if (key != latestKey)
                        {
                            var previous = live.Snapshots.LastOrDefault(q => q.BlockId == block);
                            // A drop in kills or deaths against the block's previous snapshot
                            // starts a new block; for example kills going from 12 to 3.
                            bool reset = previous != null && new[] { "Kills", "Deaths" }.Any(k => previous.Stats.ContainsKey(k) && value[k] < previous.Stats[k]);
                            if (reset) NewBlock("Possible counter reset or OCR correction; match boundary is unverified.");
                            // Reaching 10,000 snapshots throws into the catch below, which counts
                            // as a recognition failure.
                            if (live.Snapshots.Count >= 10000) throw new IOException("Observation limit reached. Export and clear live records.");
                            live.Snapshots.Add(new LiveSnapshot { Id = Util.Id(), Utc = source.ToString("o"), SessionId = currentSession, BlockId = block, Player = store.Data.Settings.PlayerName, Stats = value, Note = reset ? "Possible reset; check boundary" : "0.3.0 isolated player row and labeled cells; two matching reads; unreviewed" });
                            latestKey = key; changed = true;
                        }
                    }
                }
                if (r.TargetFeed != null)
                {
                    lastFeedText = r.TargetFeed.Status + "\r\n" + r.TargetFeed.Debug;
                    // Feed names can also be visible on a scoreboard. Classifying
                    // that kills/deaths column as events would create nonsense.
                    if (!boardVisible)
                        foreach (var f in feedTracks.Update(r.TargetFeed.Entries, source))
                        {
                            // Reaching 20,000 feed candidates throws into the catch below in the
                            // same way.
                            if (live.Feed.Count >= 20000) throw new IOException("Feed observation limit reached. Export before clearing records.");
                            f.SessionId = currentSession; f.BlockId = block; live.Feed.Add(f); changed = true;
                        }
                }
                liveDebug.Text = "SCOREBOARD READER\r\n" + lastBoardText + "\r\n\r\nFEED READER\r\n" + lastFeedText;
                // The live file is written only when a snapshot or feed candidate was added.
                if (changed) { SaveLive(); RefreshLiveLists(); RefreshLiveStatus(); }
                DisplayPipelineState();
            }
            catch (Exception e)
            {
                // Errors from a stopped or replaced run are dropped without counting.
                if (token != generation || liveClosing) return;
                recognitionFailures++; store.Log("Recognition pipeline: " + e.Message);
                LivePipe p = recognitionPipe; recognitionPipe = null; if (p != null) p.Dispose();
                stable.Reset(); recognitionState = "Recognition error; no stats guessed: " + e.Message;
                // Three consecutive recognition errors stop tracking; fewer rebuild the pipe on
                // the next read, 2 s later.
                if (recognitionFailures >= 3) StopLive("Stopped after three recognition errors: " + e.Message);
                else { nextRead = DateTime.UtcNow.AddSeconds(2); DisplayPipelineState(); }
            }
            finally { if (token == generation) recognitionBusy = false; }
        }

        /// <summary>
        /// Loads and validates website-sync.json, builds the Website sync page, and starts a 1 s
        /// timer that calls PumpSync.
        /// </summary>
        void BuildWebsiteSync()
        {
            syncPath = Path.Combine(store.Root, "website-sync.json");
            // A file that parses to null, has the wrong schema or lacks its lists throws and is
            // left unchanged on disk.
            if (File.Exists(syncPath)) { website = Store.Json().Deserialize<WebsiteSyncState>(File.ReadAllText(syncPath)); if (website == null || website.Schema != 1 || website.Pending == null || website.Acknowledged == null) throw new InvalidDataException("Website-sync settings are unreadable. The file was preserved."); }
            SyncTransport.Origin(website.Origin, false);
            // The acknowledged ids are copied into syncAck for quick lookups during queuing and
            // pruning.
            foreach (string id in website.Acknowledged) syncAck.Add(id);
            var p = pages["Website sync"];
            LabelAt(p, "Live website connection", 0, 0, 960, 45, 25);
            LabelAt(p, "Secure, optional uploads to your RECON site. No Tracker.gg dependency for these observations.", 0, 51, 950, 46, 11, Muted);
            connectionInfo = LabelAt(p, "", 0, 105, 960, 70, 13, Accent);
            Btn(p, "Open pairing page", 0, 185, 205, () => OpenSyncPage("https://stats-portal.example/companion"), true);
            pairingCode = Box(p, "One-time pairing code from your RECON administrator", 0, 240, 610);
            // The pairing code is masked like a password while typed.
            pairingCode.UseSystemPasswordChar = true;
            Btn(p, "Pair this PC", 627, 262, 170, () => PairWebsite(), true);
            syncEnabled = Check(p, "Upload new accepted scoreboard readings and a tracking-status heartbeat.", 0, 321, 940); syncEnabled.Checked = website.Enabled;
            syncFeed = Check(p, "Also upload experimental kill-feed estimates, including the other players' visible nicknames.", 0, 370, 950); syncFeed.Checked = website.IncludeFeed;
            LabelAt(p, "Off by default. The site administrator controls whether your profile is private or public.\nNo screenshots, video, audio, Steam credentials or raw scene text are uploaded.\nOnly readings collected after you opt in are queued. Existing local records are preserved.", 0, 426, 950, 92, 11, Muted);
            Btn(p, "Save upload settings", 0, 545, 205, () => SaveSyncSettings(), true);
            Btn(p, "Sync now", 220, 545, 145, delegate { nextSync = DateTime.MinValue; PumpSync(); });
            Btn(p, "Open my live profile", 380, 545, 205, () => { if (string.IsNullOrEmpty(website.ProfileUrl)) throw new InvalidOperationException("Pair this PC first."); OpenSyncPage(website.ProfileUrl); });
            Btn(p, "Disconnect this PC", 600, 545, 205, () => DisconnectSync());
            syncStatus = LabelAt(p, "", 0, 604, 950, 118, 12, Accent);
            LabelAt(p, "Uploads retry with the same observation IDs, so an interrupted connection cannot add the same record twice.\nExperimental feed events are never added to scoreboard totals. A readable scoreboard is still required for those totals.\nYour device token is protected with Windows current-user encryption. Use the website to revoke a device immediately.\nThe website automatically refreshes while open; stale values retain their actual observation time.", 0, 747, 952, 134, 11, Muted);
            syncTransport = new SyncTransport();
            syncTimer = new Timer { Interval = 1000 };
            syncTimer.Tick += delegate { PumpSync(); };
            syncTimer.Start();
            UpdateSyncStatus();
        }
        /// <summary>
        /// Opens a link only if it is absolute https on port 443 to the one expected host with no
        /// user info; anything else throws.
        /// </summary>
        void OpenSyncPage(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "stats-portal.example" || u.Port != 443 || u.UserInfo.Length > 0)
                throw new InvalidOperationException("Invalid RECON profile address.");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        void UpdateSyncStatus()
        {
            if (syncStatus == null) return;
            // Only the first eight characters of the device id are shown.
            connectionInfo.Text = string.IsNullOrEmpty(website.DeviceId) ? "Not paired. Create a code on the website to connect this PC." : "Paired player: " + website.PlayerName + "\nRECON device: " + website.DeviceId.Substring(0, 8) + " | Visibility is controlled on the website.";
            syncStatus.Text = (website.Enabled ? "Uploads enabled" : "Uploads off") + " | Pending observations: " + website.Pending.Count + "\nLast successful connection: " + (string.IsNullOrEmpty(website.LastSuccessUtc) ? "not yet" : Util.When(website.LastSuccessUtc)) + "\n" + syncMessage;
        }
        /// <summary>
        /// Exchanges a one-time code for a device token and replaces the whole sync state with the
        /// new pairing.
        /// </summary>
        async void PairWebsite()
        {
            if (syncBusy) { MessageBox.Show(this, "Wait for the current website request to finish.", "RECON"); return; }
            string code = pairingCode.Text.Trim();
            // Codes shorter than 25 or longer than 80 characters are refused before any request is
            // made.
            if (code.Length < 25 || code.Length > 80) { MessageBox.Show(this, "Paste the one-time code from the RECON pairing page.", "RECON"); return; }
            syncBusy = true; var generationAtStart = ++syncGeneration;
            try
            {
                var body = Store.Json().Serialize(new { code });
                SyncReply response = await syncTransport.Post(website.Origin, "/api/companion/pair", body, null, false);
                if (generationAtStart != syncGeneration || closing) return;
                // The reply must have protocol 1, a token, a device id of 32 lowercase hex
                // characters and a player name, or pairing fails.
                if (response.protocol != 1 || string.IsNullOrEmpty(response.token) || !System.Text.RegularExpressions.Regex.IsMatch(response.device_id ?? "", "^[a-f0-9]{32}$") || string.IsNullOrWhiteSpace(response.player_name)) throw new IOException("Pairing response is incomplete.");
                // The new state keeps only the origin; the token is stored protected, and uploads
                // start disabled until the user opts in.
                website = new WebsiteSyncState { Origin = website.Origin, DeviceId = response.device_id, PlayerName = response.player_name, ProfileUrl = response.profile_url, ProtectedToken = SyncProtection.Protect(response.token) };
                syncAck.Clear(); pairingCode.Clear(); syncEnabled.Checked = false; syncFeed.Checked = false;
                SyncProtection.Write(syncPath, website); syncFailures = 0;
                syncMessage = "Paired successfully. Check Upload new readings and save to opt in. Existing historical records will not be uploaded.";
            }
            catch (Exception ex) { syncMessage = "Pairing failed: " + ex.Message; }
            finally { syncBusy = false; UpdateSyncStatus(); }
        }
        /// <summary>
        /// Turning uploads on needs a pairing and a paired name equal to the saved in-game name.
        /// </summary>
        void SaveSyncSettings()
        {
            if (syncEnabled.Checked && string.IsNullOrEmpty(website.ProtectedToken)) throw new InvalidOperationException("Pair this PC before enabling uploads.");
            if (syncEnabled.Checked && website.PlayerName != store.Data.Settings.PlayerName) throw new InvalidOperationException("The paired name must match your exact in-game name in Live tracking.");
            // SinceUtc is set only when uploads switch from off to on, so only readings observed
            // after opting in are queued.
            if (syncEnabled.Checked && !website.Enabled) website.SinceUtc = DateTime.UtcNow.ToString("o");
            website.Enabled = syncEnabled.Checked; website.IncludeFeed = syncFeed.Checked;
            // Turning the feed option off also removes queued feed records.
            if (!website.IncludeFeed) website.Pending = website.Pending.Where(s => Store.Json().Deserialize<UploadRecord>(s).kind != "feed_estimate").ToList();
            // Incrementing syncGeneration drops any reply still in flight, and nextSync lets the
            // next tick upload at once.
            syncGeneration++;
            SyncProtection.Write(syncPath, website); syncFailures = 0; nextSync = DateTime.MinValue;
            syncMessage = website.Enabled ? "Saved. New accepted readings will upload; old local history will not be backfilled." : "Saved. No further uploads will start. Local tracking can continue.";
            UpdateSyncStatus();
        }
        /// <summary>
        /// Forgets the pairing and acknowledged ids locally; already recorded games stay.
        /// </summary>
        void DisconnectSync()
        {
            if (MessageBox.Show(this, "Forget this PC's pairing and stop future uploads? Local game records remain. To revoke the token everywhere or hide an already public profile, use the website's device controls.", "Disconnect RECON", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            syncGeneration++;
            website = new WebsiteSyncState(); syncAck.Clear(); syncEnabled.Checked = false; syncFeed.Checked = false;
            SyncProtection.Write(syncPath, website); syncMessage = "Disconnected locally. Game records were not deleted."; UpdateSyncStatus();
        }
        /// <summary>
        /// The snapshot id goes into every upload, so a retried batch carries the same ids.
        /// </summary>
        static string SnapshotUpload(LiveSnapshot s)
        {
            return Store.Json().Serialize(new { id = s.Id, kind = "scoreboard", block_id = s.BlockId, observed_utc = s.Utc, companion_version = "0.3.0", stats = s.Stats });
        }
        static string FeedUpload(FeedObservation f)
        {
            return Store.Json().Serialize(new { id = f.Id, kind = "feed_estimate", block_id = f.BlockId, observed_utc = f.Utc, companion_version = "0.3.0", @event = new { kind = f.Kind, killer = f.Killer, victim = f.Victim } });
        }
        /// <summary>
        /// Adds qualifying snapshots and feed candidates to the pending queue, skipping any id
        /// already acknowledged or queued.
        /// </summary>
        void QueueForSync()
        {
            DateTime since;
            if (!website.Enabled || !DateTime.TryParse(website.SinceUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out since)) return;
            var pendingIds = new HashSet<string>(website.Pending.Select(s => Store.Json().Deserialize<UploadRecord>(s).id));
            bool changed = false;
            Action<string,string> add = delegate (string id, string json)
            {
                if (syncAck.Contains(id) || pendingIds.Contains(id)) return;
                // Past 10,000 queued records an IOException is thrown, which PumpSync reports and
                // backs off from.
                if (website.Pending.Count >= 10000) throw new IOException("Upload queue reached 10,000 observations. Records remain local; reconnect or export them before continuing.");
                website.Pending.Add(json); pendingIds.Add(id); changed = true;
            };
            foreach (var s in live.Snapshots)
            {
                DateTime observed;
                // Only snapshots for the paired player, observed at or after the opt-in time, are
                // queued.
                if (s.Player == website.PlayerName && DateTime.TryParse(s.Utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out observed) && observed >= since) add(s.Id, SnapshotUpload(s));
            }
            if (website.IncludeFeed)
            {
                foreach (var f in live.Feed)
            {
                DateTime observed;
                // Feed candidates also need the matching reader version and an observation time at
                // or after opt-in.
                if (f.ReaderVersion == "0.3.0" && DateTime.TryParse(f.Utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out observed) && observed >= since) add(f.Id, FeedUpload(f));
            }
            }
            // The sync file is rewritten only when something was queued.
            if (changed) SyncProtection.Write(syncPath, website);
        }
        /// <summary>
        /// Runs from the 1 s timer and the Sync now button; queues new records, posts up to 25, and
        /// removes those the site acknowledges.
        /// </summary>
        async void PumpSync()
        {
            if (closing || liveClosing || syncBusy || !website.Enabled || DateTime.UtcNow < nextSync || syncTransport == null) return;
            syncBusy = true; int token = syncGeneration;
            try
            {
                // Uploads stop while the in-game name differs from the paired name.
                if (website.PlayerName != store.Data.Settings.PlayerName) throw new InvalidOperationException("Upload paused: the in-game name differs from the paired name.");
                QueueForSync();
                var batch = website.Pending.Take(25).ToList();
                // The body is assembled by hand; the player name goes through the serializer for
                // escaping and each record is already a JSON string.
                string body = "{\"protocol\":1,\"player_name\":" + Store.Json().Serialize(website.PlayerName) + ",\"version\":\"0.3.0\",\"activity\":\"" + ((liveRequested && game) ? "tracking" : "idle") + "\",\"feed_shared\":" + (website.IncludeFeed ? "true" : "false") + ",\"records\":[" + string.Join(",", batch) + "]}";
                SyncReply response = await syncTransport.Post(website.Origin, "/api/companion/observations", body, SyncProtection.Unprotect(website.ProtectedToken), false);
                if (token != syncGeneration || closing || liveClosing) return;
                if (!response.ok || response.acknowledged == null) throw new IOException("Website did not acknowledge the batch. It remains queued.");
                var sent = new HashSet<string>(batch.Select(s => Store.Json().Deserialize<UploadRecord>(s).id));
                // The acknowledgment must only name ids from this batch; otherwise nothing is
                // removed from the queue.
                if (response.acknowledged.Any(id => !sent.Contains(id))) throw new IOException("Invalid acknowledgment. No queued records were removed.");
                foreach (var id in response.acknowledged) if (syncAck.Add(id)) website.Acknowledged.Add(id);
                // Every acknowledged id, not only those in this batch, is pruned from the queue.
                website.Pending = website.Pending.Where(s => !syncAck.Contains(Store.Json().Deserialize<UploadRecord>(s).id)).ToList();
                website.LastSuccessUtc = DateTime.UtcNow.ToString("o");
                // A non-empty queue is retried after 2 s, an empty one after 5 s.
                SyncProtection.Write(syncPath, website); syncFailures = 0; nextSync = DateTime.UtcNow.AddSeconds(website.Pending.Count > 0 ? 2 : 5);
                syncMessage = "RECON acknowledged " + response.acknowledged.Count + " observations. The website updates automatically while open.";
            }
            catch (Exception ex)
            {
                if (token != syncGeneration || closing || liveClosing) return;
                syncFailures++;
                var failure = ex as SyncFailure;
                // Statuses 401, 403, 409 and 422 are treated as permanent and turn uploads off
                // until the user acts.
                bool permanent = failure != null && (failure.Status == 401 || failure.Status == 403 || failure.Status == 409 || failure.Status == 422);
                // Backoff doubles per failure and caps at 120 s: one failure waits 2 s, three wait
                // 8 s, six wait 64 s, seven or more wait 120 s.
                nextSync = DateTime.UtcNow.AddSeconds(Math.Min(120, Math.Pow(2, Math.Min(7, syncFailures))));
                syncMessage = "Upload waiting: " + ex.Message + " Local observations are preserved.";
                if (permanent) { website.Enabled = false; syncEnabled.Checked = false; SyncProtection.Write(syncPath, website); syncMessage += " Uploads paused. Check pairing or contact the administrator."; }
            }
            finally { syncBusy = false; if (!closing && !liveClosing) UpdateSyncStatus(); }
        }
        /// <summary>
        /// Incrementing syncGeneration first makes an in-flight reply return without touching
        /// state, before the timer and transport are disposed.
        /// </summary>
        void CloseWebsiteSync()
        {
            syncGeneration++;
            if (syncTimer != null) { syncTimer.Stop(); syncTimer.Dispose(); }
            if (syncTransport != null) syncTransport.Dispose();
        }
    }
}

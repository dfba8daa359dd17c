/*
 * Runs the main recovery window. A side navigation switches one host panel between a home summary
 * and a results page, and the results page holds a kind tree, a filterable hit grid, a quick
 * preview pane and restore controls. A scan opens or reconnects a Source and runs RecoveryScanner
 * on a worker task; the worker pushes hits into a concurrent queue, and a 150 ms UI timer drains
 * that queue into the hits list and grid while it redraws progress. The busy flag is set only
 * through Busy and gates most commands, and the single cancel field is created by whichever long
 * operation starts and disposed in that operation's finally block. Filtering by extension, kind
 * and search text is applied only when grid rows are built, so changing it rebuilds rows without a
 * rescan. Sessions store the source, position, types, hits, mode, filter and policy so that a
 * later scan can resume.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Security.Cryptography;
using Timer = System.Windows.Forms.Timer;
namespace RecoverDesk {
internal class MainForm : Form {
/// <summary>
/// Declared with a string lParam so Unicode text goes straight into a window message; the form
/// calls it once, to put hint text into the search box.
/// </summary>
[DllImport("user32.dll", EntryPoint="SendMessage", CharSet=CharSet.Unicode)]
static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
/// <summary>
/// Side navigation captions. Their order matters: Navigate dispatches on the index (0 shows home, 1
/// opens the wizard, 2 shows results, 3 to 5 open menus, 6 opens settings), and NavGlyphs is read
/// at the same index.
/// </summary>
static readonly string[] NavLabels = { "Přehled", "Nové hledání", "Nalezené soubory", "Obrazy disků",
    "Uložené relace", "Nástroje", "Nastavení" };
static readonly string[] NavGlyphs = { "home", "search", "folder", "disk", "history", "wrench", "gear" };
/// <summary>
/// Display names for the three scan modes, indexed by mode.SelectedIndex; the mode combo filled in
/// the constructor lists its items in the same order.
/// </summary>
static readonly string[] ModeNames = { "Rychlé hledání", "Hloubkové hledání", "Detailní hledání" };
/// <summary>
/// Message box hook used by ChosenFor, Guarded and KeepRam; as a static field it can be replaced as
/// a whole. An OK-only box gets the information icon, and every other button set gets the warning
/// icon.
/// </summary>
internal static Func<IWin32Window, string, string, MessageBoxButtons, DialogResult> Prompt = (owner, text, caption, buttons) =>
    MessageBox.Show(owner, text, caption, buttons, buttons == MessageBoxButtons.OK ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
Panel screenHost, resultPanel;
Panel homePanel;
Label homeOutcome, homeStats, homeSource;
Button homeResults, homeResume;
Button[] nav;
Label percentLabel, heading;
Panel homeTiles;
IconLabel stateLabel, foundLabel, shownLabel;
UiButton primaryAction, targetButton;
UiButton[] chips;
TableLayoutPanel progressCard, toolbar, content;
FlowLayoutPanel chipRow;
Panel searchBox;
TreeView tree;
TreeNode rootNode, foundNode;
TreeNode[] kindNodes;
/// <summary>
/// category -1 means all kinds, otherwise a Kinds index. treeCount starts at -1 so it cannot equal
/// hits.Count before the first RefreshTree.
/// </summary>
int category = -1, treeCount = -1;
DateTime treeStamp;
/// <summary>
/// Ticked hits, kept apart from the grid selection. While it holds anything, Chosen uses it instead
/// of the selected rows, and RebuildGrid trims it to hits so removed hits cannot stay ticked.
/// </summary>
readonly HashSet<Hit> checkedHits = new HashSet<Hit>();
string lastOutcome;
/// <summary>
/// Navigation requested while a scan was running: -1 none, -2 return home, 0 reopen the wizard at
/// step 0. Scan's finally block reads and resets it, and only values of 0 or more reopen the
/// wizard, because every scan that ends with an outcome goes home anyway.
/// </summary>
int backAfterScan = -1;
TextBox query = new TextBox();
string checkpointPath;
/// <summary>
/// Progress of the metadata phase, written by the scanner's phase callback with Interlocked and
/// read the same way by the UI timer.
/// </summary>
long metadataDone, metadataTotal;
ScanSetup setup;
ExtensionFilter displayFilter = new ExtensionFilter();
ExtensionPicker filterPicker = new ExtensionPicker();
Label headerSummary = new Label();
Label rights = new Label();
ComboBox mode = new ComboBox();
ComboBox drive = new ComboBox();
/// <summary>
/// Mode index of the current or last scan. Mode 0 reports record counts instead of byte positions,
/// shows no time remaining, restarts from 0 on resume, and is marked as at the end of the source
/// once it returns.
/// </summary>
int scanMode = 1;
string metadataStatus = "";
TextBox image = new TextBox();
TextBox dest = new TextBox();
RadioButton disk = new RadioButton(), img = new RadioButton();
Grid grid = new Grid();
Label status = new Label();
LinearProgressBar bar = new LinearProgressBar();
TableLayoutPanel actions;
Button restore, preview;
CancellationTokenSource cancel;
/// <summary>
/// hits is changed only on the UI thread, and worker finds reach it through pending. source is
/// disposed and replaced whenever a new source is prepared, reconnected or loaded from a session.
/// </summary>
Source source; List<Hit> hits = new List<Hit>(); bool busy;
bool scanning;
/// <summary>
/// scanTypes is the type set handed to the scanner and saved in sessions. scanPosition is written
/// by the worker through Interlocked.Exchange and read with Interlocked.Read on the UI side.
/// </summary>
HashSet<string> scanTypes = new HashSet<string>(); long scanPosition;
/// <summary>
/// Hand-off from the scanner thread to the UI thread; Scan replaces it with a new queue for each
/// run, and LoadSession does the same for each load.
/// </summary>
ConcurrentQueue<Hit> pending = new ConcurrentQueue<Hit>();
/// <summary>
/// Runs only while a scan is in progress: Scan starts it just before the worker and stops it in its
/// finally block.
/// </summary>
readonly Timer liveTimer = new Timer { Interval = 150 };
CheckedListBox formats = new CheckedListBox(); ExtensionFilter scanFilter;
readonly ToolTip hints = new ToolTip { AutoPopDelay = 14000, InitialDelay = 500, ReshowDelay = 150 };
FlowLayoutPanel upperTools;
Button elevateButton;
Label selectionInfo = new Label();
QuickPreview quick = new QuickPreview();
/// <summary>
/// Hits whose quick preview reported Confirmed; Quality then labels them as previewable. A fresh
/// scan clears it when it replaces the source.
/// </summary>
readonly HashSet<Hit> previewed = new HashSet<Hit>();
readonly List<Button> extraButtons = new List<Button>();
/// <summary>
/// Debounce for the quick preview: SelectionChanged restarts it on every change, so RenderSelection
/// runs only after 300 ms without a further change.
/// </summary>
readonly Timer selectionTimer = new Timer { Interval = 300 };
Stopwatch scanClock = new Stopwatch(); long scanStart;
/// <summary>
/// Sampled fingerprint of the current source, taken when it is prepared or loaded from a session;
/// ReconnectSource accepts a device only if SourceIdentity.Matches agrees with it.
/// </summary>
string expectedSourceFingerprint;
/// <summary>
/// previewTask is the running quick preview load. previewVersion is bumped on every new request or
/// clear, so a load that finishes after a newer request sees a different version and discards its
/// result.
/// </summary>
Task previewTask; int previewVersion;
/// <summary>
/// policy holds the current settings. scanPolicy is the copy the current or last scan uses and the
/// one saved with sessions, so settings changed during a scan wait for the next fresh scan.
/// </summary>
RecoveryPolicy policy, scanPolicy;
readonly RamStore ramStore = new RamStore();
string scanPhase = "";
Button ramButton;
/// <summary>
/// The restore button title is the only one that passes true as the third argument, the same flag
/// BuildHome passes for its main results button.
/// </summary>
Button Button(string title, Action action) { return Theme.Button(title, action, title == "Obnovit vybrané"); }
/// <summary>
/// Set on mouse down when the pointer is in the tick area of the name column, so a double-click
/// there toggles ticks without opening a preview.
/// </summary>
bool overCheck;
/// <summary>
/// Drives the tick mark drawn in the name column header; it is true only while every shown row is
/// ticked.
/// </summary>
bool allShownChecked;
/// <summary>
/// Re-entrancy guard for FitToolbar. Its own layout calls raise the Resize events that would call
/// it again.
/// </summary>
bool fitting;

/// <summary>
/// Construction order matters. BuildShell creates screenHost and resultPanel before BuildResults
/// fills the page and BuildHome adds the hidden home panel, and Busy needs the restore and preview
/// buttons that BuildResults creates. The first scan starts from the Shown event, so the wizard's
/// choices are scanned only after the window is on screen.
/// </summary>
public MainForm(ScanSetup configuration) {
    // Each holder gets its own copy, so later edits to policy cannot change setup's policy or the
    // policy of a running scan.
    setup = configuration; policy = configuration.Policy.Copy(); scanPolicy = policy.Copy();
    displayFilter = configuration.Filter.Copy();
    Text = "RecoverDesk " + BuildInfo.Version + " – obnova dat";
    // The remembered size is applied here and is clamped to the screen's working area further
    // down, after Theme.Apply has run.
    var remembered = Preferences.Load(); Width = remembered.Width; Height = remembered.Height;
    MinimumSize = new Size(980, 620); StartPosition = FormStartPosition.CenterScreen;
    Theme.Apply(this);
    mode.Items.AddRange(new object[] { "Rychlý", "Hloubkový", "Detailní" }); mode.SelectedIndex = setup.Mode;
    disk.Checked = setup.Raw; img.Checked = !setup.Raw; image.Text = setup.Raw ? "" : setup.SourcePath; dest.Text = setup.Destination;
    BuildShell();
    BuildResults();
    selectionTimer.Tick += delegate { RenderSelection(); };
    Busy(false);
    // Every 150 ms the timer moves at most 300 queued hits into the list and grid, so a burst of
    // finds cannot stall the UI thread. It refreshes the tree counts at most once a second, and
    // only when the hit count changed.
    liveTimer.Tick += delegate {
        DrainResults(300);
        if (hits.Count != treeCount && (DateTime.UtcNow - treeStamp).TotalSeconds >= 1) RefreshTree();
        if (scanning && source != null) {
            var position = Interlocked.Read(ref scanPosition);
            // Percent of bytes passed, capped at 100; for example, position 5 GiB of a 20 GiB
            // source gives 25.
            bar.Value = (int)Math.Min(100, position * 100.0 / source.Length);
            // Status starts with a stopping or scanning word. Mode 0 then shows records done out
            // of total plus I/O, other modes show position out of length plus I/O, and found and
            // shown counts follow, with the latest metadata message added for mode 0.
            status.Text = (cancel != null && cancel.IsCancellationRequested ? "Zastavuji… " : "Prohledávám… ")
                + (scanMode == 0 ? "Záznamy/adresáře " + Interlocked.Read(ref metadataDone) + " / " + Interlocked.Read(ref metadataTotal)
                   + " · I/O " + FormatBytes(Interlocked.Read(ref source.BytesRead))
                : "Prohledáno " + FormatBytes(position)
                + " / " + FormatBytes(source.Length) + " · I/O " + FormatBytes(Interlocked.Read(ref source.BytesRead))) + " · Nalezeno " + hits.Count + " · Zobrazeno " + grid.Rows.Count
                + (scanMode == 0 ? " · " + metadataStatus : "");
            var seconds = scanClock.Elapsed.TotalSeconds;
            // Hours are counted past a day, so 26 hours show as 26:00:00.
            Func<TimeSpan, string> clock = t => ((long)t.TotalHours).ToString("00") + t.ToString(@"\:mm\:ss");
            // Rate counts only the bytes passed since scanStart, so a resumed scan is not credited
            // with the part covered earlier. Remaining time divides bytes left by that rate,
            // capped at 31,536,000 seconds (8760:00:00); 10 GiB left at 100 MiB/s gives 102.4 s,
            // shown as 00:01:42.
            var rate = seconds > 0 ? (position - scanStart) / seconds : 0; var remaining = scanMode != 0 && rate > 0
                ? clock(TimeSpan.FromSeconds(Math.Min(31536000.0, (source.Length - position) / rate))) : "—";
            // The scan phase message is appended before UpdateCard runs and before the time part
            // is added.
            status.Text += string.IsNullOrEmpty(scanPhase) ? "" : " · " + scanPhase;
            UpdateCard();
            // Mode 0 shows items per second from metadataDone; other modes show the byte rate and
            // the estimate computed above.
            status.Text += " · Čas " + clock(scanClock.Elapsed) + " · "
                + (scanMode == 0 ? (seconds > 0 ? (Interlocked.Read(ref metadataDone) / seconds).ToString("0") + " položek/s" : "—")
                : FormatBytes((long)rate) + "/s · Zbývá přibl. " + remaining);
        }
    };
    // While any operation runs, closing is refused and the operation is asked to stop, and the
    // user closes again once it ends. When idle with an open source, preferences are saved and the
    // source is disposed here.
    FormClosing += delegate(object s, FormClosingEventArgs e) {
        if (busy) { e.Cancel = true; cancel.Cancel(); status.Text = "Zastavuji… po dokončení lze okno zavřít."; }
        else if (source != null) { SavePreferences(); source.Dispose(); source = null; }
    };
    // Keeps the remembered size inside the working area, leaving margins of 24 and 30 pixels.
    var screen = Screen.FromControl(this).WorkingArea;
    Size = new Size(Math.Min(Width, screen.Width - 24), Math.Min(Height, screen.Height - 30));
    BuildHome();
    SelectionChanged();
    // Runs after both screens exist; FitCard, FitContent and FitToolbar then size the card, the
    // content columns and the toolbar for the starting width.
    Theme.Finish(this, homePanel, resultPanel, this.filterPicker);
    FitCard();
    FitContent();
    FitToolbar();
    // The first scan uses the configuration the wizard returned in Main.
    Shown += delegate { Scan(false); };
    FormClosed += delegate { SavePreferences(); selectionTimer.Dispose(); hints.Dispose(); };
}
/// <summary>
/// Home screen: fixed-height rows for the title, last outcome, stat tiles, source text and actions,
/// then a filling row for a note. The panel is added hidden to screenHost and is shown later by
/// ShowHome.
/// </summary>
void BuildHome() {
    homePanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Padding = new Padding(30) };
    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
    foreach (var height in new[] { 58, 50, 118, 96, 70 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    homePanel.Controls.Add(layout);
    var title = Theme.Label("Přehled", 22f, true); title.AutoSize = false; title.Dock = DockStyle.Fill; title.Margin = Padding.Empty; layout.Controls.Add(title, 0, 0);
    homeOutcome = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Ink, Font = Theme.Font(12f), Padding = new Padding(0, 12, 0, 0) };
    layout.Controls.Add(homeOutcome, 0, 1);
    homeStats = new Label { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22),
        ForeColor = Theme.Ink, Font = Theme.Font(17f, true) };
    homeTiles = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas, Margin = new Padding(0, 6, 0, 6) };
    // Tile width depends on the panel width, so a resize repaints the tiles.
    homeTiles.Resize += delegate { homeTiles.Invalidate(); };
    // Draws three equal tiles whose values are read live from hits, the grid and setup on each
    // paint. At scale 1 a 900 px panel gives a tile width of (900 - 2 * 14) / 3 = 290, with tiles
    // at x 0, 304 and 608; a tile is never narrower than Theme.S(120).
    homeTiles.Paint += delegate(object sender, PaintEventArgs e) {
        string[] captions = { "Nalezeno souborů", "Zobrazeno podle filtru", "Zdroj" };
        string[] values = { hits.Count.ToString(), grid.Rows.Count.ToString(),
            setup.DisplayName ?? Path.GetFileName(setup.SourcePath ?? "") ?? "—" };
        string[] names = { "search", "file", "disk" };
        int gap = 14, width = Math.Max(Theme.S(120), (homeTiles.Width - Theme.S(2) * gap) / 3);
        var height = homeTiles.Height - 1;
        for (int i = 0; i < 3; i++) {
            var rect = new Rectangle(i * (width + gap), 0, width - 1, height);
            e.Graphics.FillRectangle(Brushes.White, rect);
            using (var pen = new Pen(Theme.Line)) e.Graphics.DrawRectangle(pen, rect);
            Icons.Draw(e.Graphics, names[i], new Rectangle(rect.X + Theme.S(22), rect.Y + Theme.S(22), Theme.S(26), Theme.S(26)), Theme.Blue);
            TextRenderer.DrawText(e.Graphics, captions[i], Theme.Font(9.5f),
                new Rectangle(rect.X + Theme.S(60), rect.Y + Theme.S(18), rect.Width - Theme.S(70), Theme.S(22)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // The source name uses a smaller font than the two counts, and every value is cut with
            // an ellipsis to stay on one line.
            TextRenderer.DrawText(e.Graphics, values[i], Theme.Font(i == 2 ? 13 : 20, true), new Rectangle(rect.X + Theme.S(60), rect.Y + Theme.S(42), rect.Width - Theme.S(70), rect.Height - Theme.S(50)), Theme.Ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    };
    layout.Controls.Add(homeTiles, 0, 2);
    homeSource = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, Padding = new Padding(0, 18, 0, 0) }; layout.Controls.Add(homeSource, 0, 3);
    var actionsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
    // homeResults and homeResume are kept as fields because UpdateHome enables them by whether a
    // source is open and whether its scan stopped short of the end.
    homeResults = Theme.Button("Zobrazit nálezy", () => ShowResults(), true);
    homeResume = Theme.Button("Pokračovat ve skenu", () => Scan(true), false);
    actionsFlow.Controls.Add(homeResults);
    actionsFlow.Controls.Add(Theme.Button("Nové hledání…", NewWizard, false));
    actionsFlow.Controls.Add(homeResume);
    actionsFlow.Controls.Add(Theme.Button("Načíst relaci", LoadSession, false));
    layout.Controls.Add(actionsFlow, 0, 4);
    var note = new Label { Text = "Poslední nálezy zůstávají v paměti i při návratu na tuto obrazovku.\n"
        + "Nové hledání nahradí nálezy i snímky v RAM až po úspěšné přípravě zdroje.", Dock = DockStyle.Fill, ForeColor = Theme.Muted, Padding = new Padding(0, 16, 0, 0) };
    layout.Controls.Add(note, 0, 5);
    screenHost.Controls.Add(homePanel);
    homePanel.Visible = false;
}
/// <summary>
/// Ignored while busy. A chosen folder updates both the read-only destination box and setup, so the
/// next wizard run and SavePreferences see it.
/// </summary>
void ChooseTarget() {
    if (busy) return;
    using (var dialog = new FolderBrowserDialog { Description = "Cíl obnovy na jiném fyzickém disku" }) {
        if (dialog.ShowDialog(this) == DialogResult.OK) { dest.Text = dialog.SelectedPath; setup.Destination = dest.Text; UpdateHeader(); }
    }
}
void NewWizard() { OpenWizard(0); }
/// <summary>
/// The current filter and destination are written into setup first, so the wizard opens with what
/// the results screen shows. Settings the wizard changed are kept even when it is cancelled. Only
/// OK replaces setup, resyncs the controls and starts a fresh scan, and any exception is shown in a
/// message box.
/// </summary>
void OpenWizard(int startStep) {
    if (busy) return;
    try {
        setup.Filter = filterPicker.Get(); setup.Destination = dest.Text;
        using (var wizard = new SetupWizard(setup, startStep, ramStore.Used)) {
            var result = wizard.ShowDialog(this);
            if (wizard.SettingsChanged) { policy = wizard.Result.Policy.Copy(); setup.Policy = policy.Copy(); setup.ImageFirst = policy.ImageFirst; SavePreferences(); }
            if (result != DialogResult.OK) return;
            setup = wizard.Result; policy = setup.Policy.Copy(); displayFilter = setup.Filter.Copy(); filterPicker.Set(displayFilter);
            mode.SelectedIndex = setup.Mode; disk.Checked = setup.Raw; img.Checked = !setup.Raw;
            image.Text = setup.Raw ? "" : setup.SourcePath; dest.Text = setup.Destination; UpdateHeader();
            Scan(false);
        }
    } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Průvodce"); }
}
/// <summary>
/// Uses binary units with thresholds at 1 KiB, 1 MiB and 1 GiB, formatted in the current culture;
/// 1,572,864 gives 1.50 MB and 900 gives 900 B.
/// </summary>
static string FormatBytes(long n) {
    if (n >= 1L << 30) return (n / 1073741824.0).ToString("0.00") + " GB";
    if (n >= 1L << 20) return (n / 1048576.0).ToString("0.00") + " MB";
    if (n >= 1L << 10) return (n / 1024.0).ToString("0.0") + " KB";
    return n + " B";
}
/// <summary>
/// Calls setup.Validate before the path is used, so if validation throws, Scan reaches its generic
/// error handler before any source is opened.
/// </summary>
string PathName() { setup.Validate(); return setup.SourcePath; }
/// <summary>
/// Each dequeued hit joins hits, but only hits that pass Accepts get a row, and the rows are added
/// in one batch. When the grid was empty, the selection is cleared after adding so no row starts
/// out selected. allShownChecked is cleared because the added rows change what the header's
/// all-shown tick covers.
/// </summary>
void DrainResults(int max) {
    var rows = new List<DataGridViewRow>();
    Hit hit; int n = 0;
    // max is tested before TryDequeue, so at most max hits leave the queue; passing int.MaxValue
    // drains it completely.
    while (n++ < max && pending.TryDequeue(out hit)) { hits.Add(hit); if (Accepts(hit)) rows.Add(Row(hit)); }
    if (rows.Count > 0) {
        grid.SuspendLayout();
        try {
            bool empty = grid.Rows.Count == 0;
            allShownChecked = false;
            grid.Rows.AddRange(rows.ToArray());
            if (empty) grid.ClearSelection();
        } finally { grid.ResumeLayout(); }
    }
}
/// <summary>
/// Outcome text for a scan stopped by the hit limit, quoting the current Engine.Limit with group
/// separators.
/// </summary>
static string LimitOutcome { get {
    return "Dosažen limit " + Engine.Limit.ToString("N0") + " nálezů. Zvyšte limit v Nastavení nebo v poli typů "
        + "zvolte jen potřebné přípony a zvolte Pokračovat";
} }
/// <summary>
/// Starts a fresh scan or resumes the last one. A fresh scan prepares a new source and optional
/// image before it discards the old hits, RAM snapshots and previous source; a resume keeps them
/// and continues from scanPosition. The worker runs RecoveryScanner while the live timer drains
/// hits. The finally block drains the rest, rebuilds the grid, writes a last checkpoint, restores
/// state when nothing started and, when there is an outcome, returns to the home screen.
/// </summary>
async void Scan(bool resume = false) {
        if (busy) return;
        // The quick preview reads from source, which a fresh scan may dispose, so its load is
        // awaited first. busy is checked again because other handlers can run during the await.
        if (previewTask != null && !previewTask.IsCompleted) { status.Text = "Dokončuji rozpracovaný náhled…"; await PreviewIdle(); if (busy) return; }
        // refreshState turns true only once the worker is about to start; the finally block uses
        // it to tell a real run from a failed start.
        ShowResults(); backAfterScan = -1; bool refreshState = false;
        var oldPolicy = scanPolicy; string outcome = null;
        try {
        // A resume needs an open source whose scan stopped before the end.
        if (resume && (source == null || scanPosition >= source.Length)) throw new IOException("Není k dispozici rozpracovaný sken.");
        // The limit is clamped to at least 10,000 and at most Engine.MaxLimit, so a policy asking
        // for 5,000 still gets 10,000.
        Engine.Limit = Math.Max(10000, Math.Min(Engine.MaxLimit, policy.MaxHits));
        // A resume with a full list may continue only by narrowing types. If the picker accepts
        // everything, or hits of the chosen types alone already reach the limit, the resume stops
        // with an explanation. Otherwise, after confirmation, hits outside the types are dropped
        // and scanFilter is set, so the scanner receives a keep predicate.
        if (resume && hits.Count >= Engine.Limit) {
            var visible = filterPicker.Get(); int matching = hits.Count(visible.Accepts);
            if (visible.All || matching >= Engine.Limit) throw new IOException("Seznam je plný (" + Engine.Limit.ToString("N0") + " nálezů). Zvyšte limit v Nastavení (nejvýše "
                + Engine.MaxLimit.ToString("N0") + "), nebo v poli typů zvolte jen přípony, které potřebujete, "
                + "a znovu zvolte Pokračovat. Nálezy mimo výběr se ze seznamu odeberou a sken naváže tam, kde skončil.");
            // Cancelling this question returns from inside the try, so the finally block runs with
            // no outcome and the results screen stays.
            if (MessageBox.Show(this, "Ze seznamu se odebere " + (hits.Count - matching)
                + " nálezů mimo zvolené typy a sken bude pokračovat jen pro tyto typy.\n\nPokračovat?", "Limit nálezů", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            displayFilter = visible; scanFilter = visible.Copy();
            hits = hits.Where(visible.Accepts).ToList(); RebuildGrid();
        }
        // A fresh scan never narrows by type.
        if (!resume) scanFilter = null;
        // A resume reuses the open source's path and the previous type set; a fresh scan takes the
        // path from setup and every scan type.
        string path = resume ? source.PathName : PathName();
        var types = resume ? new HashSet<string>(this.scanTypes) : ExtensionFilter.AllScanTypes();
        // The mode cannot change between the stopped part of a scan and its resume.
        if (resume && mode.SelectedIndex != scanMode) throw new IOException("Pro pokračování zachovejte původní režim.");
        if (!resume) scanPolicy = policy.Copy();
        var begin = 0L;
        // On a fresh start the UI is disabled and the token is created before the source is
        // opened, so preparation can be cancelled. The previous source, hits and RAM snapshots are
        // replaced only after preparation and the optional image step succeed, so a failed start
        // keeps the previous results.
        if (!resume) {
            Busy(true); cancel = new CancellationTokenSource(); scanning = true; bar.Value = 0;
            status.Text = "Otevírám zdroj a načítám ověřovací údaje…";
            var prepared = await PrepareSource(path, setup.Raw, cancel.Token);
            // If imaging fails, the source opened by PrepareSource is disposed before the
            // exception is rethrown.
            try { prepared = await ImageBeforeScan(prepared, cancel.Token); }
            catch { prepared.Item1.Dispose(); throw; }
            // A cancel that arrived during preparation disposes the new source and ends the run
            // through the cancellation handler.
            if (cancel.IsCancellationRequested) { prepared.Item1.Dispose(); cancel.Token.ThrowIfCancellationRequested(); }
            // source is switched before the old one is disposed, so the field never refers to a
            // disposed object.
            var oldSource = source; source = prepared.Item1; expectedSourceFingerprint = prepared.Item2;
            if (oldSource != null) oldSource.Dispose();
            ramStore.Clear();
            // Results of the previous source are cleared only at this point, and the position
            // restarts at 0.
            hits.Clear(); grid.Rows.Clear(); scanPosition = 0; previewed.Clear();
        } else {
            // A raw device is looked up and checked against the stored fingerprint before
            // resuming; ReconnectSource swaps source only on a match.
            if (source.Raw) {
                Busy(true); scanning = true; status.Text = "Ověřuji znovu připojený zdroj…"; cancel = new CancellationTokenSource();
                await ReconnectSource(cancel.Token); cancel.Token.ThrowIfCancellationRequested();
            }
            source.Fresh();
            // Mode 0 always restarts from 0; other modes continue at the stored byte position.
            begin = mode.SelectedIndex == 0 ? 0 : scanPosition;
            source.ResetCache();
        }
        // scanStart equals begin, so the byte rate the timer shows counts only this run's
        // progress.
        scanPosition = begin; scanStart = begin; scanClock.Restart(); this.scanTypes = types; scanMode = mode.SelectedIndex;
        metadataStatus = ""; scanPhase = "";
        UpdateHeader();
        pending = new ConcurrentQueue<Hit>();
        Busy(true);
        // cancel already exists after a fresh start or a raw resume; only a resume of an image
        // file creates it here.
        if (cancel == null) cancel = new CancellationTokenSource();
        // refreshState is set right before the worker starts, so every later failure is treated as
        // an ended run whose results are kept and saved.
        scanning = true; refreshState = true; liveTimer.Start(); bar.Value = 0; status.Text = "Prohledávám… nálezy se zobrazují průběžně.";
        // checkpointHits starts as a copy of hits and collects new finds from inside the scanner.
        // Automatic saves made from the scanner callbacks therefore never read hits, which only
        // the UI thread changes.
        var checkpointHits = new List<Hit>(hits);
        var checkpointClock = Stopwatch.StartNew();
        var checkpointFilter = displayFilter.Copy();
        // An automatic save needs a checkpoint path and at least 30 seconds since the last save or
        // the start of the run. An IOException is recorded in the source diagnostics instead of
        // stopping the scan, and after a save or such a failure the 30-second wait starts again.
        Action<long> checkpoint =(long position) => {
            if (checkpointPath == null || checkpointClock.Elapsed.TotalSeconds < 30) return;
            try { Session.SaveAtomic(source, checkpointPath, position, types, checkpointHits, scanMode, checkpointFilter, true, scanPolicy); }
            catch (IOException ex) { source.Diagnostics.Add("Automatická relace: " + ex.Message); }
            checkpointClock.Restart();
        };
        // Each find is added to the checkpoint list and queued for the UI timer.
        Action<Hit> accept = delegate(Hit hit) { checkpointHits.Add(hit); pending.Enqueue(hit); };
        // Snapshot of the hits this run starts with, passed to the scanner along with begin and
        // the optional keep predicate.
        var oldHits = hits.ToArray();
        var keep = scanFilter == null ? (Func<Hit, bool>)null : scanFilter.Accepts;
        // The position callback stores the byte position and may checkpoint; the phase callback
        // stores the message and metadata counts. In mode 0 the checkpoint position is 0, so a
        // checkpoint taken during mode 0 never records a partial position.
        var run = Task.Run(() => RecoveryScanner.Run(source, scanMode, scanPolicy, cancel.Token, accept,
            delegate(long p, long total, int n) { Interlocked.Exchange(ref scanPosition, p); checkpoint(p); },
            delegate(long p, long total, string message) { scanPhase = message; metadataStatus = message;
                Interlocked.Exchange(ref metadataDone, p); Interlocked.Exchange(ref metadataTotal, total);
                checkpoint(scanMode == 0 ? 0 : scanPosition); },
            oldHits, begin, keep));
        // Mode 0 counts as complete once it returns, so its position is set to the source length.
        await run; scanPhase = ""; if (scanMode == 0) scanPosition = source.Length;
        outcome = "Dokončeno";
        // A normal return with the byte position still short of the end is reported as the hit
        // limit.
        if (Interlocked.Read(ref scanPosition) < source.Length) outcome = LimitOutcome;
        else bar.Value = 100;
    } catch (SourceDisconnectedException) { outcome = "Zdroj byl odpojen. Nálezy zůstaly zachované. Připojte stejný disk a zvolte Pokračovat"; }
    catch (OperationCanceledException) { outcome = "Sken zastaven"; }
    catch (HitLimitException) { outcome = LimitOutcome; }
    catch (Exception ex) { outcome = "Sken přerušen chybou"; MessageBox.Show(this, ex.Message, "Sken se nezdařil"); }
    finally {
    // Runs on every way out of Scan, early returns and failures included.
    scanning = false; scanClock.Stop(); liveTimer.Stop();
    // After a real run, the remaining queue is drained, the grid is rebuilt against the current
    // filter and a final automatic session is written. Its position is the byte position; for mode
    // 0 it is the source length when the outcome starts with Dokončeno, and 0 otherwise. A save
    // error is recorded in diagnostics.
    if (refreshState) {
        DrainResults(int.MaxValue); RebuildGrid();
        if (checkpointPath != null && source != null) try {
            Session.SaveAtomic(source, checkpointPath, scanMode == 0 ? ((outcome ?? "").StartsWith("Dokončeno") ? source.Length : 0) : scanPosition, scanTypes, hits, scanMode, displayFilter, true, scanPolicy);
        } catch (Exception ex) { source.Diagnostics.Add("Automatická relace: " + ex.Message); }
        status.Text = outcome + " · Nalezeno " + hits.Count + " · Zobrazeno " + grid.Rows.Count + ". Filtr můžete měnit bez skenu.";
    }
    // A start that failed before the worker ran puts back the scan policy that was in place before
    // this call.
    if (!refreshState) scanPolicy = oldPolicy;
    // When the start failed but a source is open, setup, the mode box, the header and the bar go
    // back to describing that source.
    if (!refreshState && source != null) {
        setup.SourcePath = source.PathName; setup.Raw = source.Raw; setup.DisplayName = source.Raw ? source.PathName : Path.GetFileName(source.PathName);
        mode.SelectedIndex = scanMode; UpdateHeader(); bar.Value = (int)Math.Min(100, scanPosition * 100.0 / source.Length);
    }
    if (!refreshState && outcome != null) status.Text = outcome + " · Zachované nálezy " + hits.Count;
    Busy(false);
    if (cancel != null) { cancel.Dispose(); cancel = null; }
    // Any run or failed start with an outcome ends on the home screen, with the status kept as the
    // last outcome. A wizard request made during the scan is posted so the wizard opens after this
    // handler returns.
    if (outcome != null) {
        lastOutcome = status.Text; ShowHome(); int requested = backAfterScan; backAfterScan = -1;
        if (requested >= 0) BeginInvoke(new Action(() => OpenWizard(requested)));
    } }
}
/// <summary>
/// Restores the chosen hits into the destination folder on a worker task, one file at a time, then
/// shows a report. partial is passed through to Engine.Restore and is true only from the tools menu
/// entry. Per-file errors are collected and the loop goes on, but cancellation or a disconnected
/// source ends the whole run.
/// </summary>
async void Restore(bool partial = false) {
        if (busy || source == null) return;
        // Waits for a running quick preview, then checks again because the await lets other
        // handlers run.
        if (previewTask != null && !previewTask.IsCompleted) { await PreviewIdle(); if (busy || source == null) return; }
        string directory = null; int done = 0, requested = 0, verified = 0;
        // Counter snapshot; the difference after the run is the number of this run's read-back
        // checks that went through the cache.
        int cacheBefore = CopyVerification.CachedReadBacks;
        var errors = new List<string>(); bool starting = false, stopped = false;
        try {
            // The filter is synced first so ChosenFor judges visibility by the current picker.
            // With no destination the folder dialog opens, and cancelling it ends here without a
            // message.
            SyncFilter(); if (string.IsNullOrWhiteSpace(dest.Text)) ChooseTarget();
            if (string.IsNullOrWhiteSpace(dest.Text)) return;
            // The full destination path is checked against the source before anything is chosen or
            // written.
            directory = Path.GetFullPath(dest.Text); source.CheckDestination(directory);
            // null means the user cancelled the question about ticked but hidden files.
            var chosen = ChosenFor("obnovit"); if (chosen == null) return; requested = chosen.Length;
            if (requested == 0) throw new IOException("Vyberte soubory k obnově.");
            // Free space blocks the run only when it can be read and is smaller than the total
            // length; when it cannot be read, the run goes on.
            long needed = chosen.Sum(hit => hit.Length);
            long available; if (TargetSpace.TryAvailable(directory, out available) && available < needed)
                throw new IOException("V cíli není dostatek místa pro vybrané soubory.");
            Busy(true);
            // From here on a failure is listed in the report instead of a message box, and the
            // finally block restores state and shows the report.
            starting = true;
            cancel = new CancellationTokenSource();
            var stage = new Progress<string>(delegate(string message) { if (busy) status.Text = message; });
            // The percent uses integer division, so 3 of 8 files gives 300 / 8 = 37.
            var progress = new Progress<int>(delegate(int n) { bar.Value = n * 100 / requested; status.Text = "Obnova " + n + " / " + requested; });
            await Task.Run(() => {
                // The source cache is reset before the first read of the run.
                source.ResetCache();
                for (int i = 0; i < chosen.Length; i++) {
                    cancel.Token.ThrowIfCancellationRequested();
                    try {
                        // Each file is restored with the verify-copies setting, and stage messages
                        // are forwarded to the status line. A file with ZeroFilled bytes still
                        // counts as done and is listed with that byte count. Progress is reported
                        // after every attempt, failed ones included.
                        Engine.Restore(source, chosen[i], directory, cancel.Token, partial, policy.VerifyCopies, message => ((IProgress<string>)stage).Report(message));
                        if (chosen[i].CopyVerified) verified++;
                        if (chosen[i].ZeroFilled > 0) errors.Add((chosen[i].Name ?? chosen[i].ToString()) + ": obnoveno s mezerami – " + chosen[i].ZeroFilled
                            + " B z nečitelných sektorů nahrazeno nulami (soubor má předponu CASTECNY_).");
                        done++;
                    } catch (OperationCanceledException) { throw; }
                    catch (SourceDisconnectedException) { throw; }
                    catch (Exception ex) { errors.Add((chosen[i].Name ?? chosen[i].ToString()) + ": " + ex.Message); }
                    ((IProgress<int>)progress).Report(i + 1);
                }
            });
        }
        catch (OperationCanceledException) { stopped = true; }
        catch (Exception ex) { if (starting) { stopped = true; errors.Add(ex.Message); } else MessageBox.Show(this, ex.Message, "Obnova"); }
        finally {
            Busy(false);
            if (cancel != null) { cancel.Dispose(); cancel = null; }
            // The summary and report appear only for a run that started; a cache-assisted count
            // above zero adds a note to the list.
            if (starting) {
                status.Text = "Obnoveno " + done + " / " + requested + " · Neobnoveno " + (requested - done);
                int cacheAssisted = CopyVerification.CachedReadBacks - cacheBefore;
                if (cacheAssisted > 0) errors.Add("Poznámka: u " + cacheAssisted + " souborů cíl neumožnil přímé čtení z média; "
                    + "kontrola SHA-256 proběhla přes mezipaměť Windows.");
                RestoreReport(done, requested, errors, directory, stopped, verified);
            }
        }
}
/// <summary>
/// Opens the one selected hit in a viewer chosen by size. A PDF over 64 MiB is read straight from
/// the source in PdfPanel, any other file over 64 MiB goes to PagedHex, and everything else goes to
/// RamEditor. So a 100 MiB PDF opens in PdfPanel, a 100 MiB file of another type opens in PagedHex,
/// and a file of exactly 64 MiB opens in RamEditor.
/// </summary>
void Preview() {
    if (busy||source==null) return;
    try {
        SyncFilter(); if (grid.SelectedRows.Count != 1) { MessageBox.Show(this, "Pro náhled označte právě jeden soubor.", "Náhled"); return; }
        var hit = (Hit)grid.SelectedRows[0].Tag;
        if (hit.Type == "pdf" && hit.Length > 64L << 20) { using (var form = new Form { Text = "PDF přímo ze zdroje", Width = 1100, Height = 800 }) { Theme.Apply(form); var pdf = new PdfPanel(); form.Controls.Add(pdf); pdf.LoadSource(source, hit); form.ShowDialog(this); } }
        else if (hit.Length > 64 << 20) using (var hex = new PagedHex(source, hit)) hex.ShowDialog(this);
        else using (var ram = new RamEditor(source, hit)) ram.ShowDialog(this);
    } catch(Exception ex){MessageBox.Show(this,ex.Message,"RAM náhled");}
}
/// <summary>
/// Saves scanPolicy rather than the current settings, so the session holds the policy its hits were
/// found with.
/// </summary>
void SaveSession() {
    if (busy || source == null) return;
    try { SyncFilter(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Filtr"); return; }
    using (var sfd = new SaveFileDialog { FileName = "sken.rds", Filter = "Relace RecoverDesk|*.rds" })
        if (sfd.ShowDialog(this) == DialogResult.OK) try {
            Session.Save(source, sfd.FileName, scanPosition, scanTypes, hits, scanMode, displayFilter, scanPolicy);
            status.Text = "Relace uložena včetně " + hits.Count + " nálezů.";
        } catch(Exception ex){MessageBox.Show(this,ex.Message,"Uložení relace");}
}
/// <summary>
/// Replaces the source and results with a saved session. A missing image file can be located again
/// by the user, while a raw session whose device is missing fails with the IOException. The session
/// is read and opened before the current source is released, and loaded is cleared after the
/// hand-over so the catch block disposes only a source that was never adopted.
/// </summary>
void LoadSession() {
    if (busy) return;
    using (var ofd = new OpenFileDialog { Filter = "Relace RecoverDesk|*.rds" })
        if (ofd.ShowDialog(this) == DialogResult.OK) {
            Source loaded = null;
            try {
                var session = Session.Load(ofd.FileName);
                try { loaded = session.Open(); }
                catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException) {
                    if (session.Raw) throw;
                    using (var dialog = new OpenFileDialog { Title = "Vyberte přesunutý obraz disku; ověří se velikost a vzorkované otisky" }) {
                        // Cancelling the file dialog ends the load without a message and leaves
                        // the current source in place.
                        if (dialog.ShowDialog(this) != DialogResult.OK) return;
                        loaded = session.OpenAt(dialog.FileName, true);
                    }
                }
                // The fingerprint is taken before the current source is disposed, so a read error
                // leaves the current source in use.
                expectedSourceFingerprint = MemoryTools.SampledFingerprint(loaded);
                if (source != null) source.Dispose(); source = loaded;
                loaded = null;
                // Scan state comes from the session. RAM snapshots are dropped, and scanFilter is
                // cleared so a later resume is not narrowed by type.
                scanPosition = session.Position; scanTypes = session.Types; scanMode = session.Mode; scanPolicy = session.Policy; scanFilter = null; ramStore.Clear(); mode.SelectedIndex = scanMode;
                displayFilter = session.Filter; filterPicker.Set(displayFilter);
                // setup is rebuilt from the session but keeps the current destination and the
                // current settings.
                setup = new ScanSetup { SourcePath = session.PathName, Raw = session.Raw, DisplayName = session.Raw ? session.PathName : Path.GetFileName(session.PathName),
                    Mode = session.Mode, Destination = dest.Text, Filter = displayFilter.Copy(), Policy = policy.Copy(), ImageFirst = policy.ImageFirst };
                UpdateHeader();
                hits.Clear(); grid.Rows.Clear(); pending = new ConcurrentQueue<Hit>();
                // Hits are fed through the queue so DrainResults applies the filter and builds
                // rows the same way a live scan does; ticks from the previous results are cleared.
                foreach (var hit in session.Hits) pending.Enqueue(hit); DrainResults(int.MaxValue); ClearChecks();
                if (session.Raw) {
                    // For a raw session, the two characters at index 4 of the stored path pick the
                    // first drive entry that starts with them.
                    disk.Checked = true; var suffix = session.PathName.Substring(4, 2);
                    for (int i = 0; i < drive.Items.Count; i++) if (drive.Items[i].ToString().StartsWith(suffix)) { drive.SelectedIndex = i; break; }
                } else { image.Text = session.PathName; img.Checked = true; }
                // The progress bar shows how far the saved scan had got.
                bar.Value = (int)Math.Min(100, scanPosition * 100.0 / source.Length);
                status.Text = "Relace načtena · Nalezeno " + hits.Count + " · Zobrazeno " + grid.Rows.Count + ". Filtr lze měnit bez skenu.";
                // Busy(false) refreshes the buttons and card for the new source before the home
                // screen shows the load result.
                lastOutcome = "Relace načtena. Nálezy jsou připravené k prohlížení a obnově."; Busy(false); ShowHome();
            } catch(Exception ex){ if (loaded != null) loaded.Dispose(); MessageBox.Show(this,ex.Message,"Načtení relace"); }
        }
}
/// <summary>
/// Opens any byte range of the source in RamEditor as an unidentified bin hit. The offset is read
/// as hex with any 0x removed, and the length as decimal, so 0x1000 and 65536 open 64 KiB starting
/// at byte 4096. Parse errors end in a message box.
/// </summary>
void RangeEditor() {
    if (busy||source==null) { MessageBox.Show(this, "Nejprve spusťte sken nebo načtěte relaci a sken zastavte."); return; }
    using (Form form=new Form{Text="Libovolný rozsah zdroje → RAM editor",Width=520,Height=220,StartPosition=FormStartPosition.CenterParent}) {
        Theme.Apply(form);
        TextBox offset=new TextBox{Left=180,Top=20,Width=280,Text="0"}, length=new TextBox{Left=180,Top=65,Width=280,Text="65536"};
        form.Controls.Add(new Label{Text="Offset HEX",Left=15,Top=24,Width=155}); form.Controls.Add(new Label{Text="Délka v bajtech",Left=15,Top=69,Width=155});
        form.Controls.Add(offset); form.Controls.Add(length);
        var open=new Button{Text="Otevřít v RAM",Left=300,Top=110,Width=160,DialogResult=DialogResult.OK}; form.Controls.Add(open); form.AcceptButton=open;
        if (form.ShowDialog(this)==DialogResult.OK) try {
            long start=Convert.ToInt64(offset.Text.Replace("0x",""),16); long len=long.Parse(length.Text);
            using (var ram=new RamEditor(source,new Hit{Offset=start,Length=len,Type="bin",Status="Ruční rozsah, není identifikovaný soubor"})) ram.ShowDialog(this);
        } catch(Exception ex){MessageBox.Show(this,ex.Message,"Rozsah");}
    }
}
/// <summary>
/// Wraps a CSV field in quotes and doubles any quotes inside it, so the value a"b becomes "a""b".
/// </summary>
static string Csv(string s) { return "\"" + s.Replace("\"", "\"\"") + "\""; }
/// <summary>
/// Writes only the hits that pass the current display filter, one semicolon-separated line each
/// with quoted name and quality, in UTF-8 with a byte order mark. The target folder is checked
/// against the source, and writing over the source image itself is refused after a case-insensitive
/// full-path compare.
/// </summary>
void Export() {
    if (busy) return;
    try { SyncFilter(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Filtr"); return; }
    if (source==null||hits.Count==0) { MessageBox.Show(this,"Nejprve dokončete sken."); return; }
    using (var save=new SaveFileDialog{FileName="nalezy.csv",Filter="CSV|*.csv"}) if (save.ShowDialog(this)==DialogResult.OK) try {
        source.CheckDestination(Path.GetDirectoryName(save.FileName)); if (!source.Raw && string.Equals(Path.GetFullPath(save.FileName),Path.GetFullPath(source.PathName),StringComparison.OrdinalIgnoreCase)) throw new IOException("Nelze přepsat zdrojový obraz.");
        File.WriteAllLines(save.FileName,new[]{"Nazev;Typ;Offset;Delka;Stav"}.Concat(hits.Where(Accepts).Select(h=>Csv(h.Name??"")+";"+h.Type+";"+h.Offset+";"+h.Length+";"+Csv(Quality(h)))),new UTF8Encoding(true));
    } catch(Exception ex){MessageBox.Show(this,ex.Message,"Export");}
}
/// <summary>
/// The browser receives only the shown hits. On OK, the grid selection is replaced by the rows
/// whose hits the browser's Selected collection contains.
/// </summary>
void BrowseResults() {
    if (busy || source == null) return;
    using (var browser = new ResultBrowser(source, hits.Where(Accepts).ToList())) {
        if (browser.ShowDialog(this) == DialogResult.OK) {
            grid.ClearSelection();
            foreach (DataGridViewRow row in grid.Rows) row.Selected = browser.Selected.Contains((Hit)row.Tag);
        }
    }
}
/// <summary>
/// Searches the source for boot sector candidates on the worker and lists each one as a hex and a
/// decimal byte offset.
/// </summary>
async void LostPartitions() {
    if (busy || source == null) return;
    Busy(true); cancel = new CancellationTokenSource();
    try {
        // The progress tuple holds bytes done, total bytes and candidates so far; the percent is
        // done * 100 / total.
        var progress = new Progress<Tuple<long, long, int>>(p => { bar.Value = (int)(p.Item1 * 100.0 / p.Item2); status.Text = "Hledání zaváděcích sektorů · kandidátů " + p.Item3; });
        var found = await Task.Run(() => Metadata.LostVolumes(source, cancel.Token, (a, b, c) => ((IProgress<Tuple<long, long, int>>)progress).Report(Tuple.Create(a, b, c))));
        MessageBox.Show(this, found.Count == 0 ? "Žádné podporované zaváděcí sektory." : string.Join("\n", found.Select(v => "Offset 0x" + v.ToString("X") + " (" + v + " B)")) + "\nKandidáty mohou být i záložní sektory. Zdroj nebyl změněn.", "Ztracené oddíly – pouze diagnostika");
    } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    finally { Busy(false); if (cancel != null) { cancel.Dispose(); cancel = null; } }
}
/// <summary>
/// Only sets the automatic session path. Saving starts with the next Scan, repeats at most every 30
/// seconds and happens once more when the scan ends. When a source is open, the folder is checked
/// against it first.
/// </summary>
void ChooseCheckpoint() {
    if (busy) return;
    using (var save = new SaveFileDialog { FileName = "automaticka-relace.rds", Filter = "Relace|*.rds" })
        if (save.ShowDialog(this) == DialogResult.OK) try {
            if (source != null) source.CheckDestination(Path.GetDirectoryName(save.FileName));
            checkpointPath = save.FileName; status.Text = "Automatická relace: každých 30 s během příštího skenu; po zastavení ihned.";
        } catch (Exception ex) { MessageBox.Show(this, ex.Message); }
}
void PagePreview() { if (busy || source==null || grid.SelectedRows.Count != 1) return; using (var hex=new PagedHex(source,(Hit)grid.SelectedRows[0].Tag)) hex.ShowDialog(this); }
/// <summary>
/// Images the source into a file on the worker. A map file beside the image with the .rdmap suffix
/// turns the run into a resume, which is why the save dialog does not warn about overwriting:
/// choosing the same image again continues it. unread keeps the last reported bad-sector count,
/// which is shown when the run ends.
/// </summary>
async void MakeImage() {
    if (busy || source == null) return;
        using (SaveFileDialog save = new SaveFileDialog { FileName = "disk.img", Filter = "Obraz disku|*.img;*.raw", OverwritePrompt=false })
        if (save.ShowDialog(this) == DialogResult.OK) try {
        source.CheckDestination(Path.GetDirectoryName(save.FileName));
        if (!source.Raw && Path.GetFullPath(save.FileName) == Path.GetFullPath(source.PathName)) throw new IOException("Cíl je zdrojový obraz.");
        bool resume = File.Exists(save.FileName + ".rdmap");
        Busy(true); cancel = new CancellationTokenSource();
        int unread = 0;
        var progress = new Progress<Tuple<long, long, int>>(p => { unread = p.Item3; bar.Value = (int)(p.Item1 * 100.0 / p.Item2); status.Text = "Obraz: " + FormatBytes(p.Item1) + " / " + FormatBytes(p.Item2) + " · vadných sektorů v tomto průchodu " + p.Item3; });
        await Task.Run(() => DiskImager.Run(new ImageSource(source), save.FileName, resume, cancel.Token, (a, b, c) => ((IProgress<Tuple<long, long, int>>)progress).Report(Tuple.Create(a, b, c))));
        status.Text = unread > 0
            ? "Obraz dokončen, " + unread + " sektorů se nepodařilo přečíst nebo bylo vynecháno (v obrazu jsou nulové). Zvolte stejný soubor znovu pro důkladnější opakované čtení."
            : "Obraz dokončen bez nečitelných sektorů.";
        }
        catch (SourceDisconnectedException) { status.Text = "Zdroj byl odpojen. Obraz a mapa zůstaly zachované; po připojení stejného zařízení zvolte stejný soubor obrazu pro pokračování."; }
        catch (OperationCanceledException) { status.Text = "Vytváření obrazu zastaveno. Zvolte stejný soubor pro pokračování."; }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Obraz disku"); }
        finally { Busy(false); if (cancel != null) { cancel.Dispose(); cancel = null; } }
}
/// <summary>
/// Hashes only shown hits that share their length with another shown hit, since hits of different
/// lengths cannot have equal content; three 4096-byte hits and one 10-byte hit hash just the three.
/// Each hit is read in 1 MiB blocks through Metadata.Read and a zero-byte read aborts. Hits whose
/// SHA-256 matches get the first 16 hex digits of the hash appended to Status.
/// </summary>
async void FindDuplicates() {
    if (busy || source == null) return;
    Busy(true); cancel = new CancellationTokenSource();
    try {
        var candidates = hits.Where(Accepts).GroupBy(h=>h.Length).Where(g=>g.Count()>1).SelectMany(g=>g).ToArray();
        var map = new Dictionary<string, List<Hit>>(); await Task.Run(() => {
            foreach (var h in candidates) {
                // Metadata.Verify runs on each candidate before its bytes are read.
                cancel.Token.ThrowIfCancellationRequested(); Metadata.Verify(source,h);
                using (var sha=SHA256.Create()) {
                    var buffer=new byte[1024*1024]; long at=0;
                    // Each pass reads at most the remaining length; a zero-length hit skips the
                    // loop and so keys on the digest of empty input.
                    while (at<h.Length){cancel.Token.ThrowIfCancellationRequested();int r=Metadata.Read(source,h,at,buffer,0,(int)Math.Min(buffer.Length,h.Length-at));if(r==0)throw new IOException("Neúplné čtení");sha.TransformBlock(buffer,0,r,buffer,0);at+=r;}
                    // The key is the full hash in uppercase hex without separators.
                    sha.TransformFinalBlock(new byte[0],0,0); var key=BitConverter.ToString(sha.Hash).Replace("-","");
                    if(!map.ContainsKey(key))map[key]=new List<Hit>(); map[key].Add(h);
                }
            }
        });
        // The grouping is written into Status, and RebuildGrid then refreshes the quality column
        // that shows it.
        foreach(var group in map.Where(g=>g.Value.Count>1)) foreach(var h in group.Value) { h.Status += " · Shodný SHA-256 "+group.Key.Substring(0,16); }
        RebuildGrid(); status.Text="Seskupení duplicit dokončeno; shoda obsahu není důkaz původního stavu.";
    } catch (Exception ex) {MessageBox.Show(this,ex.Message,"Duplicity");}
    finally {Busy(false); if(cancel!=null){cancel.Dispose(); cancel=null;}}
}
/// <summary>
/// If the process already runs elevated, a message says so; otherwise a successful
/// Privilege.Restart closes this window.
/// </summary>
void Elevate() {
    if (busy) return;
    bool elevated; if (Privilege.TryElevation(out elevated) && elevated) {
        MessageBox.Show(this, "Aplikace už běží jako správce.", "Oprávnění"); return;
    }
    if (Privilege.Restart(this)) Close();
}
/// <summary>
/// Both screen panels are disposed here because screenHost holds only one of them at a time and
/// Controls.Clear does not dispose the other. liveTimer was created without a container, so it is
/// disposed here as well.
/// </summary>
protected override void Dispose(bool disposing) { if (disposing) { liveTimer.Dispose(); if (resultPanel != null && !resultPanel.IsDisposed) resultPanel.Dispose(); if (homePanel != null && !homePanel.IsDisposed) homePanel.Dispose(); } base.Dispose(disposing); }
/// <summary>
/// Entry point. DPI handling and crash logging are set up before any window, and Privilege.Startup
/// can end start-up by returning false. The setup wizard runs before the main window, and
/// cancelling it exits without creating MainForm.
/// </summary>
[STAThread] static void Main(string[] args) {
    Theme.InitDpi();
    Crash.Install();
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    if (!Privilege.Startup(args)) return;
        var remembered=Preferences.Load();
        // The start-up configuration comes from saved preferences; the source fields are left for
        // the wizard to fill.
        var configuration=new ScanSetup{Mode=remembered.Mode,Destination=remembered.Destination,Filter=remembered.Filter,Policy=remembered.Policy.Copy(),ImageFirst=remembered.Policy.ImageFirst};
        using (var wizard=new SetupWizard(configuration, 0, 0L)) { if (wizard.ShowDialog()==DialogResult.OK) Application.Run(new MainForm(wizard.Result)); }
}
/// <summary>
/// Buttons made here are registered in extraButtons so Busy disables them, and each gets a tooltip
/// from Hint.
/// </summary>
Button Extra(string title, Action action) {
    var result = Button(title, action); extraButtons.Add(result);
    hints.SetToolTip(result, Hint(title)); return result;
}
/// <summary>
/// Picks tooltip text by title prefix; unknown titles fall back to the title itself.
/// </summary>
static string Hint(string title) {
    if (title.StartsWith("Cílová")) return "Vyberte složku, kam uložit obnovené soubory.";
    if (title.StartsWith("Načíst relaci")) return "Otevřít uložené nálezy a pokračovat ve stejném hledání.";
    if (title.StartsWith("Uložit relaci")) return "Uložit seznam nálezů a pozici skenu; neobnovuje samotné soubory.";
    if (title.StartsWith("Obraz disku")) return "Vytvořit kopii celého zdroje do IMG s mapou nepřečtených sektorů.";
    if (title.StartsWith("Automatická")) return "Zvolit soubor pro automatické ukládání nálezů každých 30 sekund.";
    if (title.StartsWith("Rozsah")) return "Ručně otevřít zadaný úsek zdroje v editoru RAM.";
    if (title.StartsWith("Export")) return "Vyexportovat zobrazené nálezy do tabulky CSV.";
    if (title.StartsWith("Spustit")) return "Restartovat program se zvýšenými oprávněními Windows.";
    return title;
}
/// <summary>
/// The order of checks decides the label: a partial hit or failed check wins over a ZIP pass, which
/// wins over a working preview; otherwise the hit is only recognised. A cached copy adds the RAM
/// prefix, and the suffix is Method or the signature type. A partial jpg hit with cached bytes and
/// no Method reads RAM · Poškozený / částečný · status · Signatura jpg.
/// </summary>
string Quality(Hit hit) {
    string prefix = hit.CachedBytes != null ? "RAM · " : "", suffix = " · " + (hit.Method??"Signatura "+hit.Type);
    if (hit.Partial || (hit.Status??"").StartsWith("Kontrola neprošla")) return prefix+"Poškozený / částečný · " + hit.Status + suffix;
    if ((hit.Status??"").StartsWith("ZIP: všech")) return prefix+"Kontrola obsahu prošla · " + hit.Status + suffix;
    if (previewed.Contains(hit) || (hit.Status??"").Contains("dekódován") || (hit.Status??"").Contains("vykresleno")) return prefix+"Náhled funguje · " + hit.Status + suffix;
    return prefix+"Pouze rozpoznán · " + hit.Status + suffix;
}
/// <summary>
/// Ticks win over the grid selection whenever any exist; ticked hits come back in hits order, and
/// hits no longer listed are left out. Without ticks, the selected rows are used in grid order.
/// </summary>
Hit[] Chosen() {
    if (checkedHits.Count > 0) return hits.Where(checkedHits.Contains).ToArray();
    return grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Tag as Hit).Where(hit => hit != null).ToArray();
}
/// <summary>
/// Asks a question only when ticks exist and some ticked hits are hidden by the current view. Yes
/// keeps all ticked hits, No keeps only the visible ones, and any other answer returns null so the
/// caller stops. The action word is capitalised for the caption.
/// </summary>
Hit[] ChosenFor(string action) {
    var selected = Chosen();
    if (checkedHits.Count == 0 || selected.Length == 0) return selected;
    var visible = selected.Where(Accepts).ToArray();
    int hidden = selected.Length - visible.Length;
    if (hidden == 0) return selected;
    var answer = MainForm.Prompt(this, "Zaškrtnuto je " + selected.Length + " souborů, z toho " + hidden
        + " není v aktuálním filtru vidět (" + FormatBytes(selected.Where(hit => !Accepts(hit)).Sum(hit => hit.Length)) + ").\n\n"
        + "Ano = " + action + " všechny zaškrtnuté (" + selected.Length + ")\n"
        + "Ne = " + action + " jen zobrazené (" + visible.Length + ")\nStorno = nedělat nic",
        char.ToUpper(action[0]) + action.Substring(1) + " zaškrtnuté soubory", MessageBoxButtons.YesNoCancel);
    if (answer == DialogResult.Yes) return selected;
    return answer == DialogResult.No ? visible : null;
}
/// <summary>
/// Updates the count and size line for the ticks, or for the selection when nothing is ticked, and
/// adds the destination's free space when it can be read. Czech plural: 1 gives soubor, 2 to 4 give
/// soubory, and 0 or 5 and more give souborů.
/// </summary>
void SelectionChanged() {
    long total = 0; int n = 0;
    if (checkedHits.Count > 0) foreach (var hit in checkedHits) { total += hit.Length; n++; }
    else foreach (DataGridViewRow row in grid.SelectedRows) { var hit = row.Tag as Hit; if (hit != null) { total += hit.Length; n++; } }
    string space = "";
    // Any error while asking for free space leaves the space part empty.
    try { if (!string.IsNullOrEmpty(dest.Text)) { long free;
        space = TargetSpace.TryAvailable(dest.Text, out free) ? " · V cíli volné " + FormatBytes(free) : " · Volné místo v cíli nelze zjistit"; } }
    catch { }
    selectionInfo.Text = "Vybráno " + n + (n == 1 ? " soubor · " : n >= 2 && n <= 4 ? " soubory · " : " souborů · ")
        + FormatBytes(total) + space;
    // The RAM button appears only while snapshots exist.
    if (ramButton != null) ramButton.Visible = ramStore.Count > 0;
    // Stop then Start restarts the 300 ms wait, so a run of quick selection changes renders only
    // once.
    selectionTimer.Stop(); selectionTimer.Start();
}
/// <summary>
/// Awaits the last preview load and swallows its failure; a completed or missing task returns at
/// once. The local pending is unrelated to the hit queue field.
/// </summary>
async Task PreviewIdle() { var pending = previewTask; if (pending == null || pending.IsCompleted) return; try { await pending; } catch { } }
/// <summary>
/// Loads a quick preview for the one selected hit on the worker. Being busy or having no single
/// selection clears the pane and bumps the version. If a load is still running, the timer is
/// restarted to try again, so at most one load runs at a time. A result is shown only if no newer
/// request came, the source is the same object, the form is not disposed and no operation started;
/// otherwise its picture is disposed.
/// </summary>
async void RenderSelection() {
    selectionTimer.Stop();
    if (busy) { previewVersion++; quick.Clear("Náhled bude dostupný po zastavení probíhající operace."); return; }
    if (source == null || grid.SelectedRows.Count != 1) { previewVersion++; quick.Clear("Vyberte jeden soubor pro rychlý náhled."); return; }
    var hit = grid.SelectedRows[0].Tag as Hit; if (hit == null) return;
    var pending = previewTask;
    if (pending != null && !pending.IsCompleted) { selectionTimer.Start(); return; }
    var version = ++previewVersion; var context = source; quick.Clear("Načítám náhled…");
    var loading = Task.Run(() => QuickPreview.Prepare(context, hit));
    previewTask = loading;
    QuickPreview.Data data;
    try { data = await loading; } catch { return; }
    if (version != previewVersion || !ReferenceEquals(context, source) || IsDisposed || busy) {
        if (data.Picture != null) data.Picture.Dispose(); return;
    }
    quick.Show(data);
    // A confirmed preview marks the hit and refreshes its quality cell, so the label turns to
    // previewable without a full rebuild.
    if (data.Confirmed) {
        previewed.Add(hit);
        foreach (DataGridViewRow row in grid.SelectedRows) if (ReferenceEquals(row.Tag, hit)) row.Cells[4].Value = Quality(hit);
    }
}
/// <summary>
/// Opens a source on the worker and takes a sampled fingerprint. A disconnect while sampling fails
/// the whole preparation, while other read errors are logged and leave the witness null. Any
/// failure disposes the half-made source before rethrowing.
/// </summary>
async Task<Tuple<Source, string>> PrepareSource(string path, bool raw, CancellationToken token) {
    return await Task.Run(delegate {
        Source created = null;
        try {
            token.ThrowIfCancellationRequested();
            created = new Source(path, raw, null);
            string witness = null;
            try { witness = MemoryTools.SampledFingerprint(created); }
            catch (SourceDisconnectedException) { throw; }
            catch (IOException ex) { created.Diagnostics.Add("Ověřovací vzorky nelze přečíst: " + ex.Message); }
            token.ThrowIfCancellationRequested();
            created.Witness = witness;
            return Tuple.Create(created, witness);
        } catch { if (created != null) created.Dispose(); throw; }
    });
}
/// <summary>
/// Looks for the current raw device again: first at its old path, then at every device the catalog
/// lists, each path once regardless of case. The first opened source that SourceIdentity.Matches
/// accepts with the stored fingerprint replaces source, and sources that do not match or fail to
/// open are disposed and skipped. With no match an IOException leaves source unchanged, because the
/// old source is disposed only after a replacement exists.
/// </summary>
async Task ReconnectSource(CancellationToken token) {
    var original = source; var originalPath = source.PathName;
    var replacement = await Task.Run(() => {
        var candidates = new List<string> { originalPath };
        // If the catalog cannot be read, the old path is the only candidate.
        try { candidates.AddRange(DeviceCatalog.Read().Select(device => device.Path)); } catch { }
        foreach (var path in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
            token.ThrowIfCancellationRequested(); Source opened = null;
            try { opened = new Source(path, true, null); if (SourceIdentity.Matches(original, opened, expectedSourceFingerprint)) return opened; opened.Dispose(); }
            catch (IOException) { if (opened != null) opened.Dispose(); }
        }
        throw new IOException("Původní zařízení není připojené nebo neodpovídá ověřovacím údajům. Připojte stejný zdroj a zkuste Pokračovat.");
    });
    original.Dispose();
    source = replacement; source.Witness = expectedSourceFingerprint; setup.SourcePath = replacement.PathName; UpdateHeader();
}
/// <summary>
/// The window size is saved unscaled, using RestoreBounds when maximised or minimised so the normal
/// size is kept; 1500 px at scale 1.5 saves 1000. Failures are ignored.
/// </summary>
void SavePreferences() {
    try { new Preferences { Destination = dest.Text, Mode = mode.SelectedIndex, Filter = filterPicker.Get(),
        Policy = policy.Copy(),
        Width = (int)((WindowState == FormWindowState.Normal ? Width : RestoreBounds.Width) / Theme.Scale),
        Height = (int)((WindowState == FormWindowState.Normal ? Height : RestoreBounds.Height) / Theme.Scale)
    }.Save(); } catch {}
}
/// <summary>
/// Modal report: summary counts on top, the error list or a plain message in the middle, and a
/// button that opens the destination through the shell.
/// </summary>
void RestoreReport(int restored, int requested, List<string> errors, string directory, bool stopped, int verified = 0) {
    using (var form = new Form { Text = "Výsledek obnovy", Width = 760, Height = 500, StartPosition = FormStartPosition.CenterParent }) {
        Theme.Apply(form);
        var summary = new Label { Dock = DockStyle.Top, Height = 65, Padding = new Padding(15), Text = (stopped ? "Obnova zastavena" : "Obnova dokončena")
            + "\nObnoveno " + restored + " / " + requested + " · Neobnoveno " + (requested - restored) + " · SHA-256 ověřeno " + verified };
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            Text = errors.Count > 0 ? string.Join("\r\n", errors) : (stopped ? "Dokončené soubory zůstávají v cíli. Zbytek nebyl dokončen." : "Všechny vybrané soubory byly zapsány. Ověřte jejich obsah náhledem.")};
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 };
        actions.Controls.Add(Theme.Button("Otevřít cílovou složku", () => { try { Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(form, ex.Message); } }, false));
        actions.Controls.Add(Theme.Button("Zavřít", form.Close, false));
        form.Controls.Add(text); form.Controls.Add(summary); form.Controls.Add(actions);
        form.ShowDialog(this);
    }
}
/// <summary>
/// A saved change goes into policy and setup and is stored at once, but the current or last scan
/// keeps scanPolicy, so the change takes effect with the next fresh scan.
/// </summary>
void OpenSettings() {
    if (busy) return;
    using (var form = new RecoverySettingsForm(policy, ramStore.Used)) {
        if (form.ShowDialog(this) != DialogResult.OK) return;
        policy = form.Result; setup.Policy = policy.Copy(); setup.ImageFirst = policy.ImageFirst; SavePreferences();
        status.Text = "Nastavení uloženo. Volby skenování se použijí při novém hledání.";
    }
}
void RamMenu() { var menu = BuildRamMenu(); if (menu != null) menu.Show(Cursor.Position); }
/// <summary>
/// Builds three entries: browse kept files, keep the chosen files, and free RAM. Browsing is
/// enabled only when something is kept, and keeping and freeing are disabled while busy. Actions
/// run through Guarded, so an exception is logged and shown.
/// </summary>
ContextMenuStrip BuildRamMenu() {
    if (source == null) return null;
    int kept = ramStore.Count;
    var menu = Menu("Prohlížet / obnovit uchované soubory", new Action(() => Guarded("Uchované soubory", () => {
        var currentSource = source; if (currentSource == null) return;
        var snapshots = ramStore.Snapshots();
        using (var browser = new RamBrowser(currentSource, snapshots, policy.VerifyCopies)) browser.ShowDialog(this);
    })), "Uchovat vybrané soubory v RAM", new Action(KeepRam),
    "Uvolnit RAM (" + kept + " souborů, " + FormatBytes(ramStore.Used) + ")", new Action(() => Guarded("Uvolnění RAM", () => {
        ramStore.Clear(); RebuildGrid(); SelectionChanged();
    })));
    menu.Items[0].Enabled = kept > 0; menu.Items[1].Enabled = menu.Items[2].Enabled = !busy;
    return menu;
}
void Guarded(string caption, Action action) {
    try { action(); }
    catch (Exception ex) { Crash.LogError(caption, ex); MainForm.Prompt(this, ex.Message + "\n\nPodrobnosti: " + Crash.ErrorLog, caption, MessageBoxButtons.OK); }
}
/// <summary>
/// Copies the chosen hits into the RAM store on the worker, within the RamMB budget. Only hits
/// without cached bytes count against the free budget: with 512 MB, 400 MiB used and 150 MiB of
/// uncached selection, 150 exceeds the 112 MiB left and nothing is kept. Per-file errors, including
/// running out of memory, are collected; cancel and disconnect stop the loop.
/// </summary>
async void KeepRam() {
    if (busy || source == null) return;
    bool started = false;
    var errors = new List<string>();
    try {
        var selected = ChosenFor("uchovat"); if (selected == null) return;
        if (selected.Length == 0) { MainForm.Prompt(this, "Zaškrtněte nebo označte soubory, které chcete uchovat v RAM.", "Uchování v RAM", MessageBoxButtons.OK); return; }
        long limit = policy.RamMB * 1024L * 1024L;
        long totalBytes = selected.Where(hit => hit.CachedBytes == null).Sum(hit => hit.Length);
        if (totalBytes > limit - ramStore.Used) {
            MainForm.Prompt(this, "Výběr (" + FormatBytes(totalBytes) + ") se nevejde do rozpočtu RAM (volné "
                + FormatBytes(Math.Max(0, limit - ramStore.Used)) + " z " + policy.RamMB
                + " MB). Uvolněte RAM, zmenšete výběr nebo změňte limit v Nastavení.", "Uchování v RAM", MessageBoxButtons.OK);
            return;
        }
        // started records that Busy was set, so the finally block restores state only then; the
        // early returns above leave the UI untouched.
        started = true;
        Busy(true); cancel = new CancellationTokenSource(); var context = source; var token = cancel.Token;
        await Task.Run(() => {
            foreach (var hit in selected) {
                token.ThrowIfCancellationRequested();
                try { ramStore.Keep(context, hit, limit, token); }
                catch (OperationCanceledException) { throw; }
                catch (SourceDisconnectedException) { throw; }
                catch (OutOfMemoryException) { lock (errors) errors.Add((hit.Name ?? hit.Type) + ": nedostatek paměti (" + FormatBytes(hit.Length) + ")"); }
                catch (Exception ex) { lock (errors) errors.Add((hit.Name ?? hit.Type) + ": " + ex.Message); }
            }
        });
    } catch (OperationCanceledException) { errors.Add("Uchování bylo zastaveno."); }
    catch (Exception ex) { Crash.LogError("Uchování v RAM", ex); errors.Add(ex.Message); }
    finally {
        // Cleanup is wrapped so that a failure while refreshing is logged instead of propagating
        // out of this async void handler.
        try {
            if (started) {
                Busy(false); if (cancel != null) { cancel.Dispose(); cancel = null; }
                RebuildGrid(); SelectionChanged();
                status.Text = "V RAM: " + ramStore.Count + " souborů · " + FormatBytes(ramStore.Used) + " / " + policy.RamMB + " MB. Nový sken, uvolnění RAM nebo ukončení programu tyto snímky zruší.";
            }
            // At most 20 error lines are shown.
            if (errors.Count > 0) MainForm.Prompt(this, string.Join("\n", errors.Take(20)), "Uchování v RAM", MessageBoxButtons.OK);
        } catch (Exception ex) { Crash.LogError("Uchování v RAM – úklid", ex); }
    }
}
void OpenMap() {
    if (busy || source == null) return;
    using (var map = new DiskMapView(source.Length, hits, source.ErrorRanges())) {
        if (map.ShowDialog(this) != DialogResult.OK || map.Selected == null) return;
        // The filter and the search text are cleared, and the category too when the hit is of
        // another kind, so the hit chosen on the map is certain to have a row to select.
        displayFilter = new ExtensionFilter(); filterPicker.Set(displayFilter); query.Text = "";
        // SetCategory(-1) already rebuilds the grid, so RebuildGrid runs only on the other branch.
        if (category >= 0 && Kinds.Of(map.Selected) != category) SetCategory(-1); else RebuildGrid();
        grid.ClearSelection();
        // The row holding the same hit object is selected and scrolled to the top.
        foreach (DataGridViewRow row in grid.Rows) if (ReferenceEquals(row.Tag, map.Selected)) {
            row.Selected = true; grid.FirstDisplayedScrollingRowIndex = row.Index; break;
        }
    }
}
/// <summary>
/// When imaging first is enabled for a raw device, ImageWorkflow.Create copies the device into an
/// image file using the destination path, that image is prepared as the new source, and the device
/// source is disposed. setup and the source controls then switch to the image. In every other case
/// the prepared source passes through unchanged.
/// </summary>
async Task<Tuple<Source, string>> ImageBeforeScan(Tuple<Source, string> prepared, CancellationToken token) {
    if (!setup.ImageFirst || !prepared.Item1.Raw) return prepared;
    if (string.IsNullOrWhiteSpace(dest.Text)) throw new IOException("Pro vytvoření IMG vyberte cíl v kroku Připraveno.");
    var progress = new Progress<Tuple<long, long, int>>(p => { bar.Value = (int)(p.Item1 * 100.0 / p.Item2);
        status.Text = "Nejprve obraz IMG: " + FormatBytes(p.Item1) + " / " + FormatBytes(p.Item2) + " · vadných sektorů " + p.Item3; });
    string imageFile = await Task.Run(() => ImageWorkflow.Create(prepared.Item1, dest.Text, token,
        (p, total, bad) => ((IProgress<Tuple<long, long, int>>)progress).Report(Tuple.Create(p, total, bad))));
    var image = await PrepareSource(imageFile, false, token);
    prepared.Item1.Dispose(); setup.Raw = false; setup.SourcePath = imageFile; setup.DisplayName = "IMG · " + Path.GetFileName(imageFile); this.image.Text = imageFile; disk.Checked = false; img.Checked = true; UpdateHeader();
    return image;
}
/// <summary>
/// Two-column shell: a fixed side column of navigation buttons and a filling host that shows one
/// screen at a time.
/// </summary>
void BuildShell() {
    var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
    shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 226));
    shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    Controls.Add(shell);
    var side = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Theme.Side, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        Padding = new Padding(12, 20, 10, 0), Margin = Padding.Empty };
    var brand = Theme.Brand(200); brand.Margin = new Padding(4, 0, 0, 18); side.Controls.Add(brand);
    nav = new Button[NavLabels.Length];
    for (int i = 0; i < nav.Length; i++) {
        // Copy of the loop variable so each click handler keeps its own index.
        int index = i;
        var button = new NavButton { Text = NavLabels[i], Glyph = NavGlyphs[i], Width = 204, Height = 40, Margin = new Padding(0, 0, 0, 2), Font = Theme.Font(9.75f) };
        button.Click += delegate { Navigate(index); };
        nav[i] = button; side.Controls.Add(button);
    }
    // Settings is the only navigation button that Busy disables, because Busy toggles everything
    // in extraButtons.
    extraButtons.Add(nav[6]);
    shell.Controls.Add(side, 0, 0);
    screenHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
    shell.Controls.Add(screenHost, 1, 0);
    resultPanel = new Panel { Dock = DockStyle.Fill };
    screenHost.Controls.Add(resultPanel);
}
/// <summary>
/// Results page rows: header, progress card, status line, toolbar, content and bottom actions. Only
/// the content row stretches, and below 520 px of height the page scrolls.
/// </summary>
void BuildResults() {
    var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 12, 22, 10), ColumnCount = 1, RowCount = 6, BackColor = Theme.Canvas };
    foreach (var height in new[] { 62, 60, 26, 48 }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
    page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    page.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
    page.AutoScroll = true; page.AutoScrollMinSize = new Size(0, 520);
    resultPanel.Controls.Add(page);
    var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
    header.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
    header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    heading = new Label { Text = "Výsledky hledání", Dock = DockStyle.Fill, Font = Theme.Font(17f, true), ForeColor = Theme.Ink, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
    header.Controls.Add(heading, 0, 0);
    headerSummary.Dock = DockStyle.Fill; headerSummary.AutoEllipsis = true; headerSummary.ForeColor = Theme.Ink; headerSummary.Margin = new Padding(2, 0, 0, 0);
    header.Controls.Add(headerSummary, 0, 1);
    var rightsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
    rights.Text = Privilege.Label(); rights.AutoSize = true; rights.ForeColor = Theme.Muted; rights.Font = Theme.Font(9f); rights.Margin = new Padding(6, 12, 0, 0);
    elevateButton = Extra("Spustit jako správce", Elevate);
    ((UiButton)elevateButton).Glyph = "shield";
    // The elevate button is hidden only when the elevation check succeeds and reports an elevated
    // process.
    bool elevated; elevateButton.Visible = !Privilege.TryElevation(out elevated) || !elevated;
    rightsFlow.Controls.Add(rights); rightsFlow.Controls.Add(elevateButton);
    header.Controls.Add(rightsFlow, 1, 0); header.SetRowSpan(rightsFlow, 2);
    page.Controls.Add(header, 0, 0);
    progressCard = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = Color.White, Padding = new Padding(20, 1, 12, 1), Margin = new Padding(0, 3, 0, 5) };
    progressCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    Theme.Border(progressCard);
    // A width of 0 marks the stretching bar column; FitCard later sets columns 3 and 4 to 0 on
    // narrow cards.
    foreach (var width in new[] { 82, 0, 180, 160, 160, 166 })
        progressCard.ColumnStyles.Add(width == 0 ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.Absolute, width));
    percentLabel = new Label { Text = "0 %", Dock = DockStyle.Fill, Font = Theme.Font(15f, true), ForeColor = Theme.Blue, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
    progressCard.Controls.Add(percentLabel, 0, 0);
    bar.Dock = DockStyle.Fill; bar.Margin = new Padding(0, 19, 22, 19);
    // The percent label follows every change of the bar.
    bar.Changed += () => { percentLabel.Text = bar.Value + " %"; };
    progressCard.Controls.Add(bar, 1, 0);
    stateLabel = CardLabel("pause", "Připraveno"); foundLabel = CardLabel("search", "Nalezeno: 0"); shownLabel = CardLabel("file", "Zobrazeno: 0");
    progressCard.Controls.Add(stateLabel, 2, 0); progressCard.Controls.Add(foundLabel, 3, 0); progressCard.Controls.Add(shownLabel, 4, 0);
    primaryAction = new UiButton { Text = "Prohledat znovu", Glyph = "refresh", Primary = true, Dock = DockStyle.Fill, Margin = new Padding(8, 8, 0, 8) };
    primaryAction.Click += delegate { PrimaryAction(); };
    progressCard.Controls.Add(primaryAction, 5, 0);
    progressCard.Resize += delegate { FitCard(); };
    page.Controls.Add(progressCard, 0, 1);
    status.Text = "Připraveno ke skenu."; status.Dock = DockStyle.Fill; status.AutoEllipsis = true; status.ForeColor = Theme.Muted; status.Font = Theme.Font(9f);
    status.TextAlign = ContentAlignment.MiddleLeft; status.Margin = new Padding(2, 0, 0, 0);
    page.Controls.Add(status, 0, 2);
    toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
    toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236));
    toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    searchBox = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 5, 10, 7) };
    Theme.Border(searchBox);
    searchBox.Paint += delegate(object sender, PaintEventArgs e) {
        Icons.Draw(e.Graphics, "search", new Rectangle(Theme.S(11), (searchBox.Height - Theme.S(18)) / 2, Theme.S(18), Theme.S(18)), Theme.Muted);
    };
    query.BorderStyle = BorderStyle.None; query.BackColor = Color.White;
    // The text box is placed 36 px from the left to clear the painted search icon.
    Inset(searchBox, query, 36, 10);
    // The search text filters on every keystroke by rebuilding all rows.
    query.TextChanged += delegate { RebuildGrid(); };
    query.AccessibleName = "Hledat v názvu, cestě, typu nebo stavu";
    // The hint text is set once the handle exists, since the message goes to the native edit
    // control; a failure is ignored.
    query.HandleCreated += delegate {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            try { SendMessage(query.Handle, 0x1501, (IntPtr)1, "Hledat soubory…"); } catch (Exception) { }
        }
    };
    searchBox.Controls.Add(query);
    searchBox.Click += delegate { query.Focus(); };
    toolbar.Controls.Add(searchBox, 0, 0);
    chipRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 1, 0, 0) };
    chips = new UiButton[6];
    // Chip 0 shows all kinds (kind -1), chips 1 to 4 select kinds 0 to 3, and chip 5 opens the
    // extension picker. kind is copied per iteration for the click handler.
    for (int i = 0; i < 6; i++) {
        int kind = i - 1;
        var chip = new UiButton { Text = i == 5 ? "Další filtry" : i == 0 ? "Vše" : Kinds.Names[kind],
            Glyph = i == 5 ? "filter" : i == 0 ? null : Kinds.Glyphs[kind], AutoSize = true,
            MinimumSize = new Size(i == 0 ? 52 : 0, 34), Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 4, 6, 4), Font = Theme.Font(9.5f) };
        if (i == 5) chip.Click += delegate { ShowFilters(chip); };
        else chip.Click += delegate { SetCategory(kind); };
        chips[i] = chip; chipRow.Controls.Add(chip);
    }
    hints.SetToolTip(chips[5], "Vybrat přesné přípony zobrazené v seznamu.");
    toolbar.Controls.Add(chipRow, 1, 0);
    upperTools = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(0, 1, 0, 0) };
    preview = Tool("Náhled", "eye", () => Preview());
    upperTools.Controls.Add(preview);
    upperTools.Controls.Add(Tool("HEX editor", "hex", PagePreview));
    upperTools.Controls.Add(Tool("Mapa disku", "map", OpenMap));
    ramButton = Tool("RAM…", "archive", RamMenu); ramButton.Visible = false;
    upperTools.Controls.Add(ramButton);
    // This button gets an empty action and is taken out of extraButtons so it stays clickable
    // while busy. Its click opens the tools menu below its bottom-right corner, and ToolsMenu
    // disables entries itself.
    Button more = Tool("Další nástroje", "dots", () => { });
    extraButtons.Remove(more);
    more.Click += delegate { ToolsMenu().Show(more, new Point(more.Width, more.Height), ToolStripDropDownDirection.BelowLeft); };
    upperTools.Controls.Add(more);
    toolbar.Controls.Add(upperTools, 2, 0);
    toolbar.Resize += delegate { FitToolbar(); };
    chipRow.Resize += delegate { FitToolbar(); };
    Shown += delegate { FitToolbar(); };
    page.Controls.Add(toolbar, 0, 3);
    filterPicker.Set(displayFilter);
    // A picker change applies at once; a picker error shows in a message box and keeps the
    // previous filter.
    filterPicker.Changed += () => {
        try { displayFilter = filterPicker.Get(); RebuildGrid(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Filtr přípon"); }
    };
    content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 2, 0, 0) };
    content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236));
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
    BuildTree();
    content.Controls.Add(Framed(tree, new Padding(6, 8, 4, 6), new Padding(0, 0, 8, 0)), 0, 0);
    BuildGrid();
    content.Controls.Add(Framed(grid, new Padding(1), new Padding(0, 0, 8, 0)), 1, 0);
    // An open request from the preview pane goes through the same Preview as a double-click.
    quick.OpenRequested += () => Preview();
    content.Controls.Add(Framed(quick, new Padding(1), Padding.Empty), 2, 0);
    content.Resize += delegate { FitContent(); };
    page.Controls.Add(content, 0, 4);
    // Bottom row: selection summary, target caption, destination box with its folder button, and
    // the restore button.
    actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
    actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 122));
    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 204));
    selectionInfo.Dock = DockStyle.Fill; selectionInfo.AutoEllipsis = true; selectionInfo.ForeColor = Theme.Ink;
    selectionInfo.TextAlign = ContentAlignment.MiddleLeft; selectionInfo.Margin = new Padding(2, 0, 8, 0);
    actions.Controls.Add(selectionInfo, 0, 0);
    actions.Controls.Add(new IconLabel { Text = "Cíl obnovení:", Glyph = "folder", Dock = DockStyle.Fill, ForeColor = Theme.Ink, BackColor = Theme.Canvas, Margin = Padding.Empty }, 1, 0);
    var target = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 5, 0, 5), Padding = new Padding(1) };
    Theme.Border(target);
    // The destination cannot be typed; it changes only through ChooseTarget or the wizard.
    dest.BorderStyle = BorderStyle.None; dest.ReadOnly = true; dest.BackColor = Color.White; dest.TabStop = false;
    targetButton = (UiButton)Extra("Cílová složka…", ChooseTarget);
    targetButton.Glyph = "folder"; targetButton.IconOnly = true; targetButton.AutoSize = false; targetButton.MinimumSize = Size.Empty;
    targetButton.Dock = DockStyle.Right; targetButton.Width = 38; targetButton.Margin = Padding.Empty;
    target.Controls.Add(targetButton);
    Inset(target, dest, 12, 48);
    actions.Controls.Add(target, 2, 0);
    restore = Button("Obnovit vybrané", () => Restore(false));
    ((UiButton)restore).Glyph = "refresh";
    restore.AutoSize = false; restore.MinimumSize = Size.Empty; restore.Dock = DockStyle.Fill; restore.Font = Theme.Font(10.5f, true); restore.Margin = new Padding(10, 3, 0, 3);
    actions.Controls.Add(restore, 3, 0);
    page.Controls.Add(actions, 0, 5);
    UpdateHeader();
    // SetCategory(-1) performs the first grid build and marks chip 0 active.
    SetCategory(-1);
}
/// <summary>
/// Places the box centred vertically, with scaled left and right gaps, and places it again on every
/// resize. At scale 1 a 236 px frame with gaps 36 and 10 gives a width of 190; the width never
/// drops below 20 and the top never below 1.
/// </summary>
static void Inset(Panel frame, TextBox box, int left, int right) {
    frame.Controls.Add(box);
    Action place = () => box.SetBounds(Theme.S(left), Math.Max(1, (frame.ClientSize.Height - box.Height) / 2),
        Math.Max(20, frame.ClientSize.Width - Theme.S(left) - Theme.S(right)), box.Height);
    frame.Resize += delegate { place(); };
    place();
}
IconLabel CardLabel(string glyph, string text) {
    return new IconLabel { Text = text, Glyph = glyph, Dock = DockStyle.Fill, ForeColor = Theme.Ink, BackColor = Color.White, Margin = new Padding(14, 0, 0, 0) };
}
Button Tool(string title, string glyph, Action action) {
    var tool = (UiButton)Extra(title, action);
    tool.Glyph = glyph; tool.MinimumSize = new Size(0, 34); tool.Padding = new Padding(7, 2, 7, 2); tool.Margin = new Padding(6, 4, 0, 4); tool.Font = Theme.Font(9.5f);
    return tool;
}
/// <summary>
/// Wraps a control in a white bordered panel with the given padding and margin, with the inner
/// control filling it.
/// </summary>
static Panel Framed(Control inner, Padding padding, Padding margin) {
    var frame = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = padding, Margin = margin };
    inner.Dock = DockStyle.Fill; frame.Controls.Add(inner);
    Theme.Border(frame);
    return frame;
}
/// <summary>
/// Kind tree: a root, a found node tagged -1 and one node per kind tagged with its index. The
/// handlers ignore changes with an unknown action, which are the programmatic changes made by
/// SetCategory and SyncChecks, so those updates do not feed back.
/// </summary>
void BuildTree() {
    tree = new TreeView { BorderStyle = BorderStyle.None, CheckBoxes = true, ShowLines = false, ShowPlusMinus = true, ShowRootLines = true, FullRowSelect = true,
        HideSelection = false, ItemHeight = Theme.S(28), Font = Theme.Font(9.5f), BackColor = Color.White, ForeColor = Theme.Ink };
    var icons = new ImageList { ImageSize = new Size(Theme.S(18), Theme.S(18)), ColorDepth = ColorDepth.Depth32Bit };
    // Image index 0 is the disk icon and index 1 the folder icon, matching the image indexes given
    // to the TreeNodes below.
    foreach (var glyph in new[] { "disk", "folder" }) {
        var bitmap = new Bitmap(Theme.S(18), Theme.S(18));
        using (var g = Graphics.FromImage(bitmap)) {
            g.Clear(Color.Transparent);
            Icons.Draw(g, glyph, new Rectangle(0, 0, Theme.S(18), Theme.S(18)), glyph == "disk" ? Theme.Muted : Color.FromArgb(234, 160, 20));
        }
        icons.Images.Add(bitmap);
    }
    tree.ImageList = icons;
    rootNode = new TreeNode("Zdroj", 0, 0);
    foundNode = new TreeNode("Nalezené soubory (0)", 1, 1) { Tag = -1 };
    kindNodes = new TreeNode[Kinds.Names.Length];
    for (int i = 0; i < kindNodes.Length; i++) {
        kindNodes[i] = new TreeNode(Kinds.Names[i] + " (0)", 1, 1) { Tag = i };
        foundNode.Nodes.Add(kindNodes[i]);
    }
    rootNode.Nodes.Add(foundNode); tree.Nodes.Add(rootNode); tree.ExpandAll();
    tree.AfterSelect += delegate(object sender, TreeViewEventArgs e) {
        // The root has no int tag, so selecting it changes nothing.
        if (e.Action == TreeViewAction.Unknown || !(e.Node.Tag is int)) return;
        SetCategory((int)e.Node.Tag);
    };
    tree.AfterCheck += delegate(object sender, TreeViewEventArgs e) {
        if (e.Action == TreeViewAction.Unknown) return;
        // Ticking a node ticks every hit of its kind, hidden ones included; the root has no tag
        // and covers all hits, like the found node.
        int kind = e.Node.Tag is int ? (int)e.Node.Tag : -1;
        foreach (var hit in hits) if (kind < 0 || Kinds.Of(hit) == kind) { if (e.Node.Checked) checkedHits.Add(hit); else checkedHits.Remove(hit); }
        SyncChecks();
    };
}
/// <summary>
/// Five fixed columns: name, type, hidden hex offset, size and quality. Sorting is off, so rows
/// follow the order of hits.
/// </summary>
void BuildGrid() {
    grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AllowUserToResizeRows = false;
    grid.RowHeadersVisible = false; grid.MultiSelect = true; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
    grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    Theme.Grid(grid);
    grid.RowTemplate.Height = Theme.S(34);
    foreach (var name in new[] { "Název", "Typ", "Pozice (HEX)", "Velikost", "Ověření" }) grid.Columns.Add(name, name);
    foreach (DataGridViewColumn column in grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
    grid.Columns[2].Visible = false;
    grid.Columns[0].FillWeight = 250; grid.Columns[1].FillWeight = 60; grid.Columns[3].FillWeight = 85; grid.Columns[4].FillWeight = 130;
    grid.Columns[0].MinimumWidth = Theme.S(120); grid.Columns[4].MinimumWidth = Theme.S(118);
    grid.SelectionChanged += delegate { SelectionChanged(); };
    grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0 && !overCheck) Preview(); };
    // The tick area is the first 40 scaled pixels of the name column.
    grid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e) { overCheck = e.ColumnIndex == 0 && e.X < Theme.S(40); };
    grid.CellMouseClick += ToggleCheck;
    grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
        // The name column header draws the all-shown tick, quality cells draw as badges, and name
        // cells draw with the hit's kind and tick state; a row without a hit uses kind 4.
        if (e.ColumnIndex == 0 && e.RowIndex < 0) { Theme.NameHeader(e, allShownChecked); return; }
        if (e.RowIndex >= 0 && e.ColumnIndex == 4) { Theme.StatusBadge(e); return; }
        if (e.RowIndex >= 0 && e.ColumnIndex == 0) {
            var hit = grid.Rows[e.RowIndex].Tag as Hit;
            Theme.NameCell(e, hit == null ? 4 : Kinds.Of(hit), checkedHits.Contains(hit));
        }
    };
}
/// <summary>
/// Recomputes every tick display from checkedHits and repaints the grid. Each kind node is ticked
/// only when it has hits and all of them are ticked, and the root and found nodes are ticked when
/// at least as many hits are ticked as exist. The selection line is refreshed last.
/// </summary>
void SyncChecks() {
    allShownChecked = grid.Rows.Count > 0 && checkedHits.Count > 0 && grid.Rows.Cast<DataGridViewRow>().All(row => checkedHits.Contains(row.Tag as Hit));
    grid.Invalidate();
    if (kindNodes != null) {
        var total = new int[kindNodes.Length]; var ticked = new int[kindNodes.Length];
        foreach (var hit in hits) { int kind = Kinds.Of(hit); total[kind]++; if (checkedHits.Contains(hit)) ticked[kind]++; }
        for (int i = 0; i < kindNodes.Length; i++) kindNodes[i].Checked = total[i] > 0 && ticked[i] == total[i];
        foundNode.Checked = rootNode.Checked = hits.Count > 0 && checkedHits.Count >= hits.Count;
    }
    SelectionChanged();
}
/// <summary>
/// Recounts hits per kind and rewrites only the node texts that differ. treeCount and treeStamp
/// feed the timer's rule of at most one refresh per second for a changed count.
/// </summary>
void RefreshTree() {
    if (kindNodes == null) return;
    treeCount = hits.Count; treeStamp = DateTime.UtcNow;
    var counts = new int[kindNodes.Length];
    foreach (var hit in hits) counts[Kinds.Of(hit)]++;
    string name = setup.DisplayName ?? Path.GetFileName(setup.SourcePath ?? "") ?? "Zdroj";
    string text = name + (source != null ? " · " + FormatBytes(source.Length) : "");
    if (rootNode.Text != text) rootNode.Text = text;
    text = "Nalezené soubory (" + hits.Count + ")";
    if (foundNode.Text != text) foundNode.Text = text;
    for (int i = 0; i < kindNodes.Length; i++) {
        text = Kinds.Names[i] + " (" + counts[i] + ")";
        if (kindNodes[i].Text != text) kindNodes[i].Text = text;
    }
}
/// <summary>
/// Chips 0 to 4 map to kind i - 1, so kind 2 activates chip 3. The tree selection is set
/// programmatically, and its handler ignores that change.
/// </summary>
void SetCategory(int kind) {
    category = kind;
    if (chips != null) for (int i = 0; i < 5; i++) chips[i].Active = i - 1 == kind;
    if (kindNodes != null) {
        var node = kind < 0 ? foundNode : kindNodes[kind];
        if (tree.SelectedNode != node) tree.SelectedNode = node;
    }
    RebuildGrid();
}
/// <summary>
/// Shows the extension picker inside a drop-down under the anchor.
/// </summary>
void ShowFilters(Control anchor) {
    var host = new ToolStripControlHost(filterPicker) { AutoSize = false, Size = new Size(Theme.S(720), Theme.S(236)), Margin = Padding.Empty, Padding = Padding.Empty };
    var drop = new ToolStripDropDown { Padding = new Padding(1), AutoClose = true };
    filterPicker.Dock = DockStyle.None; filterPicker.Size = host.Size;
    drop.Items.Add(host);
    // The picker is taken out of the host on close, so the same control can be hosted again next
    // time. Disposal of the drop-down is posted rather than done inside its own Closed event.
    drop.Closed += delegate { chips[5].Active = !displayFilter.All; drop.Items.Remove(host); BeginInvoke(new Action(drop.Dispose)); };
    filterPicker.Size = host.Size;
    drop.Show(anchor, new Point(0, anchor.Height + 2));
}
/// <summary>
/// Builds a context menu from text and action pairs. A null text adds a separator and skips its
/// pair, so Menu(a, x, null, null, b, y) gives a, a separator, then b. The menu disposes itself
/// through a posted call after closing, and if the form can no longer take posted calls the error
/// is ignored.
/// </summary>
ContextMenuStrip Menu(params object[] entries) {
    var menu = new ContextMenuStrip { Font = Theme.Font(10f), ShowImageMargin = false };
    for (int i = 0; i < entries.Length; i += 2) {
        if (entries[i] == null) { menu.Items.Add(new ToolStripSeparator()); continue; }
        var action = (Action)entries[i + 1];
        var item = menu.Items.Add((string)entries[i], null, delegate { action(); });
        item.Padding = new Padding(Theme.S(4), Theme.S(5), Theme.S(12), Theme.S(5));
    }
    menu.Closed += delegate {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(menu.Dispose)); }
        catch (InvalidOperationException) { }
    };
    return menu;
}
ContextMenuStrip ToolsMenu() {
    var menu = Menu("Rozsah / editor", new Action(RangeEditor), "Strom a miniatury", new Action(BrowseResults),
        "Ztracené oddíly", new Action(LostPartitions), "Duplicity SHA-256", new Action(FindDuplicates), null, null,
        "Zaškrtnout zobrazené", new Action(CheckShown), "Zrušit zaškrtnutí", new Action(ClearChecks),
        "Obnovit i částečné", new Action(() => Restore(true)), "Prohledat znovu", new Action(() => Scan(false)), null, null,
        "Export CSV", new Action(Export), "Soubory v RAM…", new Action(RamMenu),
        "Diagnostika", new Action(() => MessageBox.Show(this, source == null ? "Zdroj není otevřen." : source.Diagnostics.Report(), "Diagnostika")));
    // While busy, only the diagnostics entry and the RAM files entry stay enabled.
    if (busy) foreach (ToolStripItem item in menu.Items) item.Enabled = item.Text == "Diagnostika" || item.Text.StartsWith("Soubory v RAM");
    return menu;
}
/// <summary>
/// Ticks only the rows currently shown.
/// </summary>
void CheckShown() {
    foreach (DataGridViewRow row in grid.Rows) { var hit = row.Tag as Hit; if (hit != null) checkedHits.Add(hit); }
    SyncChecks();
}
void ClearChecks() { checkedHits.Clear(); SyncChecks(); }
/// <summary>
/// Handles left clicks in the tick area only. On the header, if every shown row is ticked all are
/// unticked, otherwise all get ticked. On a row, Remove returns false when the hit was not ticked,
/// and the hit is then ticked.
/// </summary>
void ToggleCheck(object sender, DataGridViewCellMouseEventArgs e) {
    if (e.ColumnIndex != 0 || e.X >= Theme.S(40) || e.Button != MouseButtons.Left) return;
    if (e.RowIndex < 0) {
        var shown = grid.Rows.Cast<DataGridViewRow>().Select(row => row.Tag as Hit).Where(hit => hit != null).ToArray();
        bool all = shown.Length > 0 && shown.All(checkedHits.Contains);
        foreach (var hit in shown) { if (all) checkedHits.Remove(hit); else checkedHits.Add(hit); }
    } else {
        var hit = grid.Rows[e.RowIndex].Tag as Hit; if (hit == null) return;
        if (!checkedHits.Remove(hit)) checkedHits.Add(hit);
    }
    SyncChecks();
}
/// <summary>
/// While busy the button stops whatever runs. Otherwise an open source with hits and a position
/// short of its end resumes, matching the paused state UpdateCard shows; anything else starts a
/// fresh scan.
/// </summary>
void PrimaryAction() {
    if (busy) { if (cancel != null) cancel.Cancel(); return; }
    if (source != null && hits.Count > 0 && Interlocked.Read(ref scanPosition) < source.Length) { Scan(true); return; }
    Scan(false);
}
/// <summary>
/// Card state: while busy it shows stopping, scanning or another operation, with a stop action; a
/// paused scan offers resume; otherwise it shows ready or finished, with a rescan action. Labels
/// are rewritten only when their text changes.
/// </summary>
void UpdateCard() {
    if (primaryAction == null) return;
    bool paused = source != null && hits.Count > 0 && Interlocked.Read(ref scanPosition) < source.Length;
    string state, glyph, action, actionGlyph;
    if (busy) { state = cancel != null && cancel.IsCancellationRequested ? "Zastavuji…" : scanning ? "Sken běží" : "Probíhá operace"; glyph = "play"; action = "Zastavit"; actionGlyph = "stop"; }
    else if (paused) { state = "Sken pozastaven"; glyph = "pause"; action = "Pokračovat"; actionGlyph = "play"; }
    else { state = source == null ? "Připraveno" : "Dokončeno"; glyph = source == null ? "pause" : "ok"; action = "Prohledat znovu"; actionGlyph = "refresh"; }
    if (stateLabel.Text != state || stateLabel.Glyph != glyph) {
        stateLabel.Glyph = glyph; stateLabel.ForeColor = glyph == "ok" ? Theme.Good : Theme.Ink; stateLabel.Text = state; stateLabel.Invalidate();
    }
    var text = "Nalezeno: " + hits.Count; if (foundLabel.Text != text) foundLabel.Text = text;
    text = "Zobrazeno: " + grid.Rows.Count; if (shownLabel.Text != text) shownLabel.Text = text;
    if (primaryAction.Text != action) { primaryAction.Text = action; primaryAction.Glyph = actionGlyph; primaryAction.Invalidate(); }
    if (percentLabel.Text != bar.Value + " %") percentLabel.Text = bar.Value + " %";
}
/// <summary>
/// Narrow cards drop counters: at scale 1 a width of 800 keeps the found count and hides the shown
/// count, and below 760 both are hidden.
/// </summary>
void FitCard() {
    int width = progressCard.ClientSize.Width;
    progressCard.ColumnStyles[4].Width = width >= Theme.S(940) ? Theme.S(160) : 0;
    progressCard.ColumnStyles[3].Width = width >= Theme.S(760) ? Theme.S(160) : 0;
    shownLabel.Visible = width >= Theme.S(940);
    foundLabel.Visible = width >= Theme.S(760);
}
/// <summary>
/// Tries up to six levels, each more compact, until the visible chips fit: level 1 makes tools
/// icon-only, 2 drops chip glyphs, 3 narrows the search box and hides chips 3 and 4, 4 hides chip 2
/// and 5 hides chip 1. Chips 0 and 5 always stay. The fitting flag stops the Resize events raised
/// by these layout calls from starting another pass.
/// </summary>
void FitToolbar() {
    if (chips == null || upperTools == null || fitting) return;
    fitting = true;
    try {
        for (int level = 0; level < 6; level++) {
            bool iconTools = level >= 1, plainChips = level >= 2, narrow = level >= 3;
            toolbar.SuspendLayout();
            foreach (Control control in upperTools.Controls) {
                var tool = control as UiButton; if (tool == null) continue;
                tool.IconOnly = iconTools;
                tool.Padding = iconTools ? new Padding(Theme.S(2)) : new Padding(Theme.S(7), Theme.S(2), Theme.S(7), Theme.S(2));
                // Icon-only tools show their title as the tooltip, since their text is hidden.
                hints.SetToolTip(tool, iconTools ? tool.Text : Hint(tool.Text));
            }
            toolbar.ColumnStyles[0].Width = narrow ? Theme.S(150) : iconTools ? Theme.S(200) : Theme.S(236);
            for (int i = 1; i < 6; i++) { chips[i].Glyph = plainChips ? null : i == 5 ? "filter" : Kinds.Glyphs[i - 1]; chips[i].Invalidate(); }
            chips[3].Visible = chips[4].Visible = !narrow;
            chips[2].Visible = level < 4;
            chips[1].Visible = level < 5;
            toolbar.ResumeLayout(true);
            upperTools.PerformLayout(); toolbar.PerformLayout(); chipRow.PerformLayout();
            int needed = 0;
            // The needed width is the sum of visible chip widths plus their horizontal margins,
            // compared with the row's client width.
            foreach (Control chip in chipRow.Controls) if (chip.Visible) needed += chip.Width + chip.Margin.Horizontal;
            if (needed <= chipRow.ClientSize.Width) break;
        }
    } finally { fitting = false; }
}
/// <summary>
/// At scale 1, a width of 1000 px or more gives a tree of 236 and a preview of 300, and 900 px
/// gives a tree of 200 and a preview of 250. Below 860 the tree column and its frame are hidden,
/// and below 700 the preview is 210.
/// </summary>
void FitContent() {
    int width = content.ClientSize.Width;
    int treeWidth = width >= Theme.S(1000) ? Theme.S(236) : width >= Theme.S(860) ? Theme.S(200) : 0;
    int previewWidth = width >= Theme.S(1000) ? Theme.S(300) : width >= Theme.S(700) ? Theme.S(250) : Theme.S(210);
    if (content.ColumnStyles[0].Width != treeWidth) content.ColumnStyles[0].Width = treeWidth;
    if (content.ColumnStyles[2].Width != previewWidth) content.ColumnStyles[2].Width = previewWidth;
    content.GetControlFromPosition(0, 0).Visible = treeWidth > 0;
}
/// <summary>
/// Indexes 2 to 6 act at once, while 0 and 1 leave the current work. A running scan is cancelled
/// and the request is remembered for Scan's finally block; any other running operation refuses the
/// request.
/// </summary>
void Navigate(int index) {
    switch (index) {
        case 2: ShowResults(); return;
        case 3: ShowNavMenu(index, Menu("Vytvořit obraz disku…", new Action(MakeImage), "Hledat v obrazu disku…", new Action(NewWizard))); return;
        case 4: ShowNavMenu(index, Menu("Načíst relaci…", new Action(LoadSession), "Uložit relaci…", new Action(SaveSession), "Automatická relace…", new Action(ChooseCheckpoint))); return;
        case 5: ShowNavMenu(index, ToolsMenu()); return;
        case 6: OpenSettings(); return;
    }
    if (busy) {
        if (!scanning) { MessageBox.Show(this, "Nejprve dokončete nebo zastavte právě probíhající obnovu.", "Návrat"); return; }
        // Index 0 becomes -2, which only goes home; index 1 becomes 0, which reopens the wizard.
        backAfterScan = index == 0 ? -2 : 0; cancel.Cancel();
        status.Text = "Zastavuji sken před návratem. Nálezy zůstanou zachované.";
        return;
    }
    if (index == 0) ShowHome(); else OpenWizard(0);
}
void ShowNavMenu(int index, ContextMenuStrip menu) {
    // While busy, every menu except the tools menu is fully disabled; the tools menu disables its
    // own entries.
    if (busy && index != 5) foreach (ToolStripItem item in menu.Items) item.Enabled = false;
    menu.Show(nav[index], new Point(nav[index].Width + 4, 0));
}
void SetNav(int active) {
    if (nav == null) return;
    for (int i = 0; i < nav.Length; i++) ((NavButton)nav[i]).Active = i == active;
}
/// <summary>
/// Swaps the home panel into screenHost; the removed results panel is kept for reuse and disposed
/// with the form.
/// </summary>
void ShowHome() {
    if (homePanel == null) return;
    UpdateHome();
    resultPanel.Visible = false;
    screenHost.Controls.Clear(); screenHost.Controls.Add(homePanel);
    homePanel.Visible = true; homePanel.BringToFront();
    SetNav(0);
}
/// <summary>
/// Resume is offered only while an open source has a position short of its end.
/// </summary>
void UpdateHome() {
    if (homeStats == null) return;
    homeOutcome.Text = lastOutcome ?? "Připraveno. Vyberte zdroj a spusťte hledání.";
    homeStats.Text = "Nalezeno: " + hits.Count + " souborů\nZobrazeno podle filtru: " + grid.Rows.Count;
    homeSource.Text = "Poslední zdroj: " + (setup.DisplayName ?? setup.SourcePath) + "\nRežim: " + ModeNames[mode.SelectedIndex] + "\n" + Privilege.Label();
    if (homeTiles != null) homeTiles.Invalidate();
    homeResults.Enabled = source != null;
    homeResults.Text = "Zobrazit nálezy (" + hits.Count + ")";
    homeResume.Enabled = source != null && scanPosition < source.Length;
}
void ShowResults() {
    if (resultPanel == null) return;
    if (homePanel != null) homePanel.Visible = false;
    screenHost.Controls.Clear(); screenHost.Controls.Add(resultPanel);
    resultPanel.Visible = true; resultPanel.BringToFront();
    SetNav(2);
}
/// <summary>
/// The header shows the source name, its size when open and the mode, and then the tree is
/// refreshed.
/// </summary>
void UpdateHeader() {
    headerSummary.Text = "Zdroj: " + (setup.DisplayName ?? setup.SourcePath) + (source != null ? "  ·  " + FormatBytes(source.Length) : "") + "  ·  " + ModeNames[mode.SelectedIndex];
    if (rootNode != null) RefreshTree();
}
/// <summary>
/// A hit is shown only if it passes the extension filter, the selected kind and the search text.
/// The search is a case-insensitive substring match on name, type and status joined by spaces, so
/// jpg finds any hit of type jpg.
/// </summary>
bool Accepts(Hit h) {
    if (!displayFilter.Accepts(h) || (category >= 0 && Kinds.Of(h) != category)) return false;
    return string.IsNullOrWhiteSpace(query.Text)
        || ((h.Name ?? "") + " " + h.Type + " " + h.Status).IndexOf(query.Text, StringComparison.OrdinalIgnoreCase) >= 0;
}
/// <summary>
/// The row's Tag holds the hit, which selection, ticks and painting read back. The offset becomes
/// 16 hex digits, so 4096 gives 0000000000001000.
/// </summary>
DataGridViewRow Row(Hit h) {
    var row = new DataGridViewRow(); string quality = Quality(h);
    row.CreateCells(grid, h.Name ?? "(podle obsahu)", h.Type.ToUpperInvariant(), h.Offset.ToString("X16"), FormatBytes(h.Length), quality);
    row.Height = Theme.S(34); row.Cells[4].ToolTipText = quality; row.Tag = h;
    return row;
}
/// <summary>
/// Reads the picker into displayFilter and rebuilds the grid; a picker error propagates to the
/// caller.
/// </summary>
void SyncFilter() { displayFilter = filterPicker.Get(); RebuildGrid(); }
/// <summary>
/// Rebuilds all rows from hits and the current view, keeping selected hits selected by object
/// identity and dropping ticks for hits no longer listed. The status is rewritten only when idle,
/// so progress text during a run stays. Restore and preview are enabled when idle with rows, the
/// filter chip and header tick are updated, and then the tree and card refresh.
/// </summary>
void RebuildGrid() {
    if (grid.Columns.Count == 0) return;
    var selected = new HashSet<Hit>(grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (Hit)r.Tag));
    if (checkedHits.Count > 0) checkedHits.IntersectWith(new HashSet<Hit>(hits));
    grid.SuspendLayout();
    try {
        grid.Rows.Clear();
        var rows = hits.Where(Accepts).Select(Row).ToArray();
        if (rows.Length > 0) grid.Rows.AddRange(rows);
        grid.ClearSelection();
        foreach (var row in rows) row.Selected = selected.Contains((Hit)row.Tag);
    } finally { grid.ResumeLayout(); }
    if (!busy) status.Text = "Nalezeno " + hits.Count + " · Zobrazeno " + grid.Rows.Count + " · Filtr lze měnit bez nového skenu.";
    if (restore != null) restore.Enabled = preview.Enabled = !busy && grid.Rows.Count > 0;
    if (chips != null) chips[5].Active = !displayFilter.All;
    allShownChecked = grid.Rows.Count > 0 && checkedHits.Count > 0 && grid.Rows.Cast<DataGridViewRow>().All(r => checkedHits.Contains(r.Tag as Hit));
    RefreshTree();
    UpdateCard();
}
/// <summary>
/// Toggles every command that must not overlap a running operation. The RAM button stays enabled
/// while busy as long as snapshots exist, so the kept files entry stays reachable. Leaving busy
/// refreshes the selection line and restarts the preview timer.
/// </summary>
void Busy(bool value) {
    foreach (var button in extraButtons) button.Enabled = !value;
    busy = value;
    mode.Enabled = drive.Enabled = image.Enabled = disk.Enabled = img.Enabled = formats.Enabled = !value;
    restore.Enabled = preview.Enabled = !value && grid.Rows.Count > 0;
    if (ramButton != null) ramButton.Enabled = !value || ramStore.Count > 0;
    UpdateHeader();
    UpdateCard();
    if (!value) SelectionChanged();
}
}
}

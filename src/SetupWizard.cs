/*
 * Runs a four-page modal wizard that fills one ScanSetup. The pages cover the source (a device
 * card, a physical disk number or an image file), the search mode, the displayed file types, and
 * the destination with the image-first option. The constructor builds all four pages once,
 * optionally restores a previous setup, then shows one page. ShowStep swaps the current page into
 * the body, and Next copies that page's input into config, checks it and advances; on the last
 * page it validates and closes with OK. The device list is rebuilt asynchronously when the form is
 * shown, on the refresh button and after device-change messages. ShowDetail turns the current
 * selection into a snapshot that PaintDetail draws.
 */
using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Drawing;

using System.Management;



using System.Threading.Tasks;

using System.Windows.Forms;

namespace RecoverDesk
{
    internal class SetupWizard : Form
    {
        /// <summary>
        /// The single setup object that every page writes into; Result hands out this same instance
        /// rather than a copy.
        /// </summary>
        private readonly ScanSetup config = new ScanSetup();
        /// <summary>
        /// Set only when the settings dialog is accepted, so the caller can tell that the stored
        /// policy was rewritten.
        /// </summary>
        public bool SettingsChanged { get; private set; }
        public ScanSetup Result { get { return config; } }
        /// <summary>
        /// Passed unchanged to the settings dialog each time it opens.
        /// </summary>
        private readonly long ramUsed;
        private Panel body = new Panel(), detail;
        private Panel imagePanel;
        /// <summary>
        /// Parallel to pages: index i of steps is the side label for pages[i], and ShowStep relies
        /// on the two arrays sharing indexes 0 to 3.
        /// </summary>
        private Label[] steps = new Label[4];
        private Label title, subtitle;
        /// <summary>
        /// Current page, kept in 0..3 by ShowStep; side labels navigate only to an index at or
        /// below it.
        /// </summary>
        private int step;
        private readonly ToolTip settingsHint = new ToolTip();
        private Panel[] pages = new Panel[4];
        /// <summary>
        /// Two tab-styled radio buttons for device versus image source; the handlers in
        /// BuildSources also clear the other one and toggle which panel is visible.
        /// </summary>
        private RadioButton raw = new RadioButton(), imageChoice = new RadioButton();
        private TextBox imagePath = new TextBox(), target = new TextBox();
        private Button back, next, settingsButton;
        private FlowLayoutPanel disks;
        private Label summary, chosen;
        /// <summary>
        /// Index i equals the value stored in config.Mode: 0 quick, 1 deep, 2 detailed.
        /// </summary>
        private RadioButton[] modes = new RadioButton[3];
        private ExtensionPicker picker = new ExtensionPicker();
        private CheckBox imageFirst = new CheckBox();
        /// <summary>
        /// Maps each device card panel to its device path; RefreshCardSelection highlights the card
        /// whose path equals config.SourcePath.
        /// </summary>
        private Dictionary<Panel, string> diskCards = new Dictionary<Panel, string>();
        /// <summary>
        /// WndProc restarts this at 700 ms after a device change; the tick handler re-arms it at
        /// 2000 ms while deviceRefreshPasses is still positive.
        /// </summary>
        private System.Windows.Forms.Timer deviceDebounce = new System.Windows.Forms.Timer { Interval = 700 };
        /// <summary>
        /// Device path to item from the last successful read; ShowDetail can show details only for
        /// a selected path found here.
        /// </summary>
        private readonly Dictionary<string, DeviceItem> known = new Dictionary<string, DeviceItem>();
        /// <summary>
        /// refreshing blocks a second concurrent rebuild; refreshAgain records a request that
        /// arrived meanwhile so the finally block runs one more pass.
        /// </summary>
        private bool refreshing, refreshAgain;
        /// <summary>
        /// Extra refreshes still owed after a device change; decremented by the debounce tick.
        /// </summary>
        private int deviceRefreshPasses;
        private Button refreshDevices;
        /// <summary>
        /// Snapshot for the detail panel, rebuilt by ShowDetail and only read by PaintDetail and
        /// PaintParts; detailChosen of -1 means no partition gets the selection ring.
        /// </summary>
        private List<KeyValuePair<string, string>> detailRows = new List<KeyValuePair<string, string>>();
        private string detailTitle, detailGlyph;
        private List<PartInfo> detailParts;
        private long detailDiskSize;
        private long detailChosen;

        /// <summary>
        /// Order matters: the chrome and all four pages are built before a previous setup is
        /// restored, because the restore writes into those controls. Without a previous setup the
        /// policy comes from saved preferences and the wizard starts at page 0 whatever initialStep
        /// says. With one, initialStep is clamped, so 7 opens page 3 and -2 opens page 0.
        /// </summary>
        public SetupWizard(ScanSetup previous = null, int initialStep = 0, long ramUsed = 0)
        {
            this.ramUsed = ramUsed;
            // Copy so edits in this wizard do not touch the loaded preferences object.
            if (previous == null) config.Policy = Preferences.Load().Policy.Copy();
            Text = "RecoverDesk " + BuildInfo.Version + " – obnova dat"; Size = new Size(1120, 830);
            MinimumSize = new Size(930, 600); StartPosition = FormStartPosition.CenterScreen; Theme.Apply(this);

            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 226));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(shell);
            var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Side, Padding = new Padding(12, 20, 10, 0) };
            var brand = Theme.Brand(200); brand.Margin = new Padding(4, 0, 0, 0); side.Controls.Add(brand);
            side.Controls.Add(new Label { Height = 24 });
            var labels = new[] { "1   Zdroj", "2   Způsob hledání", "3   Typy souborů", "4   Kontrola" };
            for (int i = 0; i < 4; i++)
            {
                steps[i] = new Step { Text = labels[i], ForeColor = Color.White, BackColor = Theme.Side, Width = 204, Height = 42, Margin = new Padding(0, 0, 0, 4) };
                // goBack is a per-iteration copy for the closure; the check lets a label return to
                // the current or an earlier page but never skip ahead past unchecked input.
                int goBack = i; steps[i].Cursor = Cursors.Hand; steps[i].Click += delegate { if (goBack <= step) ShowStep(goBack); };
                side.Controls.Add(steps[i]);
            }
            side.Controls.Add(new Label { Text = "Zdroj je pouze pro čtení.\nNáhled a editor pracují v RAM.", ForeColor = Theme.SideText, Font = Theme.Font(9), Width = 200, Height = 90, Padding = new Padding(4, 22, 0, 0) });
            shell.Controls.Add(side, 0, 0);

            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(30, 18, 26, 14) };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            shell.Controls.Add(content, 1, 0);
            title = Theme.Label("", 19, true); title.AutoSize = false; title.Dock = DockStyle.Fill; title.Margin = Padding.Empty; title.TextAlign = ContentAlignment.MiddleLeft;
            subtitle = Theme.Label("", 10);
            subtitle.AutoSize=false; subtitle.Dock=DockStyle.Fill;
            var titleRow=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,52));
            titleRow.Controls.Add(title,0,0);
            settingsButton=Theme.Button("Nastavení",OpenSettings,false);((UiButton)settingsButton).Glyph="gear";((UiButton)settingsButton).IconOnly=true;settingsButton.AutoSize=false;settingsButton.MinimumSize=Size.Empty;settingsButton.Dock=DockStyle.Fill;
            settingsButton.Font=Theme.Font(16);settingsButton.Padding=Padding.Empty;settingsButton.AccessibleName="Nastavení obnovy";
            settingsHint.SetToolTip(settingsButton,"Nastavení obnovy");
            titleRow.Controls.Add(settingsButton,1,0);
            content.Controls.Add(titleRow,0,0); content.Controls.Add(subtitle, 0, 1);
            body.Dock = DockStyle.Fill; content.Controls.Add(body, 0, 2);

            var nav = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); nav.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            nav.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The left cell of the navigation row shows the privilege text beside the read-only
            // notice.
            nav.Controls.Add(new IconLabel { Text="Zdroj se nemění  ·  "+Privilege.Label(), Glyph="shield", Dock=DockStyle.Fill, ForeColor=Theme.Ink,BackColor=Theme.Canvas }, 0, 0);
            // Stepping below page 0 is harmless because ShowStep clamps, and the button is
            // disabled on page 0 anyway.
            back = Theme.Button("← Zpět", delegate { ShowStep(step - 1); }, false);
            next = Theme.Button("Pokračovat →", Next, true);
            foreach (Button b in new[] { back, next }) { b.AutoSize = false; b.Dock = DockStyle.Fill; b.Margin = new Padding(8, 8, 0, 8); b.Font = Theme.Font(10.5F, true); }
            nav.Controls.Add(back, 1, 0); nav.Controls.Add(next, 2, 0); content.Controls.Add(nav, 0, 3);

            // Each builder registers its page through Page(index), so all four slots are filled
            // before ShowStep reads them.
            BuildSources(); BuildModes(); BuildFilters(); BuildSummary();
            if (previous != null)
            {
                config.Policy = previous.Policy.Copy();
                // Image-first stays on if either the setup itself or its policy asked for it.
                config.ImageFirst = previous.ImageFirst || previous.Policy.ImageFirst;
                imageFirst.Checked = config.ImageFirst;
                // An empty source path is treated as a device source, so the image tab is not
                // preselected with nothing in it.
                config.SourcePath = previous.SourcePath; config.Raw = string.IsNullOrEmpty(previous.SourcePath) || previous.Raw; config.DisplayName = previous.DisplayName;
                config.Mode = previous.Mode; config.Destination = previous.Destination; config.Filter = previous.Filter.Copy();
                // The image box receives the previous path only for image sources; device paths
                // are not shown there.
                imagePath.Text = previous.Raw ? "" : previous.SourcePath; raw.Checked = config.Raw; imageChoice.Checked = !config.Raw;
                // Setting the radios here overrides the deep-mode default chosen in BuildModes.
                for (int i = 0; i < 3; i++) modes[i].Checked = i == previous.Mode; picker.Set(previous.Filter); target.Text = previous.Destination;
                // No cards exist yet because devices are read only after Shown; this mainly
                // refreshes the detail snapshot, and the card highlight is reapplied after the
                // first refresh.
                RefreshCardSelection();
            }
            if (previous == null) { config.ImageFirst = config.Policy.ImageFirst; imageFirst.Checked = config.ImageFirst; }
            ShowStep(previous == null ? 0 : Math.Max(0, Math.Min(3, initialStep)));
            // Shrinks the form to the monitor's working area: with a 1366×728 area the height
            // becomes min(830, 698) = 698 and the width stays 1120.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            Size = new Size(Math.Min(Width, work.Width - 24), Math.Min(Height, work.Height - 30));
            Theme.Finish(this, pages);
        }

        /// <summary>
        /// On OK the new policy replaces config.Policy, image-first is resynced from it (overriding
        /// the checkbox), and the policy is written back into freshly loaded preferences. Page 3 is
        /// redrawn so the summary and checkbox state reflect the change; other pages do not show
        /// the policy.
        /// </summary>
        private void OpenSettings()
        {
            using (var dialog = new RecoverySettingsForm(config.Policy, ramUsed))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SettingsChanged = true;
                config.Policy = dialog.Result.Copy();
                config.ImageFirst = config.Policy.ImageFirst;
                imageFirst.Checked = config.ImageFirst;
                var loaded = Preferences.Load(); loaded.Policy = config.Policy.Copy(); loaded.Save();
                if (step == 3) ShowStep(3);
            }
        }

        private Panel Page(int index)
        {
            // The panel goes into body here, but ShowStep later keeps only the current page in
            // body, which is why Dispose frees the pages itself.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Canvas }; pages[index] = panel; body.Controls.Add(panel); return panel;
        }

        /// <summary>
        /// Builds page 0: a tab bar, a device list or image picker in the left column, and the
        /// detail panel on the right. It also wires the debounce timer and the first refresh on
        /// Shown.
        /// </summary>
        private void BuildSources()
        {
            var page = Page(0);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 318));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(layout);

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.Controls.Add(left, 0, 0);
            var sourceBar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty };
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 176));
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sourceBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
            sourceBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Draws the thin baseline under the tab bar at the same height as the one each tab
            // paints, so the bar reads as one continuous line.
            sourceBar.Paint += delegate (object s, PaintEventArgs e) { using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, sourceBar.Height - Theme.S(6), sourceBar.Width, sourceBar.Height - Theme.S(6)); };
            raw.Text = "Disky a zařízení"; raw.Checked = true;
            imageChoice.Text = "Obraz disku";
            Tab(raw, "disk"); Tab(imageChoice, "image");
            sourceBar.Controls.Add(raw, 0, 0); sourceBar.Controls.Add(imageChoice, 1, 0);
            refreshDevices = Theme.Button("Obnovit seznam", delegate { RefreshDevices(); }, false);
            ((UiButton)refreshDevices).Glyph = "refresh";
            refreshDevices.AutoSize = false; refreshDevices.Dock = DockStyle.Fill; refreshDevices.Margin = new Padding(0, 2, 0, 12);
            sourceBar.Controls.Add(refreshDevices, 3, 0);
            left.Controls.Add(sourceBar, 0, 0);
            var deviceHost = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            disks = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            disks.Resize += delegate { FitDevices(); };
            imagePanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22, 18, 22, 18), Visible = false }; Theme.Border(imagePanel);
            var imageRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 44, ColumnCount = 2 };
            imageRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); imageRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160)); imageRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            imagePath.Dock = DockStyle.Fill; imagePath.Margin = new Padding(0, 9, 10, 0);
            imagePath.TextChanged += delegate { ShowDetail(); }; imageRow.Controls.Add(imagePath, 0, 0);
            var imagePick = Theme.Button("Vybrat obraz…", delegate {
                using (var d = new OpenFileDialog { Filter = "Obrazy|*.img;*.dd;*.raw;*.bin|Všechny soubory|*.*" })
                    if (d.ShowDialog(this) == DialogResult.OK) { imagePath.Text = d.FileName; imageChoice.Checked = true; }
            }, false);
            ((UiButton)imagePick).Glyph="folder"; imagePick.AutoSize = false; imagePick.Dock = DockStyle.Fill; imageRow.Controls.Add(imagePick, 1, 0);
            imagePanel.Controls.Add(new Label { Text = "Podporované jsou surové obrazy IMG, DD, RAW a BIN. Je-li vedle obrazu mapa .rdmap, nepřečtené sektory se při hledání vynechají.", Dock = DockStyle.Top, Height = 56, ForeColor = Theme.Muted, Padding = new Padding(0, 14, 0, 0) });
            imagePanel.Controls.Add(imageRow); imagePanel.Controls.Add(new Label { Text = "Soubor s obrazem disku", Dock = DockStyle.Top, Height = 28, Font = Theme.Font(10.5F, true), ForeColor = Theme.Ink });
            deviceHost.Controls.Add(disks); deviceHost.Controls.Add(imagePanel); left.Controls.Add(deviceHost, 0, 1);
            // The source bar has no room left at the default width, so this sits under the list,
            // for a disk the list does not show. Like refreshDevices, only with the devices tab.
            var physical = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(0, 8, 0, 0) };
            physical.Controls.Add(Theme.Button("Fyzický disk podle čísla…", ChoosePhysical, false)); deviceHost.Controls.Add(physical);
            // Whether the physical-disk button shows follows the device tab.
            raw.CheckedChanged += delegate { physical.Visible = raw.Checked; };
            chosen = Theme.Label("Vyberte zdroj.", 10); chosen.Dock = DockStyle.Fill; chosen.AutoSize=false; chosen.ForeColor=Theme.Muted; chosen.TextAlign=ContentAlignment.MiddleLeft;
            left.Controls.Add(chosen, 0, 2);

            detail = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(22, 0, 0, 30) };
            Theme.Border(detail);
            detail.Paint += delegate (object s, PaintEventArgs e) { PaintDetail(e.Graphics); };
            layout.Controls.Add(detail, 1, 0);
            // Switching tabs swaps the device list with the image panel, hides refresh for images,
            // and rebuilds the detail snapshot for the new source kind.
            raw.CheckedChanged += delegate { disks.Visible = raw.Checked; imagePanel.Visible = !raw.Checked; refreshDevices.Visible = raw.Checked; ShowDetail(); };
            // Disabling the list while the image tab is active keeps card clicks from silently
            // switching the source back.
            raw.CheckedChanged += delegate { if (raw.Checked) imageChoice.Checked = false; disks.Enabled = raw.Checked; };
            imageChoice.CheckedChanged += delegate { if (imageChoice.Checked) raw.Checked = false; imagePath.Enabled = !raw.Checked; };
            // Stop first so the timer does not fire again during the refresh. After a device
            // change it sets 2 passes: tick 1 (700 ms) leaves 1 and re-arms for 2000 ms, tick 2
            // leaves 0 and re-arms, and tick 3 sees 0 and stops. That gives three refreshes,
            // catching devices that finish mounting late.
            deviceDebounce.Tick += delegate {
                deviceDebounce.Stop();
                RefreshDevices();
                if (deviceRefreshPasses-- > 0)
                {
                    deviceDebounce.Interval = 2000;
                    deviceDebounce.Start();
                }
            };
            // The first device list is read only once the form is on screen, so the window appears
            // before enumeration finishes.
            Shown += delegate { RefreshDevices(); };
            FormClosed += delegate { deviceDebounce.Dispose(); };
        }

        /// <summary>
        /// Base processing runs first; a burst of device-change messages keeps resetting the
        /// interval and pass count, so it collapses into one refresh schedule timed from the last
        /// message.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            const int WmDeviceChange = 0x0219;
            if (message.Msg != WmDeviceChange || IsDisposed) return;
            deviceRefreshPasses = 2;
            deviceDebounce.Stop();
            deviceDebounce.Interval = 700;
            deviceDebounce.Start();
        }

        /// <summary>
        /// async void started from UI events. Enumeration runs on the thread pool, and everything
        /// after the await runs back on the UI thread. Each pass discards and rebuilds all cards,
        /// diskCards and known. Any exception ends up as text in the status label instead of
        /// propagating.
        /// </summary>
        private async void RefreshDevices()
        {
            if (refreshing) { refreshAgain = true; return; }
            refreshing = true; refreshDevices.Enabled = false;
            try
            {
                var devices = await Task.Run(() => DeviceCatalog.Read());
                // The form may have closed while enumeration ran; touching its controls then would
                // throw.
                if (IsDisposed) return;
                disks.SuspendLayout(); diskCards.Clear(); known.Clear();
                // Old cards are disposed, not just removed, because Controls.Clear alone does not
                // release them.
                foreach (Control old in disks.Controls.Cast<Control>().ToArray()) old.Dispose();
                disks.Controls.Clear();
                // Group numbers index these headings: 0 volumes without a letter, 1 whole physical
                // disks, 2 lettered drives, matching the source-type row in ShowDetail.
                string[] names = { "Svazky bez písmene", "Fyzické disky – celé zařízení", "Jednotky s písmenem" };
                for (int group = 0; group < 3; group++)
                {
                    // Same width rule as FitDevices: the list width minus room for the scroll bar,
                    // but never below 420 scaled pixels.
                    var section = new FlowLayoutPanel { Width = Math.Max(Theme.S(420), disks.ClientSize.Width - Theme.S(26)), AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, Theme.S(8)) };
                    var heading = Theme.Label(names[group], 9.5F, true); heading.ForeColor = Theme.Muted; heading.Margin = new Padding(Theme.S(2), Theme.S(4), 0, Theme.S(6));
                    section.Controls.Add(heading);
                    var cardList = new FlowLayoutPanel { Width = section.Width, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
                    foreach (var d in devices.Where(d => d.Group == group))
                    {
                        // A later item with the same path overwrites the earlier one in known,
                        // while both still get cards.
                        known[d.Path] = d;
                        var card = new Panel { Width = cardList.Width, Height = Theme.S(64), Margin = new Padding(0, 0, 0, Theme.S(8)), BackColor = Color.White, BorderStyle = BorderStyle.None, Cursor = Cursors.Hand };
                        // USB look is decided here from the title prefix only; ShowDetail also
                        // checks the bus.
                        bool removable = d.Title.StartsWith("USB");
                        card.Paint += delegate (object s, PaintEventArgs e) {
                            // Selection is read from the background colour that
                            // RefreshCardSelection sets, so the card needs no separate selected
                            // flag.
                            bool selected = card.BackColor == Theme.BlueSoft;
                            using (var border = new Pen(selected ? Theme.Blue : Theme.Line, selected ? 2 : 1))
                                e.Graphics.DrawRectangle(border, selected ? 1 : 0, selected ? 1 : 0, card.Width - (selected ? 2 : 1), card.Height - (selected ? 2 : 1));
                            Icons.Draw(e.Graphics, removable ? "usb" : "disk", new Rectangle(Theme.S(26), (card.Height - Theme.S(30)) / 2, Theme.S(30), Theme.S(30)), Theme.Ink);
                            Theme.CheckMark(e.Graphics, new Rectangle(card.Width - Theme.S(40), (card.Height - Theme.S(18)) / 2, Theme.S(18), Theme.S(18)), selected);
                        };
                        card.Resize += delegate { card.Invalidate(); };
                        var titleLabel = new Label { Text = d.Title, Font = Theme.Font(10.5F, true), ForeColor = Theme.Ink, AutoEllipsis = true, Left = Theme.S(84), Top = Theme.S(11), Height = Theme.S(22), Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right, Width=cardList.Width-Theme.S(140), BackColor=Color.Transparent };
                        // Size is in binary gigabytes: 500107862016 bytes / 1073741824 gives
                        // "465.8 GB".
                        var infoLabel = new Label { Text = d.Info + " · " + (d.Size / 1073741824.0).ToString("0.0") + " GB", ForeColor = Theme.Muted, Font = Theme.Font(9), AutoEllipsis = true, Left = Theme.S(84), Top = Theme.S(34), Height = Theme.S(20), Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right, Width=cardList.Width-Theme.S(140), BackColor=Color.Transparent };
                        card.Controls.Add(infoLabel); card.Controls.Add(titleLabel);
                        diskCards.Add(card, d.Path);
                        // Choosing a card sets the source and also forces the device tab, then
                        // lets RefreshCardSelection repaint cards and rebuild the detail snapshot.
                        Action choose = () => {
                            config.SourcePath = d.Path; config.DisplayName = d.Title; config.Raw = true;
                            raw.Checked = true; chosen.Text = "Vybráno: " + d.Title; RefreshCardSelection();
                        };
                        card.Click += delegate { choose(); };
                        // The labels cover most of the card, so their clicks are forwarded;
                        // otherwise only the margins would select.
                        foreach (Control child in card.Controls) child.Click += delegate { choose(); };
                        cardList.Controls.Add(card);
                    }
                    if (cardList.Controls.Count == 0) cardList.Controls.Add(Theme.Label("Žádný dostupný zdroj v této skupině.", 10));
                    else { cardList.AutoSize = false; cardList.Height = cardList.Controls.Count * Theme.S(72); }
                    section.Controls.Add(cardList); disks.Controls.Add(section);
                }
                // A catalog warning replaces the selection text shown beneath the list.
                if (!string.IsNullOrEmpty(DeviceCatalog.Warning))
                    chosen.Text = DeviceCatalog.Warning;
                // A device source not found in the new list, including a disk entered by number
                // whose path the catalog does not list, is cleared so Next on page 0 asks for a
                // new choice.
                if (config.Raw && !string.IsNullOrEmpty(config.SourcePath) && !devices.Any(d => d.Path == config.SourcePath))
                {
                    config.SourcePath = null;
                    chosen.Text = "Zdroj již není připojen. Vyberte dostupné zařízení.";
                }
                RefreshCardSelection(); disks.ResumeLayout(); FitDevices();
            }
            catch (Exception exception)
            {
                // The old cards are already gone if the failure came during rebuilding; only the
                // message tells the user why.
                if (!IsDisposed) chosen.Text = "Seznam nelze načíst: " + exception.Message;
            }
            finally
            {
                refreshing = false;
                if (!IsDisposed) refreshDevices.Enabled = true;
                // Runs the deferred request now that refreshing is false, so it is not swallowed
                // by the guard.
                if (refreshAgain && !IsDisposed) { refreshAgain = false; RefreshDevices(); }
            }
        }

        /// <summary>
        /// Asks for a disk number 0 to 255 in a small modal form and builds the device path from
        /// it, e.g. 2 gives \\.\PhysicalDrive2. Opening a Source on that path proves it is readable
        /// and supplies its length for the display name. If opening throws, the message is shown
        /// and config keeps its previous source.
        /// </summary>
        private void ChoosePhysical()
        {
            using (var dialog = new Form { Text = "Fyzický disk bez písmene", Width = 550, Height = 210, StartPosition = FormStartPosition.CenterParent })
            {
                Theme.Apply(dialog);
                var number = new NumericUpDown { Left = 200, Top = 20, Minimum = 0, Maximum = 255 };
                var information = new Label { Left = 15, Top = 65, Width = 510, Height = 45, Text = "Číslo odpovídá Disk 0, Disk 1… ve Správě disků Windows.\nZařízení se otevře pouze pro čtení." };
                dialog.Controls.Add(new Label { Left = 15, Top = 24, Width = 180, Text = "Číslo fyzického disku" }); dialog.Controls.Add(number); dialog.Controls.Add(information);
                var ok = new Button { Text = "Ověřit a vybrat", Left = 320, Top = 120, Width = 180, DialogResult = DialogResult.OK };
                dialog.Controls.Add(ok);
                // Only the button returns OK; closing the window cancels without changing
                // anything.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string path = @"\\.\PhysicalDrive" + (int)number.Value;
                try
                {
                    // The source is opened only as a probe and is released as soon as the name is
                    // built.
                    using (Source device = new Source(path, true, null))
                    {
                        config.SourcePath = path; config.DisplayName = "Fyzický disk " + number.Value + " · " + (device.Length / 1073741824.0).ToString("0.0") + " GB";
                        config.Raw = true; raw.Checked = true; chosen.Text = config.DisplayName;
                        RefreshCardSelection();
                    }
                }
                catch (Exception exception) { MessageBox.Show(this, exception.Message, "Fyzický disk"); }
            }
        }

        /// <summary>
        /// Repaints every card's highlight from config and then rebuilds the detail snapshot, so it
        /// is the one call to make after the source changes.
        /// </summary>
        private void RefreshCardSelection()
        {
            foreach (var pair in diskCards)
            {
                pair.Key.BackColor = (config.Raw && config.SourcePath == pair.Value) ? Theme.BlueSoft : Color.White;
                pair.Key.Invalidate();
            }
            ShowDetail();
        }

        /// <summary>
        /// Turns a radio button into a flat tab and paints over it: canvas background, icon and
        /// text in blue when checked, a baseline, and a 3-pixel accent bar above that line for the
        /// checked tab.
        /// </summary>
        private void Tab(RadioButton tab, string glyph)
        {
            tab.Appearance = Appearance.Button; tab.FlatStyle = FlatStyle.Flat; tab.FlatAppearance.BorderSize = 0;
            tab.AutoSize = false; tab.Dock = DockStyle.Fill; tab.Margin = Padding.Empty; tab.Cursor = Cursors.Hand;
            tab.Font = Theme.Font(10.5F);
            tab.Paint += delegate (object s, PaintEventArgs e)
            {
                var g = e.Graphics; g.Clear(Theme.Canvas);
                Color accent = tab.Checked ? Theme.Blue : Theme.Ink;
                Icons.Draw(g, glyph, new Rectangle(Theme.S(14), (tab.Height - Theme.S(26)) / 2, Theme.S(20), Theme.S(20)), accent);
                TextRenderer.DrawText(g, tab.Text, tab.Font, new Rectangle(Theme.S(42), 0, tab.Width - Theme.S(44), tab.Height - Theme.S(6)), accent, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                using (Pen p = new Pen(Theme.Line)) g.DrawLine(p, 0, tab.Height - Theme.S(6), tab.Width, tab.Height - Theme.S(6));
                if (tab.Checked) using (SolidBrush b = new SolidBrush(Theme.Blue)) g.FillRectangle(b, 0, tab.Height - Theme.S(8), tab.Width, Theme.S(3));
            };
            tab.CheckedChanged += delegate { tab.Invalidate(); };
        }

        /// <summary>
        /// Applies the same width rule as RefreshDevices to sections, card lists and cards after a
        /// resize; card labels are right-anchored, so they stretch with their card.
        /// </summary>
        private void FitDevices()
        {
            if (disks == null) return;
            int width = Math.Max(Theme.S(420), disks.ClientSize.Width - Theme.S(26));
            foreach (Control child in disks.Controls)
            {
                child.Width = width;
                foreach (Control inner in child.Controls)
                {
                    if (inner is FlowLayoutPanel) inner.Width = width;
                    if (inner is FlowLayoutPanel)
                        foreach (Control card in inner.Controls) if (card is Panel) card.Width = width;
                }
            }
        }

        /// <summary>
        /// Picks precision by size: 15 GiB prints "15 GB", 1.5 GiB prints "1.5 GB", 300 MiB prints
        /// "300 MB". The decimal separator follows the current culture.
        /// </summary>
        private static string ShortSize(long bytes)
        {
            if (bytes >= 10L * 1024 * 1024 * 1024) return (bytes / 1073741824.0).ToString("0") + " GB";
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            return (bytes / 1048576.0).ToString("0") + " MB";
        }

        /// <summary>
        /// Draws the partition bar and legend below the detail rows and returns the next free y;
        /// with no parts, an unknown disk size or a panel under 60 scaled pixels wide it returns y
        /// untouched.
        /// </summary>
        private int PaintParts(Graphics g, int y)
        {
            if (detailParts == null || detailParts.Count == 0 || detailDiskSize <= 0) return y;
            int x = Theme.S(24), width = detail.Width - Theme.S(48), barHeight = Theme.S(20);
            if (width < Theme.S(60)) return y;
            TextRenderer.DrawText(g, "Rozdělení disku", Theme.Font(9.5F), new Rectangle(x, y, width, Theme.S(20)), Theme.Muted, TextFormatFlags.NoPadding);
            y += Theme.S(24);
            var palette = new[] { Theme.Blue, Color.FromArgb(22, 163, 74), Color.FromArgb(217, 119, 6), Color.FromArgb(124, 58, 237), Color.FromArgb(8, 145, 178), Color.FromArgb(190, 24, 93) };
            using (var track = new SolidBrush(Theme.Line)) g.FillRectangle(track, x, y, width, barHeight);
            int minWidth = Theme.S(6), colour = 0;
            var legend = new List<KeyValuePair<Color, string>>();
            foreach (var part in detailParts)
            {
                // Offsets and sizes are clamped to the disk size and scaled to pixels: on a
                // 270-pixel bar over 1000 GB, a 2 GB part at 500 GB starts at x+135 and its 0.54
                // pixels are raised to the 6-pixel minimum.
                int left = x + (int)(width * (double)Math.Min(part.Offset, detailDiskSize) / detailDiskSize);
                int barWidth = Math.Max(minWidth, (int)(width * (double)Math.Min(part.Size, detailDiskSize) / detailDiskSize));
                // A minimum-width block near the end would overhang the track, so it is shifted
                // left to end at the right edge.
                if (left + barWidth > x + width) left = Math.Max(x, x + width - barWidth);
                bool labeled = !string.IsNullOrEmpty(part.Label);
                // Only labelled parts consume palette colours, cycling after six; unlabelled ones
                // share the idle colour.
                Color block = labeled ? palette[(colour++) % palette.Length] : Theme.Idle;
                using (var brush = new SolidBrush(block)) g.FillRectangle(brush, left, y, Math.Max(1, barWidth - 1), barHeight);
                // The ring marks the partition whose offset equals detailChosen, which ShowDetail
                // sets only for lettered drives.
                if (part.Offset == detailChosen)
                    using (var ring = new Pen(Theme.Ink, Theme.S(2))) g.DrawRectangle(ring, left, y - Theme.S(2), Math.Max(1, barWidth - 1), barHeight + Theme.S(3));
                // Labels are drawn inside only when the block is at least 26 scaled pixels wide;
                // the legend still names every part.
                if (labeled && barWidth >= Theme.S(26))
                {
                    TextRenderer.DrawText(g, part.Label, Theme.Font(8.5F, true), new Rectangle(left, y, barWidth, barHeight), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                legend.Add(new KeyValuePair<Color, string>(block, (labeled ? part.Label : (part.Kind ?? "bez písmene")) + "  " + ShortSize(part.Size) + (part.Offset == detailChosen ? "  ← zvoleno" : "")));
            }
            y += barHeight + Theme.S(10);
            // At most eight legend lines are drawn, then a count of the rest.
            foreach (var entry in legend.Take(8))
            {
                using (var swatch = new SolidBrush(entry.Key)) g.FillRectangle(swatch, x, y + Theme.S(4), Theme.S(10), Theme.S(10));
                TextRenderer.DrawText(g, entry.Value, Theme.Font(9), new Rectangle(x + Theme.S(18), y, width - Theme.S(18), Theme.S(20)), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                y += Theme.S(20);
            }
            if (legend.Count > 8)
            {
                TextRenderer.DrawText(g, "… a další " + (legend.Count - 8), Theme.Font(9), new Rectangle(x + Theme.S(18), y, width - Theme.S(18), Theme.S(20)), Theme.Muted, TextFormatFlags.NoPadding);
                y += Theme.S(20);
            }
            // Unallocated space is the disk size minus the sum of part sizes. It is listed only
            // when above both 1% and 64 MiB: on a 1000 GB disk with 990 GB in parts, the 10 GB
            // left equals 1% and is not shown.
            long used = detailParts.Sum(part => part.Size);
            long free = detailDiskSize - used;
            if (free > detailDiskSize / 100 && free > 64L * 1024 * 1024)
            {
                using (var swatch = new SolidBrush(Theme.Line)) g.FillRectangle(swatch, x, y + Theme.S(4), Theme.S(10), Theme.S(10));
                TextRenderer.DrawText(g, "nepřiděleno  " + ShortSize(free), Theme.Font(9), new Rectangle(x + Theme.S(18), y, width - Theme.S(18), Theme.S(20)), Theme.Muted, TextFormatFlags.NoPadding);
                y += Theme.S(20);
            }
            y += Theme.S(8);
            using (var separator = new Pen(Theme.Line)) g.DrawLine(separator, x, y, detail.Width - x, y);
            return y + Theme.S(14);
        }

        /// <summary>
        /// Rebuilds the detail snapshot from scratch. A device source is used only when the device
        /// tab, config.Raw and a path present in known all agree. Otherwise a non-empty image path
        /// is described. If neither applies the title stays null and PaintDetail shows the
        /// placeholder.
        /// </summary>
        private void ShowDetail()
        {
            if (detail == null) return;
            detailRows = new List<KeyValuePair<string, string>>(); detailTitle = null;
            detailParts = null; detailDiskSize = 0; detailChosen = -1;
            if (raw.Checked && config.Raw && config.SourcePath != null && known.TryGetValue(config.SourcePath, out DeviceItem device))
            {
                detailTitle = device.Title;
                detailGlyph = device.Title.StartsWith("USB") || device.Bus == "USB" ? "usb" : "disk";
                // Info is split on the " · " separator the cards display; the first segment is the
                // device name or file system.
                var segments = (device.Info ?? "").Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries);
                if (device.Group == 1)
                {
                    detailRows.Add(new KeyValuePair<string, string>("Zařízení", string.IsNullOrWhiteSpace(device.Model) ? (segments.Length > 0 ? segments[0] : "—") : device.Model.Trim()));
                    if (!string.IsNullOrEmpty(device.Bus)) detailRows.Add(new KeyValuePair<string, string>("Připojení", device.Bus));
                    detailRows.Add(new KeyValuePair<string, string>("Kapacita", (device.Size / 1073741824.0).ToString("0.0") + " GB"));
                    detailRows.Add(new KeyValuePair<string, string>("Jednotky", string.IsNullOrEmpty(device.Letters) ? "žádná písmena" : device.Letters));
                }
                else
                {
                    detailRows.Add(new KeyValuePair<string, string>("Systém souborů", segments.Length > 0 ? segments[0] : "—"));
                    detailRows.Add(new KeyValuePair<string, string>("Kapacita", (device.Size / 1073741824.0).ToString("0.0") + " GB"));
                    // Later segments that start with the six-character "volné " prefix become the
                    // free-space row with that prefix removed; any other becomes a note row.
                    foreach (string segment in segments.Skip(1))
                        if (segment.StartsWith("volné "))
                            detailRows.Add(new KeyValuePair<string, string>("Volné místo", segment.Substring(6)));
                        else
                            detailRows.Add(new KeyValuePair<string, string>("Poznámka", segment));
                    if (device.Disk >= 0) detailRows.Add(new KeyValuePair<string, string>("Fyzický disk", device.Disk + (string.IsNullOrWhiteSpace(device.Model) ? "" : " · " + device.Model.Trim()) + (string.IsNullOrEmpty(device.Bus) ? "" : " · " + device.Bus)));
                }
                if (device.HasWindows) detailRows.Add(new KeyValuePair<string, string>("Pozor", device.Group == 1 ? "Disk s Windows" : "Jednotka s Windows"));
                detailRows.Add(new KeyValuePair<string, string>("Typ zdroje", device.Group == 1 ? "Celý fyzický disk" : (device.Group == 2 ? "Jednotka s písmenem" : "Svazek bez písmene")));
                detailParts = device.Parts;
                // A whole disk uses its own size as the bar scale; a volume uses the end of its
                // furthest partition, or 0, which makes PaintParts draw nothing.
                detailDiskSize = device.Group == 1 ? device.Size
                    : (device.Parts.Count > 0 ? device.Parts.Max(part => part.Offset + part.Size) : 0);
                detailChosen = device.Group == 2 ? device.Offset : -1;
            }
            else if (!raw.Checked && !string.IsNullOrWhiteSpace(imagePath.Text))
            {
                detailTitle = Path.GetFileName(imagePath.Text.Trim()); detailGlyph = "image";
                // Any path the framework rejects while the user is still typing is ignored,
                // leaving only the rows already added plus the source type.
                try
                {
                    var info = new FileInfo(imagePath.Text.Trim());
                    detailRows.Add(new KeyValuePair<string, string>("Velikost", info.Exists ? (info.Length / 1073741824.0).ToString("0.00") + " GB" : "soubor nenalezen"));
                    detailRows.Add(new KeyValuePair<string, string>("Složka", info.DirectoryName));
                }
                catch (Exception) { }
                detailRows.Add(new KeyValuePair<string, string>("Typ zdroje", "Obraz disku"));
            }
            detail.Invalidate();
        }

        /// <summary>
        /// Lays out top to bottom: icon and title, a rule, one 27-pixel line per detail row,
        /// another rule, the partition bar from PaintParts, then the read-only line at whatever y
        /// that returns.
        /// </summary>
        private void PaintDetail(Graphics g)
        {
            if (detailTitle == null)
            {
                Icons.Draw(g, "disk", new Rectangle(Theme.S(24), Theme.S(26), Theme.S(34), Theme.S(34)), Theme.Idle);
                TextRenderer.DrawText(g, "Zatím není vybrán žádný zdroj.", Theme.Font(10), new Rectangle(Theme.S(24), Theme.S(74), detail.Width - Theme.S(48), Theme.S(60)), Theme.Muted, TextFormatFlags.WordBreak);
                return;
            }
            Icons.Draw(g, detailGlyph, new Rectangle(Theme.S(24), Theme.S(24), Theme.S(38), Theme.S(38)), Theme.Ink);
            TextRenderer.DrawText(g, detailTitle, Theme.Font(12, true), new Rectangle(Theme.S(76), Theme.S(24), detail.Width - Theme.S(96), Theme.S(38)), Theme.Ink, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            int y = Theme.S(80);
            using (var line = new Pen(Theme.Line)) g.DrawLine(line, Theme.S(24), y, detail.Width - Theme.S(24), y);
            y += Theme.S(16);
            foreach (var row in detailRows)
            {
                TextRenderer.DrawText(g, row.Key + ":", Theme.Font(9.5F), new Rectangle(Theme.S(24), y, Theme.S(124), Theme.S(22)), Theme.Muted, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, row.Value, Theme.Font(9.5F, true), new Rectangle(Theme.S(150), y, Math.Max(Theme.S(10), detail.Width - Theme.S(174)), Theme.S(22)), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                y += Theme.S(27);
            }
            y += Theme.S(8);
            using (var line = new Pen(Theme.Line)) g.DrawLine(line, Theme.S(24), y, detail.Width - Theme.S(24), y);
            y += Theme.S(14);
            y = PaintParts(g, y);
            Icons.Draw(g, "lock", new Rectangle(Theme.S(24), y, Theme.S(22), Theme.S(22)), Theme.Ink);
            TextRenderer.DrawText(g, "Pouze pro čtení", Theme.Font(9.5F), new Rectangle(Theme.S(58), y, detail.Width - Theme.S(80), Theme.S(22)), Theme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Builds page 1 as three clickable cards, each holding one radio button and a description.
        /// </summary>
        private void BuildModes()
        {
            var page = Page(1);
            FlowLayoutPanel layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true }; page.Controls.Add(layout);
            var values = new[] { "Rychlé hledání smazaných souborů", "Hloubkové hledání podle obsahu", "Detailní hledání a ověření" };
            var info = new[] {
                "NTFS, FAT32 a exFAT. Zachované záznamy, názvy a dostupné části souborů.\nFAT32 používá označený odhad souvislého uložení.",
                "Prohledá zdroj podle známých hlaviček a struktur souborů.\nNázvy obvykle chybějí; může najít i existující kopie.",
                "Hledá také uvnitř nálezů. Kontroluje obrázky, ZIP/Office a PDF.\nTrvá déle; výsledek kontroly se zobrazí u každého nálezu." };
            for (int i = 0; i < 3; i++)
            {
                var panel = new Panel { Width = 680, Height = 112, BackColor = Color.White, Padding = new Padding(16), Margin = new Padding(0, 0, 0, 12), Cursor = Cursors.Hand };
                int modeIndex = i;
                panel.Paint += delegate (object s, PaintEventArgs e)
                {
                    // modes[modeIndex] is assigned after this handler is attached.
                    bool selected = modes[modeIndex] != null && modes[modeIndex].Checked;
                    using (var border = new Pen(selected ? Theme.Blue : Theme.Line, selected ? 2 : 1))
                        e.Graphics.DrawRectangle(border, selected ? 1 : 0, selected ? 1 : 0, panel.Width - (selected ? 2 : 1), panel.Height - (selected ? 2 : 1));
                };
                modes[i] = new RadioButton { Text = values[i], AutoSize = true, Font = Theme.Font(12, true), Location = new Point(16, 14) };
                Label text = new Label { Text = info[i], Left = 39, Top = 48, Width = 610, Height = 52, ForeColor = Theme.Muted };
                modes[i].CheckedChanged += delegate { panel.BackColor = modes[modeIndex].Checked ? Theme.BlueSoft : Color.White; panel.Invalidate(); };
                panel.Controls.Add(modes[i]); panel.Controls.Add(text);
                // Each radio sits in its own panel, so the framework does not group them; this
                // action unchecks the others itself and writes config.Mode at once.
                int choice = i; Action set = delegate { for (int y = 0; y < 3; y++) modes[y].Checked = y == choice; config.Mode = choice; };
                panel.Click += delegate { set(); }; text.Click += delegate { set(); }; modes[i].Click += delegate { set(); };
                layout.Controls.Add(panel);
            }
            // Deep search is the default; it reaches config.Mode only through a click or through
            // Next on this page.
            modes[1].Checked = true;
        }

        /// <summary>
        /// The picker's choice is copied into config.Filter only when Next leaves page 2.
        /// </summary>
        private void BuildFilters()
        {
            var page = Page(2);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.Controls.Add(layout); layout.Controls.Add(picker, 0, 0);
            layout.Controls.Add(new Label { Text = "Tato volba filtruje pouze zobrazení výsledků. Sken prochází všechny dostupné typy.\nPo skenu můžete přípony kdykoliv odškrtnout nebo znovu zapnout.\nNeznámé formáty (např. DOC, XLS, TXT či RAR) vyžadují zachovaný záznam v rychlém režimu.", Dock = DockStyle.Fill, ForeColor = Theme.Muted, Padding = new Padding(0, 14, 0, 0) }, 0, 1);
        }

        /// <summary>
        /// Builds page 3: a summary label filled by ShowStep, the destination row, and the
        /// image-first checkbox. Both the destination and the checkbox are read only by the final
        /// Next.
        /// </summary>
        private void BuildSummary()
        {
            var page = Page(3);
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
            page.Controls.Add(layout);
            summary = new Label { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20), Font = Theme.Font(11.5F), ForeColor = Theme.Ink };
            Theme.Border(summary);
            layout.Controls.Add(summary, 0, 0);
            layout.Controls.Add(Theme.Label("Cíl obnovy a případného obrazu IMG", 11F, true), 0, 1);
            TableLayoutPanel targetRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            target.Dock = DockStyle.Fill; target.Margin = new Padding(0, 9, 8, 0); targetRow.Controls.Add(target, 0, 0);
            targetRow.Controls.Add(Theme.Button("Vybrat cíl…", delegate { using (var d = new FolderBrowserDialog()) if (d.ShowDialog(this) == DialogResult.OK) target.Text = d.SelectedPath; }, false), 1, 0);
            layout.Controls.Add(targetRow, 0, 2);
            Panel imageRow = new Panel { Dock = DockStyle.Fill };
            imageFirst.Text = "Nejprve zkopírovat zdroj do IMG a hledat pouze v této kopii"; imageFirst.Dock = DockStyle.Top; imageFirst.Height = 30; imageRow.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(0, 34, 0, 0), ForeColor = Theme.Muted, Text = "Pro obraz celého zdroje vyberte cíl na jiném fyzickém disku. Potom se originál pro hledání nepoužívá. Již vytvořený obraz se analyzuje přímo." });
            imageRow.Controls.Add(imageFirst); layout.Controls.Add(imageRow, 0, 3);
        }

        /// <summary>
        /// Clamps the page index, marks side labels as current (1), done (2) or pending (0), and
        /// leaves only the current page in body. Page 3's summary is built from config, so it shows
        /// values already committed by Next on earlier pages.
        /// </summary>
        private void ShowStep(int nextStep)
        {
            step = Math.Max(0, Math.Min(3, nextStep));
            for (int i = 0; i < 4; i++) { pages[i].Visible = i == step; ((Step)steps[i]).State = i == step ? 1 : (i < step ? 2 : 0); }
            body.Controls.Clear(); body.Controls.Add(pages[step]); pages[step].Visible = true; pages[step].BringToFront();
            back.Enabled = step > 0; next.Text = step == 3 ? "Spustit hledání" : "Pokračovat →";
            string[] titles = { "Vyberte zdroj obnovy", "Zvolte způsob hledání", "Typy souborů v seznamu", "Kontrola před spuštěním" };
            title.Text = titles[step];
            subtitle.Text = new[] { "Zvolte disk, oddíl nebo zařízení, ze kterého chcete obnovit ztracená data.", "Vyberte způsob hledání podle stavu vašeho disku.", "Zvolte všechny výsledky, nebo jen vybrané přípony. Filtr lze později měnit.", "Zkontrolujte nastavení a spusťte hledání." }[step];
            if (step == 3)
            {
                // Copying to an image is offered only for device sources, since an image file is
                // already analysed directly.
                imageFirst.Enabled = config.Raw;
                string[] modeText = { "Rychlý · metadata", "Hloubkový · obsah", "Detailní · obsah a kontrola" };
                // config.Mode indexes modeText, so it must stay within 0..2.
                summary.Text = "Zdroj: " + config.DisplayName + "\n\nRežim: " + modeText[config.Mode] + "\n\nZobrazení: " + config.Filter.Summary() + "\n\nOprávnění: " + Privilege.Label();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) settingsHint.Dispose();
            // Pages other than the current one are not in body, so they would not be disposed with
            // the form.
            if (disposing) foreach (Panel page in pages) if (page != null && !page.IsDisposed) page.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Commits and checks the current page before moving on. Any exception, including the
        /// IOExceptions thrown here for missing input, is shown in a message box and the wizard
        /// stays on the same page.
        /// </summary>
        private void Next()
        {
            try
            {
                if (step == 0)
                {
                    if (imageChoice.Checked)
                    {
                        // GetFullPath throws on an empty box, and that message is shown like the
                        // others.
                        config.Raw = false; config.SourcePath = Path.GetFullPath(imagePath.Text); config.DisplayName = Path.GetFileName(config.SourcePath);
                        if (!File.Exists(config.SourcePath)) throw new IOException("Vyberte existující obraz disku.");
                    }
                    else if (!config.Raw || string.IsNullOrEmpty(config.SourcePath)) throw new IOException("Vyberte kartu zdrojové jednotky.");
                }
                if (step == 1) for (int i = 0; i < 3; i++) if (modes[i].Checked) config.Mode = i;
                if (step == 2) config.Filter = picker.Get();
                // The last page keeps the destination, allows image-first only for device sources,
                // requires a destination folder in that case, and runs config.Validate before
                // closing with OK. The return skips ShowStep, which would otherwise clamp back to
                // page 3.
                if (step == 3) { config.Destination = target.Text; config.ImageFirst = imageFirst.Checked && config.Raw; if (config.ImageFirst && string.IsNullOrWhiteSpace(config.Destination)) throw new IOException("Pro vytvoření IMG vyberte cílovou složku na jiném disku."); config.Validate(); DialogResult = DialogResult.OK; Close(); return; }
                ShowStep(step + 1);
            }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, "Průvodce"); }
        }
    }
}

/*
 * Defines WinForms dialogs for inspecting recovered hits, plus plain option classes for a scan.
 * PagedHex shows one hit as hex, one 64 KiB page at a time. ResultBrowser lists hits in a virtual
 * grid that is narrowed by a folder tree built from hit names, by text, size and date, and it
 * previews small images. ExtensionFilter turns typed extensions into a set and tests hits against
 * it. ScanSetup holds the chosen source, mode and filter, and Validate checks them before use.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RecoverDesk
{
    public sealed class PagedHex : Form
    {
        public PagedHex(Source source, Hit hit)
        {
            Text = "HEX po stránkách – zdroj jen pro čtení"; Theme.Apply(this); Width = 1050; Height = 750;
            var hex = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 10) };
            var navigation = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42 };
            // The highest page index is (Length − 1) / 65536, so a 65536-byte hit has page 0 only
            // and a 65537-byte hit has pages 0 and 1.
            var position = new NumericUpDown { Maximum = Math.Max(0, (hit.Length - 1) / 65536), Width = 160 };
            var label = new Label { AutoSize = true };
            // A page starts at page × 65536 and holds at most 65536 bytes: for a 100000-byte hit,
            // page 1 starts at 0x10000 and holds 34464 bytes. Any failure shows its message in
            // place of the hex.
            Action load = () => { try { if (hit.CachedBytes == null) source.Fresh(); Metadata.Verify(source, hit); long o = (long)position.Value * 65536L; var b = new byte[(int)Math.Min(65536, hit.Length - o)]; Metadata.Read(source, hit, o, b, 0, b.Length); hex.Text = MemoryTools.Hex(b, 0, b.Length); label.Text = "Offset 0x" + o.ToString("X") + " / " + hit.Length + " B"; } catch (Exception ex) { hex.Text = ex.Message; } };
            position.ValueChanged += delegate { load(); };
            // The final load fills page 0 once all controls are in place.
            navigation.Controls.Add(new Label { Text = "Stránka (64 KiB)", AutoSize = true }); navigation.Controls.Add(position); navigation.Controls.Add(label); Controls.Add(hex); Controls.Add(navigation); load();
        }
    }

    public sealed class ResultBrowser : System.Windows.Forms.Form
    {
        private readonly RecoverDesk.Source source;
        /// <summary>
        /// all keeps every hit, while visible is the filtered and sorted view that the virtual grid
        /// indexes into.
        /// </summary>
        private readonly List<RecoverDesk.Hit> all;
        private List<RecoverDesk.Hit> visible;
        private readonly System.Windows.Forms.DataGridView grid = new System.Windows.Forms.DataGridView();
        private readonly System.Windows.Forms.TextBox query = new System.Windows.Forms.TextBox();
        private readonly System.Windows.Forms.NumericUpDown minimum = new System.Windows.Forms.NumericUpDown();
        private readonly System.Windows.Forms.NumericUpDown maximum = new System.Windows.Forms.NumericUpDown();
        private readonly System.Windows.Forms.TreeView tree = new System.Windows.Forms.TreeView();
        private readonly System.Windows.Forms.DateTimePicker from = new System.Windows.Forms.DateTimePicker { ShowCheckBox = true, Checked = false, Width = 160 }, to = new System.Windows.Forms.DateTimePicker { ShowCheckBox = true, Checked = false, Width = 160 };
        private readonly System.Windows.Forms.PictureBox preview = new System.Windows.Forms.PictureBox();
        /// <summary>
        /// The selected tree node's key with a trailing slash; an empty string matches every hit.
        /// </summary>
        private string folder = "";
        private int sortColumn; private bool descending;
        public System.Collections.Generic.HashSet<RecoverDesk.Hit> Selected = new System.Collections.Generic.HashSet<RecoverDesk.Hit>();

        public ResultBrowser(RecoverDesk.Source source, System.Collections.Generic.List<RecoverDesk.Hit> hits)
        {
            // visible points to the same list as hits until the first Filter call replaces it.
            this.source = source; all = hits; visible = hits; Text = "Strom složek a náhledy"; Width = 1300; Height = 850;
            var split = new System.Windows.Forms.SplitContainer { Dock = System.Windows.Forms.DockStyle.Fill, Size = new System.Drawing.Size(1280, 740), SplitterDistance = 260 };
            tree.Dock = System.Windows.Forms.DockStyle.Fill; tree.Nodes.Add(new System.Windows.Forms.TreeNode("Všechny nálezy") { Tag = "" });
            var nodes = new System.Collections.Generic.Dictionary<string, System.Windows.Forms.TreeNode>(); nodes[""] = tree.Nodes[0];
            // Only directory parts of each name become nodes, and the last segment is dropped, so
            // "a/b/c.jpg" creates "a/" and "a/b/" keyed by their cumulative paths.
            foreach (var h in hits) {
                string path = (h.Name ?? "").Replace('\\', '/'); string current = "";
                foreach (var part in path.Split('/').Take(System.Math.Max(0, path.Split('/').Length - 1))) {
                    string key = current + part + "/";
                    if (!nodes.ContainsKey(key)) { var node = new System.Windows.Forms.TreeNode(part) { Tag = key }; nodes[current].Nodes.Add(node); nodes[key] = node; }
                    current = key;
                }
            }
            tree.AfterSelect += delegate(object s, System.Windows.Forms.TreeViewEventArgs e) { folder = (string)e.Node.Tag; Filter(); };
            split.Panel1.Controls.Add(tree); var inner = new System.Windows.Forms.SplitContainer { Dock = System.Windows.Forms.DockStyle.Fill, Orientation = System.Windows.Forms.Orientation.Horizontal, Size = new System.Drawing.Size(1020, 740), SplitterDistance = 480 };
            grid.Dock = System.Windows.Forms.DockStyle.Fill; grid.VirtualMode = true; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false; Theme.Apply(this); Theme.Grid(grid); grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect; grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            foreach (var c in new[] { "Název / cesta", "Typ", "Bajty", "Stav", "Změněno" }) grid.Columns.Add(c, c);
            // In virtual mode values are pulled by row index from visible; unnamed hits show their
            // hex offset, and a MinValue date shows as unknown.
            grid.CellValueNeeded += delegate(object s, System.Windows.Forms.DataGridViewCellValueEventArgs e) { if (e.RowIndex < 0 || e.RowIndex >= visible.Count) return; var h = visible[e.RowIndex]; e.Value = e.ColumnIndex == 0 ? (h.Name ?? "0x" + h.Offset.ToString("X")) : e.ColumnIndex == 1 ? h.Type : e.ColumnIndex == 2 ? (object)h.Length : e.ColumnIndex == 3 ? h.Status : h.ModifiedUtc == DateTime.MinValue ? "Neznámé" : h.ModifiedUtc.ToLocalTime().ToString("g"); };
            // Clicking the current sort column flips the direction; clicking another column sorts
            // it ascending.
            grid.ColumnHeaderMouseClick += delegate(object s, System.Windows.Forms.DataGridViewCellMouseEventArgs e) { descending = sortColumn == e.ColumnIndex ? !descending : false; sortColumn = e.ColumnIndex; Filter(); };
            grid.SelectionChanged += delegate(object s, System.EventArgs e) { Thumbnail(); };
            inner.Panel1.Controls.Add(grid); preview.Dock = System.Windows.Forms.DockStyle.Fill; preview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom; inner.Panel2.Controls.Add(preview); split.Panel2.Controls.Add(inner);
            Controls.Add(split);
            var bar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 75 }; query.Width = 260; query.TextChanged += delegate { Filter(); };
            // Both size bounds reach 17179869184 bytes (16 GiB), and maximum starts there so that
            // size does not filter anything at first.
            minimum.Maximum = maximum.Maximum = 17179869184m; minimum.Width = 130; maximum.Width = 130; maximum.Value = maximum.Maximum; minimum.ValueChanged += delegate { Filter(); }; maximum.ValueChanged += delegate { Filter(); };
            bar.Controls.Add(new System.Windows.Forms.Label { Text = "Hledat", AutoSize = true }); bar.Controls.Add(query); bar.Controls.Add(new System.Windows.Forms.Label { Text = "Od B", AutoSize = true }); bar.Controls.Add(minimum); bar.Controls.Add(new System.Windows.Forms.Label { Text = "Do B", AutoSize = true }); bar.Controls.Add(maximum); bar.Controls.Add(from); bar.Controls.Add(to); from.ValueChanged += delegate { Filter(); }; to.ValueChanged += delegate { Filter(); };
            var use = new UiButton { Text = "Použít označené", Width = 170, Height = 34, Primary = true };
            // Selected rows are mapped through visible, so the result reflects the current filter
            // and sort.
            use.Click += delegate { Selected = new System.Collections.Generic.HashSet<RecoverDesk.Hit>(grid.SelectedRows.Cast<System.Windows.Forms.DataGridViewRow>().Where(r => r.Index < visible.Count).Select(r => visible[r.Index])); DialogResult = System.Windows.Forms.DialogResult.OK; Close(); };
            bar.Controls.Add(use); Controls.Add(bar); Filter();
        }
        private void Filter()
        {
            // The date bounds compare local calendar dates and exclude hits with no known date
            // whenever a bound is checked; size bounds are inclusive, and the query is a
            // case-insensitive substring match on name, type and status together.
            var rows = all.Where(h => (h.Name ?? "").Replace('\\', '/').StartsWith(folder, System.StringComparison.OrdinalIgnoreCase) && (!from.Checked || (h.ModifiedUtc != System.DateTime.MinValue && h.ModifiedUtc.ToLocalTime().Date >= from.Value.Date)) && (!to.Checked || (h.ModifiedUtc != System.DateTime.MinValue && h.ModifiedUtc.ToLocalTime().Date <= to.Value.Date)) && h.Length >= (long)minimum.Value && h.Length <= (long)maximum.Value && (string.IsNullOrWhiteSpace(query.Text) || ((h.Name ?? "") + " " + h.Type + " " + h.Status).IndexOf(query.Text, System.StringComparison.OrdinalIgnoreCase) >= 0));
            Func<RecoverDesk.Hit, object> key = h => sortColumn == 0 ? (object)(h.Name ?? "") : sortColumn == 1 ? h.Type : sortColumn == 2 ? (object)h.Length : sortColumn == 3 ? h.Status : h.ModifiedUtc;
            visible = (descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
            // Selection is cleared because row indices now point into the new visible list.
            grid.RowCount = visible.Count; grid.ClearSelection(); grid.Invalidate();
        }
        private void Thumbnail()
        {
            // The previous preview is disposed first, so a rejected or failed selection leaves the
            // box empty.
            var oldImage = preview.Image; preview.Image = null; if (oldImage != null) oldImage.Dispose();
            if (grid.SelectedRows.Count != 1) return;
            int row = grid.SelectedRows[0].Index; if (row < 0 || row >= visible.Count) return;
            var h = visible[row];
            // Do not read large identified/weak hits on the UI thread. A broken or huge
            // PE/media file must not be able to freeze the interface merely by selecting it.
            if (h.Length > 16L * 1024 * 1024 || !new[] { "jpg", "png", "bmp", "gif" }.Contains(h.Type)) return;
            // Images over 16M pixels are rejected, and a Bitmap copy is kept because an image from
            // Image.FromStream needs its stream to stay open; any error leaves no preview.
            try
            {
                byte[] b = RecoverDesk.MemoryTools.Load(source, h);
                using (var stream = new MemoryStream(b))
                using (var image = Image.FromStream(stream)) { if ((long)image.Width * image.Height > 16L * 1024 * 1024) return; preview.Image = new Bitmap(image); }
            }
            catch { }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && preview.Image != null) { preview.Image.Dispose(); preview.Image = null; }
            base.Dispose(disposing);
        }
    }

    public sealed class ExtensionFilter
    {
        /// <summary>
        /// While All is true every hit is accepted and Extensions is ignored.
        /// </summary>
        public bool All = true;
        public HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static readonly string[] Common = { "jpg", "jpeg", "png", "gif", "bmp", "webp", "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "csv", "zip", "rar", "7z", "mp4" };
        /// <summary>
        /// Unsupported lists every chosen extension whose canonical form is missing from this list.
        /// </summary>
        public static readonly string[] Carved = { "jpg", "png", "gif", "bmp", "webp", "pdf", "docx", "xlsx", "pptx", "rtf", "zip", "7z", "mp4", "wav", "avi", "ogg", "cab", "exe", "dll", "tar", "doc", "xls", "ppt", "ole", "tif", "dng", "mp3", "docm", "xlsm", "pptm", "gz", "rar", "heic", "avif" };
        private static string Canonical(string value)
        {
            value = value.ToLowerInvariant();
            return value == "jpeg" ? "jpg" : value;
        }
        /// <summary>
        /// Input is split on whitespace, commas and semicolons, and a leading "*." or "." is
        /// removed, so "*.JPG, .tar.gz" gives {"jpg", "tar.gz"}. Null or blank input gives an empty
        /// set.
        /// </summary>
        public static HashSet<string> Parse(string input)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (input ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = raw.Trim().ToLowerInvariant();
                if (value.StartsWith("*.")) value = value.Substring(2);
                else if (value.StartsWith(".")) value = value.Substring(1);
                // Each entry must be 1 to 24 characters of letters, digits, '_', '-' or '.', with
                // no dot at either end and no "..".
                if (value.Length < 1 || value.Length > 24 || value.StartsWith(".") || value.EndsWith(".") || value.Contains("..") || value.Any(c => !(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.'))) throw new FormatException("Neplatná přípona: " + raw + ". Použijte např. txt; dwg; bak.");
                result.Add(value);
                // The count is checked after adding and duplicates collapse, so 128 distinct
                // entries pass and the 129th throws.
                if (result.Count > 128) throw new FormatException("Nejvýše 128 vlastních přípon.");
            }
            return result;
        }
        /// <summary>
        /// Named hits match by name suffix, so "tar.gz" accepts "x.tar.gz", and "jpeg" does not
        /// accept "x.jpg". Unnamed hits match by Type after Canonical, so "jpeg" accepts Type
        /// "jpg".
        /// </summary>
        public bool Accepts(Hit hit)
        {
            if (All) return true;
            var name = hit.Name ?? "";
            foreach (var extension in Extensions)
                if (name.Length > 0 && name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)) return true;
                else if (name.Length == 0 && Canonical(hit.Type ?? "") == Canonical(extension)) return true;
            return false;
        }
        public static HashSet<string> AllScanTypes()
        {
            return new HashSet<string>(new[] { "jpg", "png", "zip", "pdf", "extra" });
        }
        public string Unsupported() => string.Join(", ", Extensions.Where(e => !Carved.Contains(Canonical(e))).OrderBy(e => e));
        public string Summary() => All ? "Všechny dostupné typy" : string.Join(", ", Extensions.OrderBy(e => e).Select(e => "." + e));
        /// <summary>
        /// The extension set is copied, so editing the copy leaves this filter unchanged.
        /// </summary>
        public ExtensionFilter Copy() => new ExtensionFilter { All = All, Extensions = new HashSet<string>(Extensions, StringComparer.OrdinalIgnoreCase) };
    }

    public sealed class ScanSetup
    {
        public string SourcePath;
        public string DisplayName;
        public bool Raw;
        public bool ImageFirst;
        public string Destination = "";
        public RecoveryPolicy Policy = new RecoveryPolicy();
        /// <summary>
        /// Validate accepts only values 0 to 2.
        /// </summary>
        public int Mode = 1;
        public ExtensionFilter Filter = new ExtensionFilter();

        /// <summary>
        /// Checks run in order and stop at the first failure with an IOException; Raw decides
        /// whether the path is checked as a drive or as an existing image file.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(SourcePath)) throw new IOException("Vyberte disk nebo obraz disku.");
            if (Raw && !Source.ValidRaw(SourcePath)) throw new IOException("Neplatná jednotka.");
            if (!Raw && !File.Exists(SourcePath)) throw new IOException("Obraz disku neexistuje.");
            if (Mode < 0 || Mode > 2) throw new IOException("Vyberte režim.");
        }
    }
}

/*
 * Shows where hits and unread ranges lie on a source of the given length, and lets the user pick a
 * hit from that view. The constructor reduces every hit and error range to 1024 cells, each one
 * 1/1024 of the length, drawn as a 32 by 32 grid. Clicking a cell lists in the grid the hits that
 * overlap that cell's byte range. Choose stores the chosen hit in Selected and closes the form
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
namespace RecoverDesk {
 public sealed class DiskMapView : Form {
  /// <summary>
  /// Each cell holds a state: 0 for nothing recorded, 1 for a hit, 2 for a partial hit and 3 for a
  /// read error.
  /// </summary>
  readonly long length; readonly List<Hit> hits; readonly byte[] cells = new byte[1024];
  readonly Panel canvas = new Panel(); readonly DataGridView grid = new DataGridView(); readonly Label label = new Label();
  public Hit Selected;
  public DiskMapView(long length, IEnumerable<Hit> hits, Extent[] errors) {
   this.length = length; this.hits = hits.ToList(); Theme.Apply(this); Theme.Grid(grid);
   foreach (var hit in this.hits) {
    // Hits with inline data cover 1024 bytes at RecordOffset. Extent hits mark only their non-zero
    // extents. Other hits mark Offset over at least one byte.
    if (hit.Inline != null) Mark(hit.RecordOffset, 1024, hit.Partial ? (byte)2 : (byte)1);
    else if (hit.Extents != null) foreach (var extent in hit.Extents) { if (!extent.Zero) Mark(extent.Offset, extent.Length, hit.Partial ? (byte)2 : (byte)1); }
    else Mark(hit.Offset, Math.Max(1, hit.Length), hit.Partial ? (byte)2 : (byte)1);
   }
   // Errors are marked last with the highest state, so they show over any hit in the same cell.
   foreach (var range in errors) Mark(range.Offset, range.Length, 3);
   Text = "Mapa nálezů a chyb čtení"; Width = 1050; Height = 780;
   var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Size = new Size(1000,700), SplitterDistance = 330 };
   canvas.Dock = DockStyle.Fill; canvas.BackColor = Color.White; canvas.Paint += (s,e) => PaintMap(e.Graphics); canvas.Resize += (s,e) => canvas.Invalidate(); canvas.MouseClick += (s,e) => SelectCell(e.X,e.Y);
   split.Panel1.Controls.Add(canvas);
   grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
   foreach (var column in new[] { "Název", "Typ", "Offset", "Bajty" }) grid.Columns.Add(column, column);
   grid.CellDoubleClick += (s,e) => Choose(); split.Panel2.Controls.Add(grid); Controls.Add(split);
   var help = new Label { Dock=DockStyle.Top, Height=55, Padding=new Padding(12), Text="Zelená: nález · oranžová: částečný · červená: nepřečtená oblast\nŠedá: bez evidovaného nálezu (neznamená prázdné místo). Kliknutím vyberete oblast." }; Controls.Add(help);
   var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50 }; label.AutoSize = true; label.Padding = new Padding(5,12,0,0);
   bottom.Controls.Add(Theme.Button("Vybrat soubor", Choose, false)); bottom.Controls.Add(label); Controls.Add(bottom);
  }
  public static bool Overlaps(Hit hit, long start, long end) {
   // Overlap is tested against the half-open range [start, end), using the same location rules
   // that the constructor uses for marking.
   if (hit.Inline != null) return hit.RecordOffset < end && hit.RecordOffset + 1024 > start;
   if (hit.Extents != null) return hit.Extents.Any(range => !range.Zero && range.Offset < end && range.Offset + range.Length > start);
   return hit.Offset < end && hit.Offset + Math.Max(1, hit.Length) > start;
  }
  /// <summary>
  /// Example: with length 1073741824, cell 3 starts at byte 3145728.
  /// </summary>
  long At(int cell) { return (long)(length * (cell / 1024.0)); }
  void Mark(long offset, long count, byte state) {
   if (length <= 0 || count <= 0 || offset >= length) return;
   // Example: with a length of 1 GiB each cell is 1 MiB, so offset 3 MiB with count 2 MiB marks
   // cells 3 and 4. Both ends are clamped to 0–1023.
   int first = (int)Math.Max(0, Math.Min(1023, offset * 1024.0 / length));
   int last = (int)Math.Max(0, Math.Min(1023, ((double)offset + count - 1) * 1024.0 / length));
   // Math.Max keeps the more severe state when ranges share a cell.
   for (int index=first; index<=last; index++) cells[index] = Math.Max(cells[index], state);
  }
  void PaintMap(Graphics graphics) {
   if (length <= 0) return;
   for (int index = 0; index < 1024; index++) {
    var color = cells[index] == 3 ? Color.FromArgb(208,67,67) : cells[index] == 2 ? Color.FromArgb(231,161,63) : cells[index] == 1 ? Color.FromArgb(54,157,114) : Color.FromArgb(226,232,239);
    // Cell edges are computed from the next cell's position, so the integer-divided sizes tile the
    // whole canvas without gaps. Each cell is then drawn inset by 1 pixel.
    int left = (index % 32) * canvas.ClientSize.Width / 32, top = (index / 32) * canvas.ClientSize.Height / 32;
    int width = ((index % 32) + 1) * canvas.ClientSize.Width / 32 - left, height = ((index / 32) + 1) * canvas.ClientSize.Height / 32 - top;
    using (var brush = new SolidBrush(color)) graphics.FillRectangle(brush, left + 1, top + 1, Math.Max(1, width - 2), Math.Max(1, height - 2));
   }
  }
  void SelectCell(int x, int y) {
   // Column and row are each clamped to 31, so a click on the right or bottom edge still maps to a
   // real cell.
   int cell = Math.Min(31, x * 32 / Math.Max(1, canvas.Width)) + 32 * Math.Min(31, y * 32 / Math.Max(1, canvas.Height));
   long start = At(cell), end = At(cell + 1);
   grid.Rows.Clear();
   foreach (var hit in hits.Where(candidate => Overlaps(candidate, start, end))) { int row = grid.Rows.Add(hit.Name ?? "(podle obsahu)", hit.Type, hit.Offset.ToString("X"), hit.Length); grid.Rows[row].Tag = hit; }
   label.Text = "0x" + start.ToString("X") + " – 0x" + end.ToString("X") + " · " + grid.Rows.Count + " nálezů";
  }
  /// <summary>
  /// Nothing happens unless exactly one row is selected. The hit comes from the row's Tag, which
  /// SelectCell set.
  /// </summary>
  void Choose() { if (grid.SelectedRows.Count != 1) return; Selected = (Hit)grid.SelectedRows[0].Tag; DialogResult = DialogResult.OK; Close(); }
 }
}

/*
 * Drives the program's windows on a real message loop, as a user would, against one FAT32 image
 * built per process with mkfs.fat and mtools: a deleted JPEG and text file, plus a PDF twice and a
 * ZIP written at fixed offsets. Ui runs each test body on its own STA thread, with a timer that
 * records and answers every modal window. Pump and Settle give events, async continuations and
 * background work time to run. Field, Call and Click reach private members through reflection.
 * Assertions compare the program's own Czech row, label and dialog texts, as a user would see
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RecoverDesk.Tests {
 /// <summary>The windows as a user drives them (jobs 1, 2, 5, 6, 8–13, 15, 16), each on its own UI thread with a pumped message loop.</summary>
 public class WindowTests {
  /// <summary>
  /// Fixed offsets inside the 34 MiB image where the PDF, an identical PDF copy and the ZIP are
  /// written. The copy gives the duplicate check a matching pair.
  /// </summary>
  const long PdfAt = 0x140000, PdfCopyAt = 0x180000, ZipAt = 0x1C0000;
  static readonly byte[] Notes = Encoding.UTF8.GetBytes("Řádky poznámek: klíč je pod rohoží.");
  static byte[] jpeg, pdf, zip;
  /// <summary>
  /// The image path is cached in a static field, so the image and the jpeg, pdf and zip byte arrays
  /// are built once and shared by every test.
  /// </summary>
  static string disk;

  /// <summary>A 34 MiB FAT32 image: a deleted JPEG and text file, and in free space a PDF twice and a ZIP.</summary>
  static string Disk() {
   if (disk != null) return disk;
   // Loaded before any test needs PDF rendering, since building the disk is the first thing every
   // scan does.
   Fixtures.LoadNative("libpdfium.so");
   string dir = Fixtures.TempDir(), img = Path.Combine(dir, "disk.img");
   using (var bitmap = new Bitmap(64, 48)) using (var g = Graphics.FromImage(bitmap)) using (var stream = new MemoryStream()) {
    g.Clear(Color.SteelBlue); g.FillEllipse(Brushes.Gold, 8, 8, 30, 30); bitmap.Save(stream, ImageFormat.Jpeg); jpeg = stream.ToArray();
   }
   pdf = Pdf("Strana jedna", "Strana dva");
   using (var stream = new MemoryStream()) {
    using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
     using (var w = new StreamWriter(archive.CreateEntry("a.txt").Open())) w.Write(string.Concat(Enumerable.Repeat("obsah A ", 40)));
     using (var w = new StreamWriter(archive.CreateEntry("sub/b.txt").Open())) w.Write("druhy");
    }
    zip = stream.ToArray();
   }
   // "-s 1 -S 512" gives one 512-byte sector per cluster. mkfs.fat counts 1 KiB blocks, so 34816
   // blocks make 34 MiB.
   Fixtures.Run("mkfs.fat", "-C -F 32 -s 1 -S 512 \"" + img + "\" 34816");
   File.WriteAllBytes(Path.Combine(dir, "photo.jpg"), jpeg); File.WriteAllBytes(Path.Combine(dir, "notes.txt"), Notes);
   // The long name with a space gets a long-name entry that survives deletion, so it lists as
   // "Dovolena Foto.jpg". notes.txt has only an 8.3 entry, whose first character deletion
   // overwrites, so it lists as "_OTES.TXT".
   Fixtures.Run("mcopy", "-i \"" + img + "\" photo.jpg \"::/Dovolena Foto.jpg\"", dir);
   Fixtures.Run("mcopy", "-i \"" + img + "\" notes.txt ::/notes.txt", dir);
   Fixtures.Run("mdel", "-i \"" + img + "\" \"::/Dovolena Foto.jpg\" ::/notes.txt");
   // Written after mdel so the tools cannot overwrite these bytes.
   Fixtures.Put(img, PdfAt, pdf); Fixtures.Put(img, PdfCopyAt, pdf); Fixtures.Put(img, ZipAt, zip);
   return disk = img;
  }

  /// <summary>A PDF with one Helvetica text line a page and a correct xref; it ends right after %%EOF, as the carver cuts it.</summary>
  static byte[] Pdf(params string[] pages) {
   // Objects 1 to 3 are the catalog, the page tree and the font. Page i becomes object 4 + 2i and
   // its content stream 5 + 2i, which is what the Kids list refers to.
   var objects = new List<string> { "<</Type/Catalog/Pages 2 0 R>>",
    "<</Type/Pages/Count " + pages.Length + "/Kids[" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "]>>",
    "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>" };
   foreach (var text in pages) {
    string content = "BT /F1 18 Tf 20 100 Td (" + text + ") Tj ET";
    // When a page is added, objects.Count equals its 0-based index, so the page is object Count +
    // 1 and its content is Count + 2. For the first page Count is 3, giving page 4 and content 5.
    objects.Add("<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Resources<</Font<</F1 3 0 R>>>>/Contents " + (objects.Count + 2) + " 0 R>>");
    objects.Add("<</Length " + content.Length + ">>\nstream\n" + content + "\nendstream");
   }
   var sb = new StringBuilder("%PDF-1.4\n"); var offsets = new List<int>();
   // The offsets are character positions, which equal byte offsets because the whole file is
   // ASCII.
   for (int i = 0; i < objects.Count; i++) { offsets.Add(sb.Length); sb.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
   int xref = sb.Length;
   // Entry 0 is the required free-list head. Each entry is exactly 20 bytes, matching the xref
   // table format.
   sb.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
   foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
   // No newline after %%EOF, so the bytes end where a carver that stops at %%EOF would end them.
   sb.Append("trailer\n<</Size ").Append(objects.Count + 1).Append("/Root 1 0 R>>\nstartxref\n").Append(xref).Append("\n%%EOF");
   return Encoding.ASCII.GetBytes(sb.ToString());
  }

  /// <summary>
  /// Runs body on a new STA thread that owns its windows. Modal windows (message boxes, file dialogs, the
  /// program's own dialogs) are given to answer, which may act on them; they are then closed. Returns the
  /// modal windows seen, as "caption: text". A window that answer closed itself keeps its result.
  /// </summary>
  static List<string> Ui(Action body, Func<Form, DialogResult> answer = null) {
   // Every Ui run gets its own empty preferences file, and Crash.Quiet keeps unhandled errors from
   // opening a window.
   Preferences.TestLocation = Path.Combine(Fixtures.TempDir(), "preferences.xml"); Crash.Quiet = true;
   var seen = new List<string>(); Exception error = null;
   var thread = new Thread(() => {
    try {
     // Mono's WindowsFormsSynchronizationContext posts every await continuation to one static control, made on
     // the first thread that used it; pointed at a control of this thread, the continuations run here.
     var marshal = new Control(); marshal.CreateControl();
     var invoke = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
     // On a runtime without that private field the lookup gives null and the redirect is skipped.
     if (invoke != null) invoke.SetValue(null, marshal);
     SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
     using (var timer = new System.Windows.Forms.Timer { Interval = 40 }) {
      var handled = new HashSet<Form>();
      timer.Tick += delegate {
       // The timer fires every 40 ms while a modal window stays open. handled makes sure each
       // window is recorded and answered only once.
       foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && handled.Add(f)).ToArray()) {
        // Mono's message box keeps its text in the private field msgbox_text. Any other modal
        // window is recorded by its type name instead, which is why dialogs appear as "Save As:
        // DialogForm".
        var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        seen.Add(form.Text + ": " + (field != null ? field.GetValue(form) : form.GetType().Name));
        var result = answer != null ? answer(form) : DialogResult.Cancel;
        // Setting DialogResult closes a modal form. It is set only if answer left the form open,
        // and None is turned into Cancel so the modal loop always ends.
        if (!form.IsDisposed && form.DialogResult == DialogResult.None) form.DialogResult = result == DialogResult.None ? DialogResult.Cancel : result;
       }
      };
      timer.Start();
      body();
     }
    } catch (Exception ex) { error = ex; }
   });
   thread.SetApartmentState(ApartmentState.STA); thread.Start();
   // The body gets 60 seconds. Any exception from the UI thread is rethrown here, wrapped, so it
   // fails the test on the test thread.
   Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "UI thread hung");
   if (error != null) throw new Exception("UI thread failed", error);
   return seen;
  }

  /// <summary>Pumps the message loop until done holds; fails after the timeout.</summary>
  static void Pump(Func<bool> done, int ms = 20000) {
   var clock = System.Diagnostics.Stopwatch.StartNew();
   // DoEvents runs pending messages, including posted await continuations. The short sleep lets
   // background scans make progress between passes.
   while (!done()) { Assert.True(clock.ElapsedMilliseconds < ms, "timed out waiting for the window"); Application.DoEvents(); Thread.Sleep(10); }
  }
  /// <summary>
  /// Pumps for a fixed time when there is no condition to wait on, for example after a click that
  /// updates the view later.
  /// </summary>
  static void Settle(int ms = 200) { var clock = System.Diagnostics.Stopwatch.StartNew(); while (clock.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }

  static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
  static object Call(object owner, string name, params object[] args) { return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args); }
  /// <summary>Raises Click as a mouse click does, also for a button that the narrow Xvfb screen hides.</summary>
  static void Click(Control control) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty }); }
  static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; } }
  /// <summary>
  /// First throws when no control matches, so a renamed or missing control fails the test at once.
  /// </summary>
  static T Find<T>(Control root, Func<T, bool> match = null) where T : Control { return All(root).OfType<T>().First(c => match == null || match(c)); }

  /// <summary>The main window, shown with the image as its source; returns once the scan that Shown starts has ended.</summary>
  static MainForm Scanned(int mode = 1) {
   // Shown starts the scan by itself. The pump waits until the form has opened its source and is
   // no longer busy, so the scan has finished.
   var form = new MainForm(new ScanSetup { SourcePath = Disk(), DisplayName = "disk.img", Raw = false, Mode = mode, Destination = Fixtures.TempDir() });
   form.Show();
   Pump(() => Field<Source>(form, "source") != null && !Field<bool>(form, "busy"));
   return form;
  }
  /// <summary>
  /// Each row prints as its name and type cells joined by '|'.
  /// </summary>
  static string[] Rows(MainForm form) { return Field<Grid>(form, "grid").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value + "|" + r.Cells[1].Value).ToArray(); }

  static Hit At(MainForm form, long offset) { return Field<List<Hit>>(form, "hits").Single(h => h.Offset == offset); }
  static string Info(MainForm form) { return Field<Label>(form, "selectionInfo").Text; }
  /// <summary>
  /// ToolsMenu builds the tools context menu, and the item is picked by its visible text.
  /// </summary>
  static void Tool(MainForm form, string text) { ((ContextMenuStrip)Call(form, "ToolsMenu")).Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick(); }
  static Button ButtonOf(Control root, string text) { return Find<Button>(root, b => b.Text == text); }
  /// <summary>Answers the file dialog under Mono: types the path into its name box and presses Save.</summary>
  static DialogResult SaveAs(Form dialog, string path) {
   // The exact type test picks a plain ComboBox and leaves out derived combo boxes in the dialog.
   // The dropdown-style box is the one holding the file name.
   Find<ComboBox>(dialog, c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
   ((Button)dialog.AcceptButton ?? ButtonOf(dialog, "Save")).PerformClick();
   return DialogResult.OK;
  }
  /// <summary>
  /// Only Mono's file dialogs contain a DirComboBox, so its presence tells them apart from the
  /// program's own forms.
  /// </summary>
  static bool IsFileDialog(Form form) { return All(form).Any(c => c.GetType().Name == "DirComboBox"); }

  [Fact]
  public void Start_ShownMainWindowScansTheImageAndListsHits() {
   string[] rows = null; string outcome = null; bool home = false;
   var modal = Ui(() => { using (var form = Scanned()) { rows = Rows(form); outcome = Field<Label>(form, "homeOutcome").Text; home = Field<Panel>(form, "homePanel").Visible; } });
   Assert.Empty(modal);
   // Sorted with ordinal comparison so the expected order does not depend on culture. Carved hits
   // without a name show "(podle obsahu)".
   Assert.Equal(new[] { "(podle obsahu)|PDF", "(podle obsahu)|PDF", "(podle obsahu)|ZIP", "Dovolena Foto.jpg|JPG", "_OTES.TXT|TXT" }, rows.OrderBy(r => r, StringComparer.Ordinal));
   Assert.True(home); Assert.StartsWith("Dokončeno · Nalezeno 5 · Zobrazeno 5", outcome);
  }

  [Fact]
  public void Wizard_RefusesMissingOrWrongChoicesAndReturnsTheChosenSetup() {
   var steps = new List<int>(); ScanSetup result = null; DialogResult closed = DialogResult.None; string summary = null;
   var modal = Ui(() => {
    using (var wizard = new SetupWizard()) {
     wizard.Show(); Settle();
     // Each step presses Next, waits and records the wizard's step index, so a refused step
     // repeats the previous number.
     Action next = () => { Field<Button>(wizard, "next").PerformClick(); Settle(100); steps.Add(Field<int>(wizard, "step")); };
     next();
     Field<RadioButton>(wizard, "imageChoice").Checked = true; Field<TextBox>(wizard, "imagePath").Text = Disk() + ".missing"; next();
     Field<TextBox>(wizard, "imagePath").Text = Disk(); next();
     Field<RadioButton[]>(wizard, "modes")[2].PerformClick(); next();
     var picker = Field<ExtensionPicker>(wizard, "picker");
     Field<RadioButton>(picker, "chosen").Checked = true; Field<TextBox>(picker, "more").Text = "a..b"; next();
     Field<TextBox>(picker, "more").Text = "pdf; dwg"; next();
     summary = Field<Label>(wizard, "summary").Text;
     next(); closed = wizard.DialogResult; result = wizard.Result;
    }
   });
   Assert.Equal(new[] { "Průvodce: Vyberte kartu zdrojové jednotky.", "Průvodce: Vyberte existující obraz disku.", "Průvodce: Neplatná přípona: a..b. Použijte např. txt; dwg; bak." }, modal);
   // In order: Next with no source chosen stays at 0, a missing image stays at 0, the real image
   // moves to 1, the mode moves to 2, "a..b" stays at 2, a valid list moves to 3, and the last
   // Next closes with OK on 3.
   Assert.Equal(new[] { 0, 0, 1, 2, 2, 3, 3 }, steps);
   Assert.Contains("Zdroj: disk.img", summary); Assert.Contains("Detailní", summary); Assert.Contains(".dwg, .pdf", summary);
   Assert.Equal(DialogResult.OK, closed);
   Assert.Equal(Disk(), result.SourcePath); Assert.False(result.Raw); Assert.Equal(2, result.Mode);
   Assert.False(result.Filter.All); Assert.Equal(new[] { "dwg", "pdf" }, result.Filter.Extensions.OrderBy(e => e));
  }

  [Fact]
  public void Results_FilterSearchCategoryQualityAndQuickPreview() {
   var seen = new Dictionary<string, string[]>(); string[] quality = null; string preview = null, info = null, txtQuality = null;
   var modal = Ui(() => {
    using (var form = Scanned(2)) {
     var grid = Field<Grid>(form, "grid"); var picker = Field<ExtensionPicker>(form, "filterPicker");
     var query = Field<TextBox>(form, "query"); var chips = Field<UiButton[]>(form, "chips");
     // Rows are ordered by their third cell. Each entry is the type with the quality text in the
     // fifth cell, cut at its first '·'.
     quality = grid.Rows.Cast<DataGridViewRow>().OrderBy(r => r.Cells[2].Value).Select(r => r.Cells[1].Value + " " + ((string)r.Cells[4].Value).Split('·')[0].Trim()).ToArray();
     Field<RadioButton>(picker, "chosen").Checked = true; Find<CheckBox>(picker, b => (string)b.Tag == "pdf").Checked = true; seen["pdf"] = Rows(form);
     // A refused extension list leaves the earlier filter in force, which is why seen["bad"] must
     // equal seen["pdf"].
     Field<TextBox>(picker, "more").Text = "a..b"; Call(picker, "Commit"); seen["bad"] = Rows(form);
     Field<TextBox>(picker, "more").Text = "txt"; Call(picker, "Commit"); seen["pdf txt"] = Rows(form);
     Field<RadioButton>(picker, "all").Checked = true;
     // "FOTO" matches the JPEG name regardless of case. "crc" matches only the ZIP row, whose name
     // and type do not contain it.
     query.Text = "FOTO"; seen["FOTO"] = Rows(form); query.Text = "crc"; seen["crc"] = Rows(form); query.Text = "";
     Click(chips[2]); seen["Dokumenty"] = Rows(form); Click(chips[0]); seen["Vše"] = Rows(form);
     // Selecting the text row starts the quick preview. Its quality text changes to "Náhled
     // funguje" only once the preview has loaded, which is what the pump waits for.
     grid.ClearSelection(); var row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((Hit)r.Tag).Type == "txt"); row.Selected = true;
     Pump(() => ((string)row.Cells[4].Value).StartsWith("Náhled funguje"));
     txtQuality = (string)row.Cells[4].Value; info = Info(form); preview = Field<TextBox>(Field<QuickPreview>(form, "quick"), "text").Text;
    }
   });
   Assert.Equal(new[] { "JPG Náhled funguje", "TXT Pouze rozpoznán", "PDF Náhled funguje", "PDF Náhled funguje", "ZIP Kontrola obsahu prošla" }, quality);
   Assert.Equal(new[] { "Filtr přípon: Neplatná přípona: a..b. Použijte např. txt; dwg; bak." }, modal);
   Assert.Equal(new[] { "(podle obsahu)|PDF", "(podle obsahu)|PDF" }, seen["pdf"]);
   Assert.Equal(seen["pdf"], seen["bad"]);
   Assert.Equal(new[] { "_OTES.TXT|TXT", "(podle obsahu)|PDF", "(podle obsahu)|PDF" }, seen["pdf txt"]);
   Assert.Equal(new[] { "Dovolena Foto.jpg|JPG" }, seen["FOTO"]);
   Assert.Equal(new[] { "(podle obsahu)|ZIP" }, seen["crc"]);
   Assert.Equal(seen["pdf txt"], seen["Dokumenty"]);
   Assert.Equal(5, seen["Vše"].Length);
   Assert.StartsWith("Náhled funguje · Smazaný krátký název", txtQuality);
   Assert.StartsWith("Vybráno 1 soubor · " + Notes.Length + " B ·", info);
   Assert.Equal(Encoding.UTF8.GetString(Notes), preview);
  }

  /// <summary>The hits a deep scan of the image gives, by type (the PDF at PdfAt).</summary>
  static Dictionary<string, Hit> Hits(Source source) {
   var hits = new List<Hit>();
   // Uses the default policy and no existing hits. The PDF copy is left out so every remaining
   // type is unique and can be a dictionary key.
   RecoveryScanner.Run(source, 1, new RecoveryPolicy(), CancellationToken.None, hits.Add, (p, t, n) => { }, (p, t, m) => { }, new Hit[0]);
   return hits.Where(h => h.Offset != PdfCopyAt).ToDictionary(h => h.Type);
  }

  [Fact]
  public void RamEditor_ShowsHexTextImageZipAndPdfPagesValidatesAndSavesAnEditedCopy() {
   string copy = Path.Combine(Fixtures.TempDir(), "kopie.txt"); var log = new List<string>();
   var modal = Ui(() => {
    using (var source = new Source(Disk(), false)) {
     var hits = Hits(source);
     using (var editor = new RamEditor(source, hits["zip"])) {
      editor.Show(); Settle();
      // The ZIP opens on tab 3, with the hex view starting at the archive's first bytes.
      log.Add(Field<TabControl>(editor, "tabs").SelectedIndex + " " + Field<RichTextBox>(editor, "hex").Text.Substring(0, 11));
      var list = Field<ListBox>(editor, "zipList"); log.Add(string.Join(", ", list.Items.Cast<object>()));
      list.SelectedIndex = 0; log.Add(Field<TextBox>(editor, "zipText").Text.Split('\r')[0]);
      Click(ButtonOf(editor, "Ověřit obraz / archiv"));
     }
     using (var editor = new RamEditor(source, hits["jpg"])) { editor.Show(); Settle(); log.Add(Field<TabControl>(editor, "tabs").SelectedIndex + " " + Field<PictureBox>(editor, "picture").Image.Size); }
     using (var editor = new RamEditor(source, hits["pdf"])) {
      editor.Show(); Settle(); var panel = Field<PdfPanel>(editor, "pdfPanel");
      log.Add(Field<TabControl>(editor, "tabs").SelectedIndex + " " + Field<Label>(panel, "label").Text + " " + Field<TextBox>(panel, "text").Text);
      Field<NumericUpDown>(panel, "page").Value = 2; log.Add(Field<TextBox>(panel, "text").Text);
     }
     using (var editor = new RamEditor(source, hits["txt"])) {
      editor.Show(); Settle(); var text = Field<RichTextBox>(editor, "text"); var encoding = Field<ComboBox>(editor, "encodingBox");
      var tabs = Field<TabControl>(editor, "tabs"); tabs.SelectedIndex = 1; Settle(50);
      // Indexes 0 to 3 are expected as UTF-8, Windows-1250, UTF-16LE and UTF-16BE decodings of the
      // same bytes. All four stay editable.
      for (int i = 0; i < 4; i++) { encoding.SelectedIndex = i; log.Add(text.ReadOnly + " " + text.Text); }
      encoding.SelectedIndex = 0; tabs.SelectedIndex = 0; Settle(50);
      // Notes starts with "Ř", two bytes in UTF-8. Changing the first to 0x70 leaves a lone
      // continuation byte, so the text tab turns read-only with the invalid-content message.
      var hex = Field<RichTextBox>(editor, "hex"); hex.Text = "70" + hex.Text.Substring(2);
      tabs.SelectedIndex = 1; Settle(50); log.Add(Field<Label>(editor, "info").Text); log.Add(text.ReadOnly + " " + text.Text);
      // Ctrl+S goes through ProcessCmdKey. The answer below types the copy path into the file
      // dialog, after which the info line reads as memory only.
      var key = new Message(); Call(editor, "ProcessCmdKey", key, Keys.Control | Keys.S);
      log.Add(Field<Label>(editor, "info").Text);
     }
     // Over 4 MB of UTF-8 whose 4 MB cut falls inside "č": the preview still shows.
     var big = Enumerable.Repeat((byte)'a', 4194305).ToArray(); big[4194303] = 0xC4; big[4194304] = 0x8D;
     // The buffer is 4 MiB + 1 bytes, and the two-byte character at 4194303 straddles the 4194304
     // cut. The editor must still show the "first 4 MB" preview rather than fail on the split
     // character.
     using (var editor = new RamEditor(source, new Hit { Length = big.Length, Type = "txt", CachedBytes = big })) log.Add(Field<RichTextBox>(editor, "text").Text.Split('\r')[0]);
    }
   }, form => IsFileDialog(form) ? SaveAs(form, copy) : DialogResult.OK);
   // "a.txt" is 320 bytes because "obsah A " is 8 characters repeated 40 times. The PDF opens on
   // tab 4, showing the page count "/ 2" and the text of the first page.
   Assert.Equal(new[] { "3 50 4B 03 04", "a.txt   (320 B), sub/b.txt   (5 B)", "CRC v pořádku · a.txt", "2 {Width=64, Height=48}",
    "4 / 2 Strana jedna", "Strana dva", "False " + Encoding.UTF8.GetString(Notes),
    "False " + Encoding.GetEncoding(1250).GetString(Notes), "False " + Encoding.Unicode.GetString(Notes), "False " + Encoding.BigEndianUnicode.GetString(Notes),
    "Zdroj se nemění · " + Notes.Length + " bajtů · HEX offset stránky 0x0 · Změněná kopie v RAM", "True Obsah není platný pro zvolené kódování. Zvolte jiné kódování nebo HEX editor.", "Zdroj se nemění · " + Notes.Length + " bajtů · HEX offset stránky 0x0 · Pouze v paměti", "Náhled prvních 4 MB; soubor je pro textovou editaci příliš velký." }, log);
   Assert.Equal(new[] { "Ověření: Ověřeno 2 ZIP položek včetně CRC.", "Save As: DialogForm", "Editor: Kopie byla uložena. Zdroj se nezměnil." }, modal);
   // Only the edited copy has the changed first byte; the image on disk is untouched.
   var expected = (byte[])Notes.Clone(); expected[0] = 0x70;
   Assert.Equal(expected, File.ReadAllBytes(copy));
  }

  [Fact]
  public void PagedHexAndPdfPanel_PageAnyHitAndRenderAPdfFromTheSource() {
   var log = new List<string>(); Exception notPdf = null;
   Ui(() => {
    using (var source = new Source(Disk(), false)) {
     // The hit covers 70000 bytes from the start of the image. Those bytes begin with the FAT boot
     // sector's jump bytes EB 58 90.
     using (var paged = new PagedHex(source, new Hit { Offset = 0, Length = 70000, Type = "bin" })) {
      paged.Show(); Settle(50);
      var page = Find<NumericUpDown>(paged); var hex = Find<TextBox>(paged);
      log.Add(page.Maximum + " " + hex.Text.Substring(0, 8) + " " + Find<Label>(paged, l => l.Text.StartsWith("Offset")).Text);
      // Pages hold 65536 bytes, so page 1 starts at 0x10000 and holds 70000 - 65536 = 4464 bytes.
      // At 16 bytes a line that makes 279 lines.
      page.Value = 1; log.Add(hex.Lines.Length + " " + Find<Label>(paged, l => l.Text.StartsWith("Offset")).Text);
     }
     var hits = Hits(source);
     using (var form = new Form()) {
      var panel = new PdfPanel(); form.Controls.Add(panel); form.Show();
      panel.LoadSource(source, hits["pdf"]); log.Add(Field<Label>(panel, "label").Text + " " + Field<TextBox>(panel, "text").Text + " " + (Field<PictureBox>(panel, "view").Image != null));
      // Loading a ZIP hit into the PDF panel must fail with an IOException and the PDF load
      // message.
      notPdf = Record.Exception(() => panel.LoadSource(source, hits["zip"]));
     }
    }
   });
   Assert.Equal(new[] { "1 EB 58 90 Offset 0x0 / 70000 B", "279 Offset 0x10000 / 70000 B", "/ 2 Strana jedna True" }, log);
   Assert.IsType<IOException>(notPdf); Assert.Equal("PDF nelze načíst ze zdroje.", notPdf.Message);
  }

  [Fact]
  public void DiskMap_CellsShowHitsAClickListsThemAndTheChosenHitIsSelectedInTheList() {
   var log = new List<string>(); Hit chosen = null, selected = null; string query = null; int rows = 0;
   var modal = Ui(() => {
    using (var form = Scanned()) {
     // A query is typed first so the test can check that choosing a hit in the map clears it and
     // shows all rows again.
     Field<TextBox>(form, "query").Text = "foto";
     chosen = At(form, PdfCopyAt);
     Call(form, "OpenMap");
     var grid = Field<Grid>(form, "grid"); rows = grid.Rows.Count; query = Field<TextBox>(form, "query").Text;
     selected = grid.SelectedRows.Cast<DataGridViewRow>().Select(r => (Hit)r.Tag).Single();
    }
   }, form => {
    var map = form as DiskMapView; if (map == null) return DialogResult.Cancel;
    var canvas = Field<Panel>(map, "canvas"); long length = new FileInfo(Disk()).Length;
    // The canvas is 32 × 32 cells covering 1024 equal slices of the image. An offset's cell is
    // offset * 1024 / length, and its centre pixel is found from that cell's row and column.
    Func<long, Point> centre = at => { int cell = (int)(at * 1024 / length); return new Point((cell % 32) * canvas.Width / 32 + canvas.Width / 64, (cell / 32) * canvas.Height / 32 + canvas.Height / 64); };
    using (var bitmap = new Bitmap(canvas.Width, canvas.Height)) {
     canvas.DrawToBitmap(bitmap, new Rectangle(Point.Empty, canvas.Size));
     // The cells of the PDF copy and the ZIP must share one colour, and the empty cell at 1 MiB
     // another.
     foreach (long at in new[] { PdfCopyAt, ZipAt, 0x100000L }) log.Add(bitmap.GetPixel(centre(at).X, centre(at).Y).ToArgb().ToString("X"));
    }
    var click = centre(PdfCopyAt);
    // Raises the canvas's mouse click directly at the PDF copy's cell centre, as a real click on
    // that cell would.
    typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(canvas, new object[] { new MouseEventArgs(MouseButtons.Left, 1, click.X, click.Y, 0) });
    var list = Field<DataGridView>(map, "grid");
    log.Add(string.Join(" | ", list.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value + " " + r.Cells[2].Value)));
    list.Rows[0].Selected = true; Click(ButtonOf(map, "Vybrat soubor"));
    return DialogResult.OK;
   });
   Assert.Equal(new[] { "FF369D72", "FF369D72", "FFE2E8EF", "pdf 180000" }, log);
   Assert.Single(modal);
   // The hit chosen in the map is the one selected in the main grid, with the query cleared and
   // all five rows listed.
   Assert.Same(chosen, selected); Assert.Equal("", query); Assert.Equal(5, rows);
  }

  [Fact]
  public void Tools_CheckShownExportCsvDuplicatesClearChecksAndTreeBrowser() {
   string csv = Path.Combine(Fixtures.TempDir(), "nalezy.csv"), checkedInfo = null, clearedInfo = null, browser = null; string[] statuses = null; Hit picked = null, selected = null, notes = null;
   var modal = Ui(() => {
    using (var form = Scanned()) {
     // The third chip limits the list to documents, the text file and both PDFs, so "check shown"
     // checks three files.
     Click(Field<UiButton[]>(form, "chips")[2]);
     Tool(form, "Zaškrtnout zobrazené"); checkedInfo = Info(form);
     Tool(form, "Export CSV");
     Tool(form, "Duplicity SHA-256"); Pump(() => !Field<bool>(form, "busy"));
     // Only hits whose status names the PDF's shortened SHA-256 count as duplicates, and both PDFs
     // should.
     statuses = Field<List<Hit>>(form, "hits").OrderBy(h => h.Offset).Select(h => h.Type + " " + h.Status.Contains("Shodný SHA-256 " + Sha(pdf))).ToArray();
     Tool(form, "Zrušit zaškrtnutí"); clearedInfo = Info(form); Tool(form, "Diagnostika");
     picked = At(form, PdfCopyAt); notes = Field<List<Hit>>(form, "hits").Single(h => h.Type == "txt");
     Tool(form, "Strom a miniatury");
     selected = Field<Grid>(form, "grid").SelectedRows.Cast<DataGridViewRow>().Select(r => (Hit)r.Tag).Single();
    }
   }, form => {
    if (IsFileDialog(form)) return SaveAs(form, csv);
    if (form.Text == "Diagnostika") return DialogResult.OK;
    var split = Find<SplitContainer>(form); var grid = Field<DataGridView>(form, "grid");
    // Records whether the tree pane is under half the width, the row count, and the row count
    // after typing "pdf" into the browser's own query.
    browser = (split.SplitterDistance < split.Width / 2) + " " + grid.RowCount;
    Field<TextBox>(form, "query").Text = "pdf"; browser += " " + grid.RowCount;
    // With "pdf" typed, the second row is the copy at PdfCopyAt. Using it must select that very
    // hit in the main list.
    grid.Rows[1].Selected = true; Click(ButtonOf(form, "Použít označené"));
    return DialogResult.OK;
   });
   Assert.Equal(new[] { "Save As: DialogForm", "Diagnostika: Žádná diagnostická hlášení.", "Strom složek a náhledy: ResultBrowser" }, modal);
   Assert.StartsWith("Vybráno 3 soubory · ", checkedInfo); Assert.StartsWith("Vybráno 0 souborů · 0 B", clearedInfo);
   var lines = File.ReadAllLines(csv, Encoding.UTF8);
   Assert.Equal("Nazev;Typ;Offset;Delka;Stav", lines[0]);
   // CSV rows hold the quoted name, the type, the decimal offset and the length; only the first
   // four fields are compared here.
   Assert.Equal(new[] { "\"_OTES.TXT\";txt;" + notes.Offset + ";" + Notes.Length, "\"\";pdf;" + PdfAt + ";" + pdf.Length, "\"\";pdf;" + PdfCopyAt + ";" + pdf.Length },
    lines.Skip(1).Select(l => string.Join(";", l.Split(';').Take(4))));
   Assert.All(lines.Skip(1), l => Assert.Contains(";\"Pouze rozpoznán · ", l));
   Assert.Equal(new[] { "jpg False", "txt False", "pdf True", "pdf True", "zip False" }, statuses);
   Assert.Equal("True 3 2", browser);
   Assert.Same(picked, selected);
  }
  /// <summary>
  /// Uppercase hex of SHA-256 cut to its first 16 characters, as the duplicate status shows it.
  /// </summary>
  static string Sha(byte[] data) { using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").Substring(0, 16); }

  [Fact]
  public void Settings_NastaveniGoesToPreferencesAndALoadedSessionKeepsIt() {
   string rds = Path.Combine(Fixtures.TempDir(), "relace.rds"); RecoveryPolicy kept = null;
   var modal = Ui(() => {
    using (var form = Scanned()) {
     // The seventh navigation button opens the settings dialog. SaveSession and LoadSession then
     // check that a session round trip keeps the changed policy.
     Click(Field<Button[]>(form, "nav")[6]);
     Call(form, "SaveSession"); Call(form, "LoadSession"); kept = Field<ScanSetup>(form, "setup").Policy;
    }
   }, form => {
    if (IsFileDialog(form)) return SaveAs(form, rds);
    // Unticks the first checkbox and sets the last number box to 20000, then presses OK itself.
    // Returning None lets Ui keep the result the form set.
    All(form).OfType<CheckBox>().First().Checked = false; All(form).OfType<NumericUpDown>().Last().Value = 20000;
    Click(ButtonOf(form, "OK")); return DialogResult.None;
   });
   var saved = Preferences.Load().Policy;
   Assert.Equal(new object[] { false, 20000, false, 20000 }, new object[] { saved.VerifyCopies, saved.MaxHits, kept.VerifyCopies, kept.MaxHits });
   Assert.Equal(new[] { "Nastavení obnovy: RecoverySettingsForm", "Save As: DialogForm", "Open: DialogForm" }, modal);
  }

  [Fact]
  public void Privilege_MainFormShowsTheRightsAndRestartAnswersOffWindows() {
   var prompts = new List<string>(); var prompt = MainForm.Prompt; string label = null; bool restarted = true, started = false;
   // Prompt is swapped for a recorder that answers Yes, so no real message box appears. The
   // original is put back in finally.
   MainForm.Prompt = (owner, text, caption, buttons) => { prompts.Add(caption + ": " + text); return DialogResult.Yes; };
   try {
    Ui(() => { started = Privilege.Startup(new string[0]); using (var form = new MainForm(new ScanSetup())) { label = Field<Label>(form, "rights").Text; restarted = Privilege.Restart(form); } });
   } finally { MainForm.Prompt = prompt; }
   // The rights label depends only on whether the tests run as root.
   Assert.Equal(Environment.UserName == "root" ? "Spuštěno jako správce" : "Bez práv správce – celé disky vyžadují správce", label);
   // Startup with no arguments returns true. Restart off Windows only shows the recorded prompt
   // and returns false.
   Assert.True(started); Assert.False(restarted);
   Assert.Equal(new[] { "Oprávnění: Spuštění jako správce je dostupné jen ve Windows. Spusťte program s potřebnými právy ručně." }, prompts);
  }

  [Fact]
  public void RamBrowser_ListsKeptHitsAndItsPreviewOpenButtonOpensTheEditor() {
   string title = null; string[] rows = null;
   var modal = Ui(() => {
    using (var source = new Source(Disk(), false)) {
     // The JPEG is kept in RAM with a 1 MiB budget before the browser opens, so it has a kept hit
     // to list. The editor's caption uses the offset in hex.
     var hit = Hits(source)["jpg"]; new RamStore().Keep(source, hit, 1 << 20, CancellationToken.None); title = "RAM náhled a editor · JPG @ " + hit.Offset.ToString("X");
     using (var browser = new RamBrowser(source, new[] { hit }, false)) {
      browser.Show(); Settle();
      var grid = Find<DataGridView>(browser); rows = grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[2].Value).ToArray();
      grid.ClearSelection(); grid.Rows[0].Selected = true; Settle(50);
      // Opening from the quick preview shows the editor modally, and its caption is the title
      // built above.
      Click(Find<UiButton>(Find<QuickPreview>(browser), b => b.Text == "Otevřít náhled a editor"));
     }
    }
   });
   Assert.Equal(new[] { "Dovolena Foto.jpg " + jpeg.Length }, rows);
   Assert.Equal(new[] { title + ": RamEditor" }, modal);
  }
 }
}

/*
 * Gathers helpers used while acquiring data from a source: free-space lookup, a flat progress bar,
 * source re-identification, persisted preferences, a quick preview pane for found files, a reader
 * for imaging map files, records of the protected origin disks, and the image-creation workflow.
 * ImageWorkflow.Create ties several of them together. It checks the destination and its free space
 * through TargetSpace, derives a stable image name, captures a ProtectionInfo and runs the imager.
 * It then stores the protection marker beside the image, which ProtectionInfo.Load can read back
 * later. QuickPreview splits its work into Prepare, which touches no control, and Show, which puts
 * the result on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RecoverDesk
{
    public static class TargetSpace
    {
        /// <summary>
        /// When set, this delegate replaces the real disk query. A negative return counts as
        /// failure.
        /// </summary>
        public static System.Func<string, long> Provider;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(
            string path,
            out ulong available,
            out ulong total,
            out ulong free);

        /// <summary>
        /// Returns false with bytes left at 0 when the size cannot be found, including when any
        /// exception is thrown. Callers therefore treat false as "unknown", not as "full".
        /// </summary>
        public static bool TryAvailable(string path, out long bytes)
        {
            bytes = 0;
            try
            {
                if (Provider != null)
                {
                    bytes = Provider(path);
                    return bytes >= 0;
                }
                ulong available, total, freeBytes;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // GetDiskFreeSpaceEx needs a directory path, so the path is made absolute
                    // first. The available value is the space usable by the calling user, which
                    // can be less than the volume's total free bytes. The upper-bound check keeps
                    // the cast to long from wrapping into a negative number.
                    if (GetDiskFreeSpaceEx(Path.GetFullPath(path), out available,
                        out total, out freeBytes) && available <= long.MaxValue)
                    {
                        bytes = (long)available;
                        return true;
                    }
                    return false;
                }
                // Platforms other than Windows NT fall back to DriveInfo on the root of the full
                // path.
                bytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public sealed class LinearProgressBar : ProgressBar
    {
        private Action changed;
        public event Action Changed { add { changed += value; } remove { changed -= value; } }
        /// <summary>
        /// Hides the base Value so that out-of-range assignments are clamped instead of throwing.
        /// Every set also repaints the control and raises Changed, even when the value did not
        /// change.
        /// </summary>
        public int Value
        {
            get { return base.Value; }
            set
            {
                base.Value = Math.Max(Minimum, Math.Min(Maximum, value));
                Invalidate();
                if (changed != null) changed();
            }
        }

        public LinearProgressBar()
        {
            // UserPaint hands all drawing to OnPaint, and double buffering stops flicker while the
            // value changes often.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs args)
        {
            Graphics g = args.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Canvas);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The track is at most S(8) pixels high and is centred vertically. The corner radius
            // is half the height, so both ends are round.
            int height = Math.Min(Theme.S(8), ClientSize.Height);
            int y = (ClientSize.Height - height) / 2;
            Rectangle track = new Rectangle(0, y, Math.Max(1, ClientSize.Width - 1), height);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.Rounded(track, height / 2))
                using (SolidBrush brush = new SolidBrush(Theme.Line)) g.FillPath(brush, path);
            // The filled width is proportional. For example, with Minimum 0, Maximum 100, Value 25
            // and a 400 px track, it is 100 px. A range where Maximum equals Minimum draws no
            // fill.
            int width = Maximum > Minimum
                ? (int)((track.Width * (Value - Minimum)) / (double)(Maximum - Minimum))
                : 0;
            // Fills narrower than the track height are skipped, because a rounded rectangle needs
            // at least its height to hold both rounded ends.
            if (width >= height)
            {
                using (System.Drawing.Drawing2D.GraphicsPath path = Theme.Rounded(
                    new Rectangle(0, y, width, height), height / 2))
                    using (SolidBrush brush = new SolidBrush(Theme.Blue)) g.FillPath(brush, path);
            }
        }
    }

    public static class SourceIdentity
    {
        /// <summary>
        /// Decides whether a reopened candidate is the same source. Lengths must always match, and
        /// a known device identity must match too. When a fingerprint is given, the sampled
        /// fingerprint decides. Without one, the match holds only if the original identity was
        /// verified. So an UNVERIFIED original with no fingerprint never matches.
        /// </summary>
        public static bool Matches(Source original, Source candidate, string fingerprint)
        {
            if (candidate.Length != original.Length) return false;
            if (original.DeviceIdentity != "UNVERIFIED" && candidate.DeviceIdentity != original.DeviceIdentity)
                return false;
            return fingerprint != null ? MemoryTools.SampledFingerprint(candidate) == fingerprint
                : original.DeviceIdentity != "UNVERIFIED";
        }
    }

    public sealed class Preferences
    {
        /// <summary>
        /// When set, this overrides the per-user file under LocalApplicationData, so preferences
        /// can be loaded and saved elsewhere.
        /// </summary>
        public static string TestLocation;
        private static string Location
        {
            get
            {
                return TestLocation ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "RecoverDesk", "preferences.xml");
            }
        }
        public string Destination = "";
        public int Mode = 1, Width = 1380, Height = 900;
        public RecoveryPolicy Policy = new RecoveryPolicy();
        public ExtensionFilter Filter = new ExtensionFilter();

        /// <summary>
        /// Returns defaults when the file is missing or fails to read or parse. External entities
        /// and DTDs are refused, and reading stops after 16384 characters.
        /// </summary>
        public static Preferences Load()
        {
            Preferences result = new Preferences();
            try
            {
                if (!File.Exists(Location)) return result;
                System.Xml.XmlDocument document = new System.Xml.XmlDocument
                { XmlResolver = null };
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(Location,
                    new System.Xml.XmlReaderSettings
                    {
                        DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                        MaxCharactersInDocument = 16384
                    })) document.Load(reader);
                System.Xml.XmlElement root = document.DocumentElement;
                result.Policy = RecoveryPolicy.Read(root);
                result.Destination = root.GetAttribute("destination");
                // A failed TryParse writes 0 to the field, and the clamp below then applies. A
                // missing width therefore becomes 980 and a missing height 600, not the field
                // defaults.
                int.TryParse(root.GetAttribute("mode"), out result.Mode);
                result.Mode = Math.Max(0, Math.Min(2, result.Mode));
                int.TryParse(root.GetAttribute("width"), out result.Width);
                int.TryParse(root.GetAttribute("height"), out result.Height);
                result.Width = Math.Max(980, Math.Min(2400, result.Width));
                result.Height = Math.Max(600, Math.Min(1600, result.Height));
                // The All flag stays true unless the attribute is exactly "False", the text that
                // bool.ToString writes in Save.
                result.Filter = new ExtensionFilter { All = root.GetAttribute("all") != "False",
                                                    Extensions = ExtensionFilter.Parse(root.GetAttribute("extensions")) };
                return result;
            }
            catch { return new Preferences(); }
        }
        /// <summary>
        /// Writes to a .tmp file first and then replaces or moves it into place, so an interrupted
        /// write leaves the previous file intact. IO and access errors are ignored, and other
        /// exceptions propagate.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Location));
                string temporary = Location + ".tmp";
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(temporary,
                    new System.Xml.XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartElement("preferences");
                    // Policy.Write runs right after the start element and before the other
                    // attributes are written.
                    Policy.Write(writer);
                    writer.WriteAttributeString("destination", Destination);
                    writer.WriteAttributeString("mode", Mode.ToString());
                    writer.WriteAttributeString("width", Width.ToString());
                    writer.WriteAttributeString("height", Height.ToString());
                    writer.WriteAttributeString("all", Filter.All.ToString());
                    writer.WriteAttributeString("extensions", string.Join(";", Filter.Extensions));
                    writer.WriteEndElement();
                }
                if (File.Exists(Location)) File.Replace(temporary, Location, null);
                else File.Move(temporary, Location);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public sealed class QuickPreview : UserControl
    {
        /// <summary>
        /// Holds the outcome of Prepare. Confirmed tells whether the content was recognised as the
        /// expected type. The picture belongs to whoever shows it.
        /// </summary>
        public sealed class Data
        {
            public string Title, Text;
            public Image Picture;
            public bool Confirmed;
            public void Add(string key, string value) { Details.Add(new KeyValuePair<string, string>(key, value)); }
            public readonly List<KeyValuePair<string, string>> Details = new List<KeyValuePair<string, string>>();
        }

        private Action opened;
        public event Action OpenRequested { add { opened += value; } remove { opened -= value; } }
        /// <summary>
        /// The title label shows either the file title or a status message set by Clear.
        /// </summary>
        private readonly Label title = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Ink,
            AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = Theme.Font(10.5f, true) };
        private readonly PictureBox image = new PictureBox { Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White };
        private readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true,
            ReadOnly = true, ScrollBars = ScrollBars.Both,
            Font = new System.Drawing.Font("Consolas", 9), BorderStyle = BorderStyle.None,
            BackColor = System.Drawing.Color.White };
        private readonly Panel details = new Panel { Dock = DockStyle.Bottom, Height = 0,
            BackColor = System.Drawing.Color.White };
        /// <summary>
        /// The key/value rows painted into the details panel. SetRows replaces this list with the
        /// caller's list, without copying it.
        /// </summary>
        private List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string,string>>();

        public QuickPreview()
        {
            Dock = DockStyle.Fill;
            BackColor = System.Drawing.Color.White;
            Padding = new Padding(12, 4, 12, 8);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 40,
                BackColor = System.Drawing.Color.White };
            UiButton open = new UiButton { Glyph = "external", IconOnly = true,
                Dock = DockStyle.Right, Width = 34, Text = "Otevřít náhled a editor" };
            open.Click += delegate { if (opened != null) opened(); };
            header.Controls.Add(title);
            header.Controls.Add(open);
            // Paints one row per entry: a muted key in an 86-unit column at the left, and the
            // value from x = S(90), cut off with an ellipsis. Each row advances the y position by
            // S(21).
            details.Paint += delegate(object sender, PaintEventArgs e)
            {
                int y = Theme.S(8);
                foreach (KeyValuePair<string, string> row in rows)
                {
                    TextRenderer.DrawText(e.Graphics, row.Key + ":", Theme.Font(9, false),
                        new Rectangle(Theme.S(2), y, Theme.S(86), Theme.S(20)), Theme.Muted,
                        TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(e.Graphics, row.Value, Theme.Font(9, false),
                        new Rectangle(Theme.S(90), y, Math.Max(Theme.S(10),
                        details.Width - Theme.S(92)), Theme.S(20)),
                        Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                    y += Theme.S(21);
                }
            };
            // Dock layout gives priority to controls added later. The header is added last so it
            // takes the top first, the details panel takes the bottom, and the fill controls share
            // what remains.
            Controls.Add(text);
            Controls.Add(image);
            Controls.Add(details);
            Controls.Add(header);
            Clear("Vyberte jeden soubor pro rychlý náhled.");
        }
        private void SetRows(List<KeyValuePair<string, string>> values)
        {
            rows = values;
            // The panel height follows the row count. With S returning its argument, 4 rows give 4
            // × 21 + 14 = 98 pixels, and no rows collapse the panel to 0.
            details.Height = rows.Count == 0 ? 0 : rows.Count * Theme.S(21) + Theme.S(14);
            details.Invalidate();
        }
        public void Clear(string message)
        {
            // The image is detached from the PictureBox before it is disposed, so the control
            // never paints a disposed image.
            if (image.Image != null) { Image current = image.Image; image.Image = null; current.Dispose(); }
            title.Text = message;
            text.Text = "";
            image.Visible = false;
            text.Visible = false;
            SetRows(new List<KeyValuePair<string, string>>());
        }
        /// <summary>
        /// Uses binary units with one decimal, or two for GB. For example, 1536 gives 1.5 KB, with
        /// the decimal separator taken from the current culture.
        /// </summary>
        private static string FormatSize(long n)
        {
            if (n < 1024) return n + " B";
            if (n < 1048576) return (n / 1024d).ToString("0.0") + " KB";
            if (n < 1073741824) return (n / 1048576d).ToString("0.0") + " MB";
            return (n / 1073741824d).ToString("0.00") + " GB";
        }
        /// <summary>
        /// Builds preview data without touching any control. PDFs render their first page. Common
        /// image types up to 16 MiB are decoded. Everything else shows the start of its bytes as
        /// text or hex. Any exception becomes a message, with Confirmed false.
        /// </summary>
        public static QuickPreview.Data Prepare(Source source, Hit hit)
        {
            Data result = new Data();
            result.Title = "Náhled: " + (hit.Name ?? "soubor ." + hit.Type);
            result.Add("Typ", (hit.Type ?? "").ToUpperInvariant() + " (" +
                Kinds.Names[Kinds.Of(hit)].ToLowerInvariant() + ")");
            result.Add("Velikost", FormatSize(hit.Length));
            if (hit.ModifiedUtc != DateTime.MinValue) result.Add("Změněno",
                hit.ModifiedUtc.ToLocalTime().ToString("d. M. yyyy H:mm"));
            result.Add("Pozice", "0x" + hit.Offset.ToString("X"));
            try
            {
                if (hit.Partial) result.Add("Stav", "částečný nález");
                if (hit.Type == "pdf")
                {
                    using (PdfDocument document = new PdfDocument(source, hit))
                {
                    result.Picture = document.Render(0, 500);
                    // Insert at index 2 puts the page count right after type and size, ahead of
                    // the modified time and position.
                    result.Details.Insert(2, new KeyValuePair<string, string>("Stran", document.Pages.ToString()));
                }
                    result.Confirmed = true;
                    return result;
                }
                // Files over 16 MiB skip image decoding and fall through to the text or hex path
                // below.
                if (new[] { "jpg", "png", "bmp", "gif", "webp" }.Contains(hit.Type) &&
                    hit.Length <= 16777216)
                {
                    byte[] bytes = MemoryTools.Load(source, hit);
                    using (MemoryStream input = new MemoryStream(bytes))
                        using (Image decoded = Image.FromStream(input))
                        {
                            // The pixel count is checked as well, because a small compressed file
                            // can decode to a huge bitmap. For example, 5000 × 4000 = 20,000,000
                            // pixels is rejected, and the exception lands in the catch below.
                            if ((long)decoded.Width * decoded.Height > 16777216)
                                throw new IOException("Rozměry nad limitem rychlého náhledu.");
                            // The image is copied into a new Bitmap because an image from
                            // Image.FromStream needs its stream kept open, and both are disposed
                            // when this block ends.
                            result.Picture = new System.Drawing.Bitmap(decoded);
                            result.Details.Insert(2, new KeyValuePair<string, string>("Rozměry",
                                decoded.Width + " × " + decoded.Height));
                        }
                    result.Confirmed = true;
                    return result;
                }
                // Reads at most the first 32768 bytes.
                byte[] buffer = new byte[(int)Math.Min(32768, hit.Length)];
                Metadata.Verify(source, hit);
                Metadata.Read(source, hit, 0, buffer, 0, buffer.Length);
                bool utf16 = buffer.Length >= 2 && (
                    (buffer[0] == 0xff && buffer[1] == 0xfe) ||
                    (buffer[0] == 0xfe && buffer[1] == 0xff));
                // Any zero byte in the first 4096 bytes marks the file as binary, unless a UTF-16
                // byte-order mark was found. The result then stays unconfirmed.
                bool binary = !utf16 && buffer.Take(4096).Any(delegate(byte b) { return b == 0; });
                if (binary) { result.Text = "HEX – začátek souboru\r\n" + MemoryTools.Hex(buffer, 0,
                    Math.Min(4096, buffer.Length)); return result; }
                if (utf16)
                {
                    // FF FE selects little-endian UTF-16 and FE FF big-endian. The two mark bytes
                    // are skipped.
                    Encoding encoding = buffer[0] == 0xff ? Encoding.Unicode : Encoding.BigEndianUnicode;
                    result.Text = encoding.GetString(buffer, 2, buffer.Length - 2);
                }
                else
                {
                    try
                    {
                        // A strict UTF-8 decoder throws on invalid bytes, which sends the text to
                        // the code page 1250 fallback.
                        Decoder decoder = new UTF8Encoding(false, true).GetDecoder();
                        char[] characters = new char[buffer.Length];
                        int used, produced;
                        bool completed;
                        // The decoder flushes only when the whole file fit in the buffer. A
                        // multibyte character cut at the 32768-byte limit is then held back
                        // instead of raising an error.
                        decoder.Convert(buffer, 0, buffer.Length, characters, 0, characters.Length,
                            hit.Length <= buffer.Length, out used, out produced, out completed);
                        result.Text = new string(characters, 0, produced).TrimStart('\uFEFF');
                    }
                    catch (DecoderFallbackException)
                    {
                        result.Text = Encoding.GetEncoding(1250).GetString(buffer);
                    }
                }
                result.Text += hit.Length > buffer.Length ? "\r\n… náhled zkrácen" : "";
                // Only these extensions confirm a text preview. Decodable text of any other type
                // is shown but stays unconfirmed.
                result.Confirmed = new[] { "txt", "csv", "xml", "json", "log", "md", "rtf", "html",
                    "ini", "cs" }.Contains(hit.Type);
            }
            catch (Exception error)
            {
                // A picture built before the failure is disposed here, because the caller only
                // sees the text.
                if (result.Picture != null) { result.Picture.Dispose(); result.Picture = null; }
                result.Text = "Náhled není dostupný: " + error.Message;
                result.Confirmed = false;
            }
            return result;
        }
        /// <summary>
        /// Takes ownership of data.Picture. It is disposed at the next Clear or when the control is
        /// disposed. The details list is kept by reference as the painted rows.
        /// </summary>
        public void Show(QuickPreview.Data data)
        {
            Clear(data.Title);
            SetRows(data.Details);
            if (data.Picture != null)
            {
                image.Image = data.Picture;
                image.Visible = true;
            }
            else
            {
                text.Text = data.Text ?? "";
                text.Visible = true;
            }
        }
        /// <summary>
        /// Returns whether the content matched its expected type, after showing whatever Prepare
        /// produced.
        /// </summary>
        public bool ShowHit(Source source, Hit hit)
        {
            Data data = Prepare(source, hit);
            Show(data);
            return data.Confirmed;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && image.Image != null) { image.Image.Dispose(); image.Image = null; }
            base.Dispose(disposing);
        }
    }

    public static class ImageMap
    {
        /// <summary>
        /// A length of zero or less is ignored. A range that starts exactly where the last entry
        /// ends goes through that last entry instead of being appended.
        /// </summary>
        private static void Add(List<Extent> ranges, long offset, long length)
        {
            if (length <= 0) return;
            if (ranges.Count > 0 && ranges[ranges.Count - 1].Offset + ranges[ranges.Count - 1].Length == offset)
            {
                Extent last = ranges[ranges.Count - 1];
                last.Length += length;
                return;
            }
            ranges.Add(new Extent { Offset = offset, Length = length });
        }
        /// <summary>
        /// Sorts by offset and joins ranges that overlap or touch. Max keeps a range that lies
        /// inside the previous one from shortening it. For example, [0,100) and [10,20) stay
        /// [0,100).
        /// </summary>
        private static List<Extent> Merge(IEnumerable<Extent> ranges)
        {
            List<Extent> result = new List<Extent>();
            foreach (Extent range in ranges.OrderBy(delegate(Extent value) { return value.Offset; }))
            {
                if (result.Count > 0 && result[result.Count - 1].Offset + result[result.Count - 1].Length >= range.Offset)
                {
                    Extent last = result[result.Count - 1];
                    last.Length = Math.Max(last.Length, range.Offset + range.Length - last.Offset);
                }
                else result.Add(new Extent { Offset = range.Offset, Length = range.Length });
            }
            return result;
        }
        /// <summary>
        /// Reads a map file and returns the ranges still needing a read: the gaps between read
        /// ranges plus the sectors still marked bad, merged and sorted. A wrong header or a wrong
        /// image size throws IOException.
        /// </summary>
        public static List<Extent> Missing(string path, long length)
        {
            List<Extent> readRanges = new List<Extent>();
            Dictionary<long, int> bad = new Dictionary<long, int>();
            SortedSet<long> badOffsets = new SortedSet<long>();
            using (StreamReader reader = new StreamReader(path))
            {
                // The second header line is read but not checked.
                if (reader.ReadLine() != "RecoverDeskMap1") throw new IOException("Neznámý formát mapy obrazu.");
                reader.ReadLine();
                if (reader.ReadLine() != length.ToString()) throw new IOException("Mapa má jinou velikost obrazu.");
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    string[] part = line.Split(' ');
                    long offset;
                    int requested = 512;
                    // Lines with too few fields, unparsable offsets, offsets outside the image or
                    // unknown record kinds are skipped. An explicit sector length outside 1 to
                    // 4096 throws instead. Without a third field, 512 is used.
                    if (part.Length >= 2 && long.TryParse(part[1], out offset) && offset >= 0 && offset < length)
                    {
                        if (part.Length == 3 && (!int.TryParse(part[2], out requested) ||
                            requested < 1 || requested > 4096)) throw new IOException(
                            "Neplatná délka sektoru mapy.");
                        if (part[0] == "BLOCK")
                        {
                            // A BLOCK covers 1 MiB, clipped at the end of the image, and clears
                            // every bad mark that starts inside it. Record order therefore
                            // matters: a BAD listed after its BLOCK stays bad.
                            int blockLength = (int)Math.Min(1048576L, length - offset);
                            Add(readRanges, offset, blockLength);
                            foreach (long marked in badOffsets.GetViewBetween(offset,
                                offset + blockLength - 1).ToArray())
                            {
                                bad.Remove(marked);
                                badOffsets.Remove(marked);
                            }
                        }
                        else if (part[0] == "SECTOR") { Add(readRanges, offset, Math.Min(requested, length - offset)); bad.Remove(offset); badOffsets.Remove(offset); }
                        else if (part[0] == "BAD") { bad[offset] = (int)Math.Min(requested, length - offset); badOffsets.Add(offset); }
                    }
                }
            }
            List<Extent> unread = new List<Extent>();
            long cursor = 0;
            foreach (Extent range in Merge(readRanges))
            {
                if (range.Offset > cursor) unread.Add(new Extent { Offset = cursor, Length = range.Offset - cursor });
                cursor = Math.Max(cursor, range.Offset + range.Length);
            }
            if (cursor < length) unread.Add(new Extent { Offset = cursor, Length = length - cursor });
            // Bad sectors are merged with the unread gaps. For example, with length 3 MiB, a BLOCK
            // at 0 and then a BAD at 512, the result is [512,1024) and [1 MiB,3 MiB).
            return Merge(unread.Concat(bad.Select(delegate(KeyValuePair<long, int> pair)
                { return new Extent { Offset = pair.Key, Length = pair.Value }; })));
        }
    }

    /// <summary>
    /// Numbers and Serials are parallel arrays of the same length, one entry per protected origin
    /// disk. "UNVERIFIED" stands for a serial that could not be read.
    /// </summary>
    public sealed class ProtectionInfo
    {
        public int[] Numbers = new int[0];
        public string[] Serials = new string[0];
        /// <summary>
        /// An existing protection on the source is returned first. Non-raw sources get null. For
        /// raw sources, the explicitly protected disks are used, or else the physical disks behind
        /// the path.
        /// </summary>
        public static ProtectionInfo Capture(Source source)
        {
            if (source.Protection != null) return source.Protection;
            if (!source.Raw) return null;
            int[] disks = source.ProtectedDisks.Length > 0 ? source.ProtectedDisks : Source.Disks(source.PathName);
            string[] serials = disks.Select(delegate(int number) { return Serial(number); }).ToArray();
            return new ProtectionInfo { Numbers = disks, Serials = serials };
        }
        private static string Serial(int number)
        {
            try
            {
                // An IOException while opening the physical drive, such as missing rights, turns
                // into "UNVERIFIED" instead of failing the capture.
                using (Source source = new Source(@"\\.\PhysicalDrive" + number, true, null))
                    return source.DeviceIdentity;
            }
            catch (IOException) { return "UNVERIFIED"; }
        }
        /// <summary>
        /// Throws when any physical disk under the directory could be a protected origin. A known
        /// origin serial needs a readable, different target serial. An unknown one falls back to
        /// comparing disk numbers. For example, a protected entry {1, UNVERIFIED} rejects target
        /// disk 1 and allows disk 2.
        /// </summary>
        public void Check(string directory)
        {
            if (!Directory.Exists(directory)) throw new IOException("Cílová složka neexistuje.");
            foreach (int number in Source.TargetDisks(directory))
            {
                string serial = Serial(number);
                for (int index = 0; index < Numbers.Length; index++)
                {
                    if (Serials[index] != "UNVERIFIED")
                    {
                        if (serial == "UNVERIFIED") throw new IOException(
                            "Nelze ověřit fyzický cíl; spusťte program jako správce.");
                        if (serial == Serials[index]) throw new IOException("Cíl leží na původním zdrojovém disku.");
                    }
                    else if (Numbers[index] == number)
                        throw new IOException("Cíl odpovídá chráněnému číslu původního disku.");
                }
            }
        }
        /// <summary>
        /// Writes a marker file next to the image. An existing marker is kept, so the first
        /// recorded origin stays. CreateNew makes the write fail if another writer creates the file
        /// in between.
        /// </summary>
        public void Save(string image)
        {
            string markerPath = image + ".rdsource";
            if (File.Exists(markerPath)) return;
            using (FileStream stream = new FileStream(markerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(stream))
                {
                    writer.WriteStartElement("RecoverDeskOrigin");
                    for (int index = 0; index < Numbers.Length; index++)
                    {
                        writer.WriteStartElement("disk");
                        writer.WriteAttributeString("number", Numbers[index].ToString());
                        writer.WriteAttributeString("serial", Serials[index]);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
        }
        /// <summary>
        /// Returns null when no marker exists. Otherwise it accepts a file of at most 32768 bytes
        /// with a RecoverDeskOrigin root and 1 to 100 disk entries. Each entry needs a non-negative
        /// number and a serial of at most 256 characters, and anything else throws IOException.
        /// </summary>
        public static ProtectionInfo Load(string image)
        {
            string path = image + ".rdsource";
            if (!File.Exists(path)) return null;
            if (new FileInfo(path).Length > 32768)
                throw new IOException("Neplatná ochrana zdrojového disku.");
            System.Xml.XmlDocument document = new System.Xml.XmlDocument { XmlResolver = null };
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(path,
                new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    MaxCharactersInDocument = 32768
                })) document.Load(reader);
            if (document.DocumentElement == null || document.DocumentElement.Name != "RecoverDeskOrigin")
                throw new IOException("Neplatná ochrana zdroje.");
            List<int> disks = new List<int>();
            List<string> serials = new List<string>();
            foreach (System.Xml.XmlElement element in document.DocumentElement.SelectNodes("disk"))
            {
                int number;
                // The count is checked before each add, so a 101st entry throws.
                if (!int.TryParse(element.GetAttribute("number"), out number) ||
                    number < 0 || disks.Count >= 100 ||
                    element.GetAttribute("serial").Length > 256)
                    throw new IOException("Neplatný identifikátor zdroje.");
                disks.Add(number);
                serials.Add(element.GetAttribute("serial"));
            }
            if (disks.Count == 0) throw new IOException("Prázdná ochrana zdroje.");
            return new ProtectionInfo { Numbers = disks.ToArray(), Serials = serials.ToArray() };
        }
    }

    public static class ImageWorkflow
    {
        /// <summary>
        /// Returns the path of the image. Free space is enforced only when it can be determined,
        /// and an unknown size lets the run proceed.
        /// </summary>
        public static string Create(Source source, string directory, CancellationToken token, Action<long, long, int> progress)
        {
            source.CheckDestination(directory);
            long available;
            if (TargetSpace.TryAvailable(directory, out available) && available < source.Length)
                throw new IOException("Pro celý obraz není v cíli dostatek místa.");
            ImageSource input = new ImageSource(source);
            // The name comes from a digest of the source identity. The same source therefore maps
            // to the same file, and a later run finds its image and map to resume.
            string identity = CopyVerification.Digest(Encoding.UTF8.GetBytes(input.Identity)).Substring(0, 20);
            string image = Path.Combine(directory, "RecoverDesk_" + identity + ".img");
            bool resume = File.Exists(image + ".rdmap");
            bool existingImage = File.Exists(image);
            // An image without a map cannot be resumed, so it is refused instead of being
            // overwritten.
            if (existingImage && !resume) throw new IOException("Existující obraz bez mapy nelze přepsat.");
            // Protection is captured before imaging, while the original disks are still being
            // read.
            ProtectionInfo protection = ProtectionInfo.Capture(source);
            try
            {
                DiskImager.Run(input, image, resume, token, progress);
            }
            finally
            {
                // The marker is written in finally, so a cancelled or failed run still leaves it
                // beside a partial image. Save does not overwrite a marker that already exists.
                if (protection != null && File.Exists(image) && (!existingImage || resume))
                    protection.Save(image);
            }
            return image;
        }
    }
}

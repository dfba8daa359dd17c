/*
 * Saves a scan session as XML, loads it back, and reopens its source only after checking that it
 * holds the same data. SaveAtomic has SaveDirect write into a uniquely named temp file, then moves
 * or replaces that file onto the target; a finally removes the temp file. Load parses and
 * range-checks every attribute, accepting versions 1 to 5 and filling defaults for fields that
 * older versions lack. OpenAt compares the reopened Source with the saved length, stamp,
 * fingerprints and sidecar or device identity. Extent and FreeGuard are the per-hit map and
 * allocation-check records stored inside each hit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace RecoverDesk
{
    /// <summary>
    /// Holds the values Load parsed. OpenAt uses PathName, Raw, Length, Stamp and the identity
    /// strings to verify the source.
    /// </summary>
    public sealed class Session
    {
        public string PathName, Fingerprint, SampledIdentity, DeviceIdentity, SidecarSignature;
        public RecoveryPolicy Policy = new RecoveryPolicy { Names = false, Merge = false };
        public bool Raw;
        public long Length, Position, Stamp;
        public HashSet<string> Types;
        public List<Hit> Hits;
        /// <summary>
        /// Load accepts only 0 to 2, and version 1 files always load as 1.
        /// </summary>
        public int Mode = 1;
        public ExtensionFilter Filter = new ExtensionFilter();
        /// <summary>
        /// Passes replace as false, so an existing session file is never replaced.
        /// </summary>
        public static void Save(Source source, string path, long position, HashSet<string> types, List<Hit> hits, int mode = 1, ExtensionFilter filter = null, RecoveryPolicy policy = null) { SaveAtomic(source, path, position, types, hits, mode, filter, false, policy); }
        public static void SaveAtomic(Source source, string path, long position, HashSet<string> types, List<Hit> hits, int mode, ExtensionFilter filter, bool replace, RecoveryPolicy policy = null)
        {
            // For an image source, the session may not be written over the image itself. Paths are
            // compared fully qualified and case-insensitively.
            if (!source.Raw && string.Equals(Path.GetFullPath(path), Path.GetFullPath(source.PathName), StringComparison.OrdinalIgnoreCase)) throw new IOException("Nelze přepsat zdrojový obraz.");
            if (!replace && File.Exists(path)) throw new IOException("Relace již existuje.");
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // File.Replace needs an existing destination, so Move is used when there is none. On
            // failure the finally deletes the leftover temp file; on success the temp file no
            // longer exists.
            try { SaveDirect(source, temp, position, types, hits, mode, filter, policy); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// SaveAtomic passes a fresh temp path, so CreateNew does not meet an existing file there.
        /// </summary>
        static void SaveDirect(Source source, string path, long position, HashSet<string> types, List<Hit> hits, int mode = 1, ExtensionFilter filter = null, RecoveryPolicy policy = null)
        {
            source.Fresh();
            // An image source whose sidecar hash differs from the one taken at open is refused,
            // because that hash is written into the session.
            if (!source.Raw && MemoryTools.Sidecars(source.PathName) != source.SidecarSignature) throw new IOException("Mapa obrazu nebo ochrana zdroje se změnila. Otevřete obraz znovu.");
            source.CheckDestination(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(true) }))
            {
                writer.WriteStartElement("RecoverDeskSession");
                writer.WriteAttributeString("version", "5");
                // With no policy, the same defaults as a new Session are written. Load reads a
                // policy back only for version 5.
                var savedPolicy = policy ?? new RecoveryPolicy { Names = false, Merge = false }; savedPolicy.Write(writer);
                // A null filter is saved as all extensions with an empty list.
                writer.WriteAttributeString("filterAll", (filter == null || filter.All).ToString());
                writer.WriteAttributeString("extensions", filter == null ? "" : string.Join(",", filter.Extensions));
                writer.WriteAttributeString("mode", mode.ToString());
                writer.WriteAttributeString("source", source.PathName);
                if (!source.Raw) writer.WriteAttributeString("sidecars", source.SidecarSignature);
                writer.WriteAttributeString("raw", source.Raw.ToString());
                writer.WriteAttributeString("length", source.Length.ToString());
                writer.WriteAttributeString("position", position.ToString());
                writer.WriteAttributeString("stamp", source.Stamp.Ticks.ToString());
                // Both fingerprints are computed from the source at save time, and OpenAt
                // recomputes them on reopen to compare.
                writer.WriteAttributeString("fingerprint", MemoryTools.Fingerprint(source));
                writer.WriteAttributeString("sampledIdentity", MemoryTools.SampledFingerprint(source));
                writer.WriteAttributeString("deviceIdentity", source.DeviceIdentity);
                writer.WriteAttributeString("types", string.Join(",", types));
                foreach (var h in hits)
                {
                    writer.WriteStartElement("hit");
                    writer.WriteAttributeString("offset", h.Offset.ToString());
                    writer.WriteAttributeString("length", h.Length.ToString());
                    writer.WriteAttributeString("type", h.Type);
                    writer.WriteAttributeString("status", h.Status);
                    writer.WriteAttributeString("partial", h.Partial.ToString());
                    writer.WriteAttributeString("compressionUnit", h.CompressionUnit.ToString());
                    writer.WriteAttributeString("modifiedUtc", h.ModifiedUtc.Ticks.ToString());
                    if (h.Name != null) writer.WriteAttributeString("name", h.Name);
                    if (h.Method != null) writer.WriteAttributeString("method", h.Method);
                    writer.WriteAttributeString("record", h.RecordOffset.ToString());
                    // Inline bytes are stored as Base64 text, and Load caps them at 65,536 bytes.
                    if (h.Inline != null) writer.WriteElementString("inline", Convert.ToBase64String(h.Inline));
                    if (h.Extents != null) foreach (var range in h.Extents)
                    { writer.WriteStartElement("range"); writer.WriteAttributeString("offset", range.Offset.ToString()); writer.WriteAttributeString("length", range.Length.ToString()); writer.WriteAttributeString("zero", range.Zero.ToString()); writer.WriteEndElement(); }
                    // count is omitted when it is 1, and Load defaults it back to 1.
                    if (h.Guards != null) foreach (var guard in h.Guards)
                    { writer.WriteStartElement("guard"); writer.WriteAttributeString("offset", guard.Offset.ToString()); writer.WriteAttributeString("mask", guard.Mask.ToString()); writer.WriteAttributeString("bytes", guard.Bytes.ToString()); if (guard.Count != 1) writer.WriteAttributeString("count", guard.Count.ToString()); writer.WriteEndElement(); }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
        /// <summary>
        /// Throws IOException for a file that is too large, of unknown version or with out-of-range
        /// values. A missing required attribute reads as an empty string and fails in Parse with
        /// FormatException.
        /// </summary>
        public static Session Load(string path)
        {
            if (new FileInfo(path).Length > MemoryTools.RamLimit) throw new IOException("Příliš velká relace.");
            // DTDs are prohibited and no resolver is set, so no external entity is fetched.
            // MaxCharactersInDocument also caps the parsed size at RamLimit.
            var doc = new XmlDocument { XmlResolver = null };
            using (var input = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MemoryTools.RamLimit })) doc.Load(input);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "RecoverDeskSession" || !new[] { "1", "2", "3", "4", "5" }.Contains(root.GetAttribute("version"))) throw new IOException("Neplatná relace.");
            // Fields are gated by version: the policy is read only from version 5, the extension
            // filter from 3, and the mode from 2. Older files get defaults instead of parsing
            // attributes they lack.
            var s = new Session { SidecarSignature = root.GetAttribute("sidecars"), Policy = root.GetAttribute("version") == "5" ? RecoveryPolicy.Read(root) : new RecoveryPolicy{Names=false,Merge=false,FreeOnly=false}, Filter = root.GetAttribute("version") == "3" || root.GetAttribute("version") == "4" || root.GetAttribute("version") == "5" ? new ExtensionFilter { All = bool.Parse(root.GetAttribute("filterAll")), Extensions = ExtensionFilter.Parse(root.GetAttribute("extensions")) } : new ExtensionFilter(), Mode = root.GetAttribute("version") == "1" ? 1 : int.Parse(root.GetAttribute("mode")), DeviceIdentity = root.GetAttribute("deviceIdentity"), SampledIdentity = root.GetAttribute("sampledIdentity"), PathName = root.GetAttribute("source"), Raw = bool.Parse(root.GetAttribute("raw")), Length = long.Parse(root.GetAttribute("length")), Position = long.Parse(root.GetAttribute("position")), Stamp = long.Parse(root.GetAttribute("stamp")), Fingerprint = root.GetAttribute("fingerprint"), Types = new HashSet<string>(root.GetAttribute("types").Split(new[] { ',' }).Where(t => t.Length > 0)), Hits = new List<Hit>() };
            // The mode must be 0 to 2, the position must lie within the length, and each type must
            // be one of the five names. An empty type list is allowed only in mode 0.
            if (s.Mode < 0 || s.Mode > 2 || s.Length <= 0 || s.Position < 0 || s.Position > s.Length || (s.Types.Count == 0 && s.Mode != 0) || s.Types.Any(t => !new[] { "jpg", "png", "zip", "pdf", "extra" }.Contains(t))) throw new IOException("Neplatné parametry relace.");
            foreach (XmlNode node in root.ChildNodes)
            {
                var h = node as XmlElement;
                if (h == null || h.Name != "hit") continue;
                // Optional attributes fall back to defaults: modifiedUtc to DateTime.MinValue,
                // compressionUnit and record to 0, partial to false, and name and method to null.
                var hit = new Hit { Offset = long.Parse(h.GetAttribute("offset")), Length = long.Parse(h.GetAttribute("length")), ModifiedUtc = h.HasAttribute("modifiedUtc") ? new DateTime(long.Parse(h.GetAttribute("modifiedUtc")), DateTimeKind.Utc) : DateTime.MinValue, CompressionUnit = h.HasAttribute("compressionUnit") ? int.Parse(h.GetAttribute("compressionUnit")) : 0, Partial = h.HasAttribute("partial") && bool.Parse(h.GetAttribute("partial")), Type = h.GetAttribute("type"), Status = h.GetAttribute("status"), Name = h.HasAttribute("name") ? h.GetAttribute("name") : null, Method = h.HasAttribute("method") ? h.GetAttribute("method") : null, RecordOffset = h.HasAttribute("record") ? long.Parse(h.GetAttribute("record")) : 0 };
                // CompressionUnit must be 0 or a power of two up to 16,777,216. x & (x - 1) is
                // zero only for powers of two: 4096 & 4095 = 0, but 3000 & 2999 ≠ 0. Length is
                // capped at 17,179,869,184, and Type must be 1 to 12 letters or digits.
                if (hit.CompressionUnit < 0 || hit.CompressionUnit > 16777216 || (hit.CompressionUnit > 0 && (hit.CompressionUnit & (hit.CompressionUnit - 1)) != 0 || hit.Offset < 0 || hit.Length < 0 || hit.Length > 17179869184L || hit.Type.Length < 1 || hit.Type.Length > 12 || hit.Type.Any(c => !char.IsLetterOrDigit(c)))) throw new IOException("Neplatný nález v relaci.");
                // Inline data must be exactly Length bytes and at most 65,536. A range needs a
                // positive length and, unless Zero is set, must lie inside the source. A guard
                // needs 1 or 4 bytes and a count of at least 1, and must end within the source: 4
                // bytes × 3 needs 12. Each hit takes at most 65,536 ranges and 1,048,576 guards.
                foreach (XmlNode child in h.ChildNodes)
                {
                    var e = child as XmlElement; if (e == null) continue;
                    if (e.Name == "inline") { hit.Inline = Convert.FromBase64String(e.InnerText); if (hit.Inline.Length != hit.Length || hit.Inline.Length > 65536) throw new IOException("Neplatná rezidentní data."); }
                    else if (e.Name == "range") { if (hit.Extents == null) hit.Extents = new List<Extent>(); var x = new Extent { Offset = long.Parse(e.GetAttribute("offset")), Length = long.Parse(e.GetAttribute("length")), Zero = bool.Parse(e.GetAttribute("zero")) }; if (x.Offset < 0 || x.Length <= 0 || (!x.Zero && x.Offset > s.Length - x.Length) || hit.Extents.Count >= 65536) throw new IOException("Neplatná mapa souboru."); hit.Extents.Add(x); }
                    else if (e.Name == "guard") { if (hit.Guards == null) hit.Guards = new List<FreeGuard>(); var g = new FreeGuard { Offset = long.Parse(e.GetAttribute("offset")), Mask = uint.Parse(e.GetAttribute("mask")), Bytes = int.Parse(e.GetAttribute("bytes")), Count = e.HasAttribute("count") ? int.Parse(e.GetAttribute("count")) : 1 }; if ((g.Bytes != 1 && g.Bytes != 4) || g.Count < 1 || g.Offset < 0 || g.Offset > s.Length - (long)g.Bytes * g.Count || hit.Guards.Count >= 1048576) throw new IOException("Neplatná kontrola alokace."); hit.Guards.Add(g); }
                }
                // With extents, their checked sum must reach Length, and an overflow throws
                // OverflowException, not IOException. For example, extents of 4,096 and 2,048
                // bytes cover a hit of up to 6,144 bytes. A hit with neither extents nor inline
                // data must fit inside the source.
                if (hit.Extents != null)
                {
                    long total = 0; foreach (var x in hit.Extents) total = checked(total + x.Length);
                    if (total < hit.Length) throw new IOException("Neúplná mapa souboru.");
                }
                else if (hit.Inline == null && hit.Offset > s.Length - hit.Length) throw new IOException("Neplatný rozsah.");
                s.Hits.Add(hit);
                // The count is checked after adding, so exactly Engine.MaxLimit hits load and one
                // more throws.
                if (s.Hits.Count > Engine.MaxLimit) throw new IOException("Příliš mnoho nálezů.");
            }
            return s;
        }
        public Source Open() { return OpenAt(PathName, false); }
        /// <summary>
        /// On any mismatch or error, the new Source is disposed before the exception propagates.
        /// </summary>
        public Source OpenAt(string path, bool relocated)
        {
            // Only an image source with a sampled identity may be relocated, because the stamp
            // comparison is skipped for relocated sources.
            if (relocated && (Raw || string.IsNullOrEmpty(SampledIdentity))) throw new IOException("Přesunutí zdroje vyžaduje novou relaci nad obrazem.");
            if (Raw && !Source.ValidRaw(PathName)) throw new IOException("Neplatná cesta jednotky v relaci.");
            var source = new Source(path, Raw, null);
            try
            {
                // Each optional identity is compared only when it was saved. That covers the
                // sidecar signature for images, the device identity for raw devices unless it is
                // "UNVERIFIED", and the sampled fingerprint. Length and the first/last fingerprint
                // are always compared, and the stamp is compared for images that were not
                // relocated.
                if (!Raw && !string.IsNullOrEmpty(SidecarSignature) && source.SidecarSignature != SidecarSignature || Raw && !string.IsNullOrEmpty(DeviceIdentity) && DeviceIdentity != "UNVERIFIED" && source.DeviceIdentity != DeviceIdentity || source.Length != Length || !Raw && !relocated && source.Stamp.Ticks != Stamp || MemoryTools.Fingerprint(source) != Fingerprint || !string.IsNullOrEmpty(SampledIdentity) && MemoryTools.SampledFingerprint(source) != SampledIdentity)
                    throw new IOException("Zdroj neodpovídá uložené relaci. Otevřete původní zdroj nebo spusťte nový sken.");
                // After relocation, the session adopts the new path and its stamp.
                if (relocated) { PathName = path; Stamp = source.Stamp.Ticks; }
                source.Witness = string.IsNullOrEmpty(SampledIdentity) ? null : SampledIdentity;
                return source;
            }
            catch { source.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Holds one piece of a hit's file map. Load skips the source-bounds check for pieces with Zero
    /// set.
    /// </summary>
    public sealed class Extent
    {
        public long Offset, Length;
        public bool Zero;
    }

    /// <summary>
    /// Holds one allocation check: Count values of Bytes bytes (1 or 4) starting at Offset, with a
    /// Mask. Load requires all of them to lie inside the source.
    /// </summary>
    public sealed class FreeGuard
    {
        public long Offset;
        public uint Mask;
        public int Bytes;
        public int Count = 1;
    }
}

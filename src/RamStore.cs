using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RecoverDesk {
/// <summary>
/// Whole hits copied into memory. Once hit.CachedBytes is set, Metadata reads that copy instead of
/// the source. Keep runs on a worker thread while the UI reads Used and Count, so all state is
/// guarded by one lock.
/// </summary>
public sealed class RamStore {
    const int Block = 1 << 20;
    readonly object gate = new object();
    readonly List<Hit> kept = new List<Hit>();
    long used;
    public long Used { get { lock (gate) return used; } }
    public int Count { get { lock (gate) return kept.Count; } }
    public Hit[] Snapshots() { lock (gate) return kept.ToArray(); }
    public void Clear() {
        lock (gate) { foreach (var hit in kept) hit.CachedBytes = null; kept.Clear(); used = 0; }
    }
    /// <summary>
    /// The budget is reserved before reading, so two runs cannot both pass the check, and given
    /// back if the read fails. CachedBytes is set only after the whole file was read.
    /// </summary>
    public void Keep(Source source, Hit hit, long limit, CancellationToken token) {
        lock (gate) {
            if (hit.CachedBytes != null) return;
            if (used + hit.Length > limit) throw new IOException("Soubor se nevejde do rozpočtu RAM.");
            used += hit.Length;
        }
        try {
            Metadata.Verify(source, hit);
            var bytes = new byte[hit.Length];
            for (int done = 0; done < bytes.Length; ) {
                token.ThrowIfCancellationRequested();
                int count = Math.Min(Block, bytes.Length - done);
                if (Metadata.Read(source, hit, done, bytes, done, count) != count) throw new IOException("Soubor se nepodařilo přečíst celý.");
                done += count;
            }
            lock (gate) { hit.CachedBytes = bytes; kept.Add(hit); }
        } catch {
            lock (gate) used -= hit.Length;
            throw;
        }
    }
}
}

/*
 * Copies a source device, read through IImageReader, into an image file of the same length, and
 * keeps a line-based map beside it (output plus ".rdmap") so that an interrupted copy can be
 * resumed. The map starts with a magic line, the Base64 source identity and the length, followed
 * by BLOCK, SECTOR and BAD entries. Whole 1 MiB blocks are read first; a block that fails or reads
 * short is redone sector by sector, and unreadable sectors are written as zeros. Map entries wait
 * in a pending list until the image has been synced.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace RecoverDesk
{
    public static class DiskImager
    {
        /// <summary>
        /// progress receives bytes covered so far, total length and the running count of
        /// zero-filled sectors.
        /// </summary>
        public static void Run(IImageReader input, string output, bool resume, CancellationToken token, Action<long,long,int> progress)
        {
            if (resume && input.Identity.Contains("UNVERIFIED")) throw new IOException("Nelze bezpečně navázat obraz: zařízení neposkytlo sériové číslo. Vytvořte nový obraz pod jiným názvem.");
            string journalPath = output + ".rdmap";
// Base64 keeps the identity on a single journal line whatever characters it holds, so the ReadLine
// header check can compare it exactly.
string expected = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input.Identity));
            // BAD entries are never loaded into either set, so failed sectors are read again on
            // resume.
            HashSet<long> blocks = new HashSet<long>(), sectors = new HashSet<long>();
            if (resume)
            {
                // All three header lines must match in order, or the map is rejected before any
                // entry is read.
                using (var old = new StreamReader(journalPath)) { if (old.ReadLine() != "RecoverDeskMap1" || old.ReadLine() != expected || old.ReadLine() != input.Length.ToString()) throw new IOException("Mapa nepatří ke stejnému zdroji."); string line;
                    while ((line = old.ReadLine()) != null)
                    {
                        var p = line.Split(' '); long v;
                        if (p.Length == 2 || p.Length == 3)
                        {
                            // Malformed entries and offsets that are out of range or not
                            // sector-aligned are ignored silently.
                            if (p[0] == "BLOCK" || p[0] == "SECTOR") if (long.TryParse(p[1], out v) && v >= 0 && v < input.Length && v % input.SectorSize == 0){ if (p[0]=="BLOCK") blocks.Add(v); else sectors.Add(v);}            
                        }
                    }
                }
                if (new FileInfo(output).Length != input.Length) throw new IOException("Velikost obrazu neodpovídá mapě.");
            }
            else if (File.Exists(output) || File.Exists(journalPath)) throw new IOException("Obraz nebo mapa již existuje. Použijte pokračování.");
            using (var target = new FileStream(output, resume ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                if (!resume) target.SetLength(input.Length);
            using (var journal = new StreamWriter(journalPath, resume, new UTF8Encoding(false)))
            {
                if (!resume) { journal.WriteLine("RecoverDeskMap1"); journal.WriteLine(expected); journal.WriteLine(input.Length); journal.Flush(); }
                // The buffer size is also the block step, so BLOCK offsets in an existing map only
                // match while this stays 1 MiB.
                byte[] buffer = new byte[1 << 20];
int skipped=0; long unsynced=0; var pending=new List<string>(); var clock=System.Diagnostics.Stopwatch.StartNew();            // Journal must never lead the raw image on stable storage. Data is
            // written first, flushed to the platter, and only then reported as recovered.
            Action flush = () => {
                if (pending.Count == 0) return;
                target.Flush(true);
                foreach (var line in pending) journal.WriteLine(line);
                journal.Flush();
                pending.Clear(); unsynced = 0; clock.Restart();
            };
            // If any exception is thrown, including cancellation, the pending entries are still
            // written after the image is synced; an IOException from that late flush is swallowed
            // so the original exception propagates.
            try {
            for (long blockOffset = 0; blockOffset < input.Length; blockOffset += buffer.Length)
                {
                    token.ThrowIfCancellationRequested();
                    // The last block may be shorter: for a 2.5 MiB source the third block is 512
                    // KiB.
                    int chunk = (int)Math.Min(buffer.Length, input.Length - blockOffset);
                    if (blocks.Contains(blockOffset)) { progress(blockOffset + chunk, input.Length, skipped); continue; }
                    bool ok = false;
                    // A short read is treated the same as an IOException, but a disconnected
                    // source stops the whole run instead of producing zeros.
                    try { ok = input.Read(blockOffset, buffer, 0, chunk) == chunk; }
                    catch (SourceDisconnectedException) { throw; }
                    catch (System.IO.IOException) { /* do sektorového nouzového čtení */ }
                    if (ok)
                    {
                        target.Position = blockOffset; target.Write(buffer, 0, chunk); pending.Add("BLOCK "+blockOffset); unsynced+=chunk;
                        // In block mode, entries are flushed after 64 MiB of unsynced data or 5
                        // seconds, whichever comes first.
                        if (unsynced >= 64L<<20 || clock.ElapsedMilliseconds >= 5000) flush();
                    }
                    else
                    {
                        // bad counts consecutive failed sectors within this block only and resets
                        // on any success.
                        int bad = 0;
                        for (int offset = 0; offset < chunk; offset += input.SectorSize)
                        {
                            token.ThrowIfCancellationRequested(); long position = blockOffset + offset; int read = Math.Min(input.SectorSize, chunk - offset);
                            // Sectors already read successfully in an earlier run are skipped, so
                            // their bytes stay in the image.
                            if (sectors.Contains(position)) continue;
                            bool sectorOk = false;
                            // A fresh run tries each sector once until 8 failures in a row, then
                            // zero-fills the rest of the block without reading; a resumed run
                            // tries every sector twice.
                            int attempts = resume ? 2 : (bad >= 8 ? 0 : 1);
                            for (int a = 0; a < attempts && !sectorOk; a++) { try { sectorOk = input.Read(position, buffer, 0, read) == read; } catch (SourceDisconnectedException) { throw; } catch (System.IO.IOException) { } }
                            target.Position = position;
                            if (sectorOk) bad = 0; else { Array.Clear(buffer, 0, read); skipped++; bad++; }
                            target.Write(buffer, 0, read);
                            // The length field records partial final sectors.
                            pending.Add((sectorOk ? "SECTOR " : "BAD ") + position + " " + read);
                        }
                        // A block done sector by sector gets no BLOCK entry, so a later resume
                        // tries the whole block read again first.
                        flush();
                    }
                    progress(blockOffset + chunk, input.Length, skipped);
                }
                                flush();
            } catch { try { flush(); } catch (System.IO.IOException) { } throw; }}}
        }
    }
}

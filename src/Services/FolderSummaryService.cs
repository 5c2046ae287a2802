/*
 * Builds per-folder summaries (image counts by format, animated images, archives, subfolders) for
 * grid entries on one background thread. Reset loads a new entry list and bumps a generation
 * number, and UpdateVisibleRange tells the worker which indices are on screen. The worker picks
 * unsummarised folders from that range and the sixteen entries after it, analyses each with the
 * lock released, and caches the result by entry index. A result computed for an older generation
 * is dropped, so a reload never shows numbers from the previous list. Callers read results with
 * TryGetSummary or wait for SummaryReady, which names the generation and index that became ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Miruka.Models;

namespace Miruka.Services
{
    public sealed class FolderSummaryService : IDisposable
    {
        /// <summary>
        /// Caps how many images per folder are probed for their format; images past the cap are
        /// neither counted nor inspected, so ImageCount never exceeds 5000.
        /// </summary>
        private const int MaxFilesToInspect = 5000;
        /// <summary>
        /// Incremented on every Reset; a result or event tagged with an older value belongs to a
        /// replaced entry list.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Inclusive index range last reported as visible; Reset zeroes both bounds, so until
        /// UpdateVisibleRange is called the worker only considers index 0 and the sixteen entries
        /// after it.
        /// </summary>
        private int _visibleStart;
        private int _visibleEnd;
        private bool _disposed;
        /// <summary>
        /// Guards the state fields; the worker never holds it while touching the disk.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Finished summaries keyed by entry index in the current list; cleared on Reset and
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, FolderSummaryResult> _cache = new Dictionary<int, FolderSummaryResult>();
        /// <summary>
        /// Indices the worker has taken but not yet stored, so PickNextIndexLocked does not pick
        /// them again.
        /// </summary>
        private readonly HashSet<int> _inProgress = new HashSet<int>();
        /// <summary>
        /// Wakes the worker early after Reset, a range change or Dispose; otherwise an idle worker
        /// re-checks every 200 ms.
        /// </summary>
        private readonly AutoResetEvent _workSignal = new AutoResetEvent(false);
        private readonly Thread _workerThread;
        /// <summary>
        /// One path per grid entry, in entry order; non-folder and null entries hold an empty
        /// string, which the picker skips.
        /// </summary>
        private List<string> _folderPaths = new List<string>();

        /// <summary>
        /// Raised on the worker thread, not the UI thread, after a summary is cached; a Windows
        /// Forms handler must marshal to the UI thread before touching controls.
        /// </summary>
        public event EventHandler<FolderSummaryReadyEventArgs> SummaryReady;

        /// <summary>
        /// Starts the worker at once; as a background thread it does not keep the process alive.
        /// </summary>
        public FolderSummaryService()
        {
            _workerThread = new Thread(WorkerLoop);
            _workerThread.IsBackground = true;
            _workerThread.Name = "MirukaFolderSummaryWorker";
            _workerThread.Start();
        }

        /// <summary>
        /// Lets a handler compare an event's generation with this value and ignore events from a
        /// replaced list.
        /// </summary>
        public int CurrentGeneration
        {
            get
            {
                lock (_sync)
                {
                    return _generation;
                }
            }
        }

        /// <summary>
        /// Indices in later calls and events refer to positions in entries. A null list gives an
        /// empty path list and an idle worker. An analysis already running finishes, but its result
        /// is discarded because the generation no longer matches.
        /// </summary>
        public void Reset(List<Models.GridItemEntry> entries)
        {
            lock (_sync)
            {
                _generation++;
                _cache.Clear();
                _inProgress.Clear();
                _folderPaths = new List<string>(entries == null ? 0 : entries.Count);
                if (entries != null)
                {
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Models.GridItemEntry entry = entries[i];
                        _folderPaths.Add(entry != null && entry.Kind == GridItemKind.Folder ? entry.FullPath : string.Empty);
                    }
                }

                _visibleStart = 0;
                _visibleEnd = 0;
            }

            // Signalled after leaving the lock so the woken worker does not immediately block on
            // it.
            _workSignal.Set();
        }

        /// <summary>
        /// Both bounds are inclusive. A negative start becomes 0 and an end below the start becomes
        /// the start, e.g. (-5, 3) gives 0..3 and (10, 4) gives 10..10; clamping to the list length
        /// happens in PickNextIndexLocked.
        /// </summary>
        public void UpdateVisibleRange(int visibleStart, int visibleEnd)
        {
            lock (_sync)
            {
                _visibleStart = Math.Max(0, visibleStart);
                _visibleEnd = Math.Max(_visibleStart, visibleEnd);
            }

            _workSignal.Set();
        }

        /// <summary>
        /// Returns null both for an index not analysed yet and for one that is not a folder.
        /// </summary>
        public FolderSummaryResult TryGetSummary(int index)
        {
            lock (_sync)
            {
                FolderSummaryResult summary;
                if (_cache.TryGetValue(index, out summary))
                {
                    return summary;
                }

                return null;
            }
        }

        /// <summary>
        /// Each pass picks a target under the lock, analyses it without the lock, then stores the
        /// result only if nothing changed meanwhile. The loop ends only after Dispose has set the
        /// flag.
        /// </summary>
        private void WorkerLoop()
        {
            while (true)
            {
                int generation;
                int targetIndex = -1;
                string folderPath = null;

                lock (_sync)
                {
                    if (_disposed)
                    {
                        break;
                    }

                    // Captured together with the target so the later store can tell whether Reset
                    // ran during the analysis.
                    generation = _generation;
                    targetIndex = PickNextIndexLocked();
                    if (targetIndex >= 0 && targetIndex < _folderPaths.Count)
                    {
                        folderPath = _folderPaths[targetIndex];
                        // Marked before the lock is released so the entry is not picked again
                        // while it is analysed.
                        _inProgress.Add(targetIndex);
                    }
                }

                // Nothing to do: sleep until signalled or 200 ms pass, then check again, which is
                // also how Dispose is noticed.
                if (targetIndex < 0 || string.IsNullOrEmpty(folderPath))
                {
                    _workSignal.WaitOne(200);
                    continue;
                }

                FolderSummaryResult analyzed = AnalyzeFolder(folderPath);
                bool stillValid = false;

                lock (_sync)
                {
                    _inProgress.Remove(targetIndex);
                    // Skips storing when disposed, when Reset bumped the generation, or when the
                    // index already has a result; no event is raised then.
                    if (!_disposed && generation == _generation && !_cache.ContainsKey(targetIndex))
                    {
                        _cache[targetIndex] = analyzed;
                        stillValid = true;
                    }
                }

                if (stillValid)
                {
                    // Copied to a local so a handler removed on another thread between the null
                    // check and the call cannot cause a null reference.
                    EventHandler<FolderSummaryReadyEventArgs> handler = SummaryReady;
                    if (handler != null)
                    {
                        handler(this, new FolderSummaryReadyEventArgs(generation, targetIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Must be called with _sync held. Returns the first folder index with neither a cached
        /// result nor analysis in progress, scanning the visible range first and then up to sixteen
        /// entries past it, or -1 when none is left. Entries before the visible range are never
        /// picked.
        /// </summary>
        private int PickNextIndexLocked()
        {
            int count = _folderPaths.Count;
            if (count == 0)
            {
                return -1;
            }

            // Clamps the stored range into the list: with 100 entries and a range of 10..20 it
            // scans 10..20, then 21..36; with a range of 95..140 it scans 95..99 and nothing
            // ahead.
            int visibleBase = Math.Max(0, Math.Min(_visibleStart, count - 1));
            int visibleEndLocal = Math.Max(visibleBase, Math.Min(_visibleEnd, count - 1));

            for (int i = visibleBase; i <= visibleEndLocal; i++)
            {
                if (string.IsNullOrEmpty(_folderPaths[i]))
                {
                    continue;
                }

                if (!_cache.ContainsKey(i) && !_inProgress.Contains(i))
                {
                    return i;
                }
            }

            int aheadEnd = Math.Min(count - 1, visibleEndLocal + 16);
            for (int i = visibleEndLocal + 1; i <= aheadEnd; i++)
            {
                if (string.IsNullOrEmpty(_folderPaths[i]))
                {
                    continue;
                }

                if (!_cache.ContainsKey(i) && !_inProgress.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Counts visible subfolders, archives and supported images of one folder without
        /// recursion, probing each image's format. An empty path or missing folder gives an empty
        /// result with zero counts. Any exception ends the scan early but keeps the counts made so
        /// far.
        /// </summary>
        public static FolderSummaryResult AnalyzeFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                return new FolderSummaryResult(new List<FolderStatItem>(), 0, 0, 0);
            }

            int folderCount = 0;
            int archiveCount = 0;
            int imageCount = 0;
            Dictionary<FolderMediaKind, int> kindCounts = new Dictionary<FolderMediaKind, int>();

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                DirectoryInfo[] directories = dirInfo.GetDirectories();
                for (int i = 0; i < directories.Length; i++)
                {
                    // Hidden and system entries are left out of every count, here and for files.
                    if ((directories[i].Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        continue;
                    }

                    folderCount++;
                }

                FileInfo[] files = dirInfo.GetFiles();
                int inspectedImages = 0;
                for (int i = 0; i < files.Length; i++)
                {
                    FileInfo fi = files[i];
                    if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        continue;
                    }

                    string path = fi.FullName;
                    // The archive test comes first, so a file counted as an archive is never also
                    // counted as an image.
                    if (ZipArchiveService.IsArchiveFile(path))
                    {
                        archiveCount++;
                        continue;
                    }

                    if (!ImageFolderScanner.IsSupportedImageFile(path))
                    {
                        continue;
                    }

                    // Continues instead of breaking so archives later in the listing are still
                    // counted once the image cap is reached.
                    if (inspectedImages >= MaxFilesToInspect)
                    {
                        continue;
                    }

                    inspectedImages++;
                    imageCount++;

                    FolderMediaKind kind = DetectMediaKind(path);
                    int prev;
                    // TryGetValue leaves prev at 0 for a kind seen for the first time.
                    kindCounts.TryGetValue(kind, out prev);
                    kindCounts[kind] = prev + 1;
                }
            }
            catch
            {
                // best-effort summary scan
            }

            // One item per kind found, plus one for archives; each text is the kind's label
            // followed by its count, e.g. "PNG 3枚".
            List<FolderStatItem> stats = new List<FolderStatItem>(kindCounts.Count + 1);
            foreach (KeyValuePair<FolderMediaKind, int> pair in kindCounts)
            {
                bool isAnimated = IsAnimatedKind(pair.Key);
                string label = GetLabelForKind(pair.Key);
                stats.Add(new FolderStatItem(pair.Key, string.Format("{0} {1}枚", label, pair.Value), pair.Value, isAnimated));
            }

            if (archiveCount > 0)
            {
                stats.Add(new FolderStatItem(FolderMediaKind.Archive, string.Format("ZIP {0}件", archiveCount), archiveCount, false));
            }

            // Animated kinds come first, then the archive item, then higher counts, then lower
            // enum values; with 2 animated GIFs, 4 archives, 10 JPEGs and 3 PNGs the order is
            // animated GIF, archives, JPEG, PNG.
            stats.Sort(delegate(FolderStatItem a, FolderStatItem b)
            {
                if (a.IsAnimated != b.IsAnimated)
                {
                    return a.IsAnimated ? -1 : 1;
                }

                bool aArchive = a.MediaKind == FolderMediaKind.Archive;
                bool bArchive = b.MediaKind == FolderMediaKind.Archive;
                if (aArchive != bArchive)
                {
                    return aArchive ? -1 : 1;
                }

                int countCmp = b.Count.CompareTo(a.Count);
                if (countCmp != 0)
                {
                    return countCmp;
                }

                return ((int)a.MediaKind).CompareTo((int)b.MediaKind);
            });

            return new FolderSummaryResult(stats, folderCount, archiveCount, imageCount);
        }

        private static bool IsAnimatedKind(FolderMediaKind kind)
        {
            return kind == FolderMediaKind.AnimatedWebp || kind == FolderMediaKind.AnimatedGif || kind == FolderMediaKind.AnimatedPng;
        }

        /// <summary>
        /// Any kind not listed, including Other, gets the default label.
        /// </summary>
        private static string GetLabelForKind(FolderMediaKind kind)
        {
            switch (kind)
            {
                case FolderMediaKind.Png:
                    return "PNG";
                case FolderMediaKind.Webp:
                    return "WEBP";
                case FolderMediaKind.Jpeg:
                    return "JPG";
                case FolderMediaKind.Gif:
                    return "GIF";
                case FolderMediaKind.AnimatedWebp:
                    return "WEBP動画";
                case FolderMediaKind.AnimatedGif:
                    return "GIF動画";
                case FolderMediaKind.AnimatedPng:
                    return "PNG動画";
                default:
                    return "その他";
            }
        }

        /// <summary>
        /// Chooses by extension, ignoring case; only WebP, PNG and GIF files are opened to test for
        /// animation, and every other supported extension becomes Other.
        /// </summary>
        private static FolderMediaKind DetectMediaKind(string filePath)
        {
            string ext = Path.GetExtension(filePath) ?? string.Empty;
            if (string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase))
            {
                return IsAnimatedWebP(filePath) ? FolderMediaKind.AnimatedWebp : FolderMediaKind.Webp;
            }

            if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
            {
                return IsAnimatedPng(filePath) ? FolderMediaKind.AnimatedPng : FolderMediaKind.Png;
            }

            if (string.Equals(ext, ".gif", StringComparison.OrdinalIgnoreCase))
            {
                return IsAnimatedGif(filePath) ? FolderMediaKind.AnimatedGif : FolderMediaKind.Gif;
            }

            if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                return FolderMediaKind.Jpeg;
            }

            return FolderMediaKind.Other;
        }

        /// <summary>
        /// Requires the RIFF and WEBP tags in the 12-byte header, then walks chunks until one
        /// settles the question. Returns false on any read error, a bad chunk size or after 32
        /// chunks.
        /// </summary>
        public static bool IsAnimatedWebP(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Shorter than the 12-byte header plus an 8-byte chunk header and one flags
                    // byte, 21 in all, cannot hold the flags this method reads.
                    if (fs.Length < 21)
                    {
                        return false;
                    }

                    byte[] header = br.ReadBytes(12);
                    string riff = Encoding.ASCII.GetString(header, 0, 4);
                    string webp = Encoding.ASCII.GetString(header, 8, 4);
                    if (riff != "RIFF" || webp != "WEBP")
                    {
                        return false;
                    }

                    int guard = 0;
                    while (fs.Position + 8 <= fs.Length && guard < 32)
                    {
                        guard++;
                        string chunkType = Encoding.ASCII.GetString(br.ReadBytes(4));
                        int chunkSize = br.ReadInt32();
                        // A negative size, or one that runs past the end of the file, stops the
                        // walk.
                        if (chunkSize < 0 || fs.Position + chunkSize > fs.Length)
                        {
                            break;
                        }

                        // In the WebP format the extended-header chunk starts with feature flags,
                        // and bit 0x02 marks animation.
                        if (chunkType == "VP8X")
                        {
                            if (chunkSize >= 1)
                            {
                                byte flags = br.ReadByte();
                                return (flags & 0x02) != 0;
                            }
                            return false;
                        }

                        // A plain lossy or lossless image chunk reached first means the file has
                        // no extended header, so it is treated as a still image.
                        if (chunkType == "VP8 " || chunkType == "VP8L")
                        {
                            return false;
                        }

                        // Chunk payloads are padded to an even length, so an odd size skips one
                        // extra byte, e.g. size 9 skips 10.
                        fs.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
                    }
                }
            }
            catch
            {
                // best-effort only
            }

            return false;
        }

        /// <summary>
        /// Walks the chunks after the 8-byte signature: an acTL chunk before the first IDAT marks
        /// an animated PNG, and reaching IDAT or IEND first means a still image. Stops after 64
        /// chunks or on a truncated file.
        /// </summary>
        public static bool IsAnimatedPng(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    byte[] sig = br.ReadBytes(8);
                    // Only the first four signature bytes are compared; the other four are read
                    // but not checked.
                    if (sig.Length < 8 || sig[0] != 0x89 || sig[1] != 0x50 || sig[2] != 0x4E || sig[3] != 0x47)
                    {
                        return false;
                    }

                    int guard = 0;
                    while (fs.Position + 8 <= fs.Length && guard < 64)
                    {
                        guard++;
                        byte[] lenBuf = br.ReadBytes(4);
                        if (lenBuf.Length < 4)
                        {
                            break;
                        }

                        // Chunk lengths are stored big-endian, so the bytes are assembled by hand
                        // instead of with BinaryReader, which reads little-endian.
                        uint len = ((uint)lenBuf[0] << 24) | ((uint)lenBuf[1] << 16) | ((uint)lenBuf[2] << 8) | lenBuf[3];
                        string type = Encoding.ASCII.GetString(br.ReadBytes(4));
                        if (type == "acTL")
                        {
                            return true;
                        }

                        if (type == "IDAT" || type == "IEND")
                        {
                            return false;
                        }

                        // Skips the payload plus the 4-byte CRC that follows every chunk.
                        long next = fs.Position + len + 4;
                        if (next > fs.Length)
                        {
                            break;
                        }

                        fs.Position = next;
                    }
                }
            }
            catch
            {
                // best-effort only
            }

            return false;
        }

        /// <summary>
        /// Walks GIF blocks and returns true as soon as a second image descriptor appears;
        /// extension blocks are skipped. A single frame, a bad signature, a truncated file or more
        /// than 256 blocks gives false.
        /// </summary>
        public static bool IsAnimatedGif(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Needs at least the 13-byte header plus one more byte.
                    if (fs.Length < 14)
                    {
                        return false;
                    }

                    byte[] header = new byte[13];
                    if (fs.Read(header, 0, 13) < 13)
                    {
                        return false;
                    }

                    string sig = Encoding.ASCII.GetString(header, 0, 6);
                    if (sig != "GIF87a" && sig != "GIF89a")
                    {
                        return false;
                    }

                    // In the screen descriptor's packed byte the top bit says a global color table
                    // follows, and the low three bits n give 2^(n+1) entries of 3 bytes, e.g. n =
                    // 7 gives 3 × 256 = 768 bytes.
                    byte packed = header[10];
                    if ((packed & 0x80) != 0)
                    {
                        int gctSize = 3 * (1 << ((packed & 0x07) + 1));
                        if (fs.Position + gctSize > fs.Length)
                        {
                            return false;
                        }

                        fs.Seek(gctSize, SeekOrigin.Current);
                    }

                    int frameCount = 0;
                    int guard = 0;
                    while (fs.Position < fs.Length && guard < 256)
                    {
                        guard++;
                        int intro = fs.ReadByte();
                        // A failed read or the GIF trailer byte ends the walk.
                        if (intro < 0 || intro == 0x3B)
                        {
                            break;
                        }

                        // Extension block: its label byte is read and its data sub-blocks are
                        // skipped unexamined.
                        if (intro == 0x21)
                        {
                            int label = fs.ReadByte();
                            if (label < 0)
                            {
                                break;
                            }

                            if (!SkipGifSubBlocks(fs))
                            {
                                break;
                            }

                            continue;
                        }

                        // Any other byte means the stream is not at a block boundary, so the walk
                        // stops.
                        if (intro != 0x2C)
                        {
                            break;
                        }

                        // Counted before the descriptor is read, so a second frame is detected
                        // without parsing it.
                        frameCount++;
                        if (frameCount >= 2)
                        {
                            return true;
                        }

                        // The rest of the image descriptor, whose last byte flags and sizes a
                        // local color table the same way as the global one.
                        byte[] imgDesc = new byte[9];
                        if (fs.Read(imgDesc, 0, 9) < 9)
                        {
                            break;
                        }

                        byte imgPacked = imgDesc[8];
                        if ((imgPacked & 0x80) != 0)
                        {
                            int lctSize = 3 * (1 << ((imgPacked & 0x07) + 1));
                            if (fs.Position + lctSize > fs.Length)
                            {
                                break;
                            }

                            fs.Seek(lctSize, SeekOrigin.Current);
                        }

                        // The LZW minimum code size byte comes before the image data sub-blocks.
                        int minCode = fs.ReadByte();
                        if (minCode < 0)
                        {
                            break;
                        }

                        if (!SkipGifSubBlocks(fs))
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
                // best-effort only
            }

            return false;
        }

        /// <summary>
        /// Skips length-prefixed sub-blocks up to and including the zero-length terminator. Returns
        /// true when the terminator is reached, false when the file ends first or a block would run
        /// past its end.
        /// </summary>
        private static bool SkipGifSubBlocks(FileStream fs)
        {
            while (fs.Position < fs.Length)
            {
                int blockSize = fs.ReadByte();
                if (blockSize < 0)
                {
                    return false;
                }

                if (blockSize == 0)
                {
                    return true;
                }

                if (fs.Position + blockSize > fs.Length)
                {
                    return false;
                }

                fs.Seek(blockSize, SeekOrigin.Current);
            }

            return false;
        }

        /// <summary>
        /// Sets the flag and wakes the worker but does not wait for it to exit; an analysis in
        /// progress finishes but its result is dropped and no event is raised. Repeated calls do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _cache.Clear();
                _inProgress.Clear();
            }

            _workSignal.Set();
        }
    }
}

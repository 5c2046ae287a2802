/*
 * Keeps decoded preview bitmaps keyed by index into a file list, filled by one background thread
 * that repeatedly picks the missing index nearest the visible range, decodes it outside the lock
 * and stores it under the lock. UI-side calls set the file list, size bucket, visible range and
 * limits, and wake the worker through _workSignal. Reset and bucket changes bump a generation
 * number and clear everything, so results decoded under an older generation are thrown away.
 * Animated images are composited with SkiaSharp, sampled, converted to GDI+ bitmaps and stepped by
 * AdvanceVisibleAnimations. All shared state is guarded by _sync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using Miruka.Models;
using SkiaSharp;

namespace Miruka.Services
{
    /// <summary>
    /// サムネイルのキャッシュと先読みを行うサービス。
    /// アニメーション画像は最大 60 コマに間引いてフレーム展開し、15ms 未満の表示時間は 100ms に補正する。
    /// </summary>
    public sealed class ThumbnailCacheService : IDisposable
    {
        /// <summary>
        /// Caps the number of cached entries; WorkerLoop also reuses it as its idle wait, so an
        /// unsignalled worker rechecks every 200 ms.
        /// </summary>
        private const int MaxCachedCount = 200;
        /// <summary>
        /// Frames are sampled with step ceil(total / 60), and the last frame is also kept; 150
        /// frames gives step 3, so frames 0, 3, ..., 147 plus 149 are kept, 51 in all.
        /// </summary>
        private const int MaxAnimFramesPerThumb = 60;
        /// <summary>
        /// Animated previews are decoded with their longest side at most 400 px, even when the
        /// bucket is 512 or larger.
        /// </summary>
        private const int MaxAnimThumbPixelSize = 400;
        /// <summary>
        /// Replaces frame durations below 15 ms, so a frame stored as 0 or 10 ms plays for 100 ms.
        /// </summary>
        private const int DefaultFrameDurationMs = 100;

        /// <summary>
        /// Owns its GDI+ frames and disposes them with itself; TotalBytes is width * height * 4
        /// summed over frames and feeds the cache's memory total. Static entries leave DurationsMs
        /// null, which is never read because IsAnimated is false for them.
        /// </summary>
        private sealed class ThumbnailEntry : IDisposable
        {
            public Bitmap[] Frames;
            public int[] DurationsMs;
            /// <summary>
            /// Advanced only by AdvanceVisibleAnimations while _sync is held.
            /// </summary>
            public int CurrentFrame;
            /// <summary>
            /// DateTime.MinValue means playback has not started; the first visible tick only
            /// schedules the first change.
            /// </summary>
            public DateTime NextFrameUtc;
            public long TotalBytes;

            /// <summary>
            /// An animated decode that produced a single frame is treated as static here.
            /// </summary>
            public bool IsAnimated { get { return Frames != null && Frames.Length > 1; } }

            public Bitmap GetCurrentBitmap()
            {
                if (Frames == null || Frames.Length == 0) return null;
                // An out-of-range cursor falls back to the first frame instead of throwing.
                if (CurrentFrame < 0 || CurrentFrame >= Frames.Length) return Frames[0];
                return Frames[CurrentFrame];
            }

            /// <summary>
            /// Each slot is nulled after disposal, so a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Frames != null)
                {
                    for (int i = 0; i < Frames.Length; i++)
                    {
                        if (Frames[i] != null) { Frames[i].Dispose(); Frames[i] = null; }
                    }
                    Frames = null;
                }
                DurationsMs = null;
            }
        }

        /// <summary>
        /// Every field below that changes after construction is read and written only while holding
        /// this lock, by both the UI thread and the worker.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<int, ThumbnailEntry> _cache = new Dictionary<int, ThumbnailEntry>();
        /// <summary>
        /// Indices whose decode returned null; PickNextIndexLocked skips them until the next clear,
        /// so a broken file is not retried.
        /// </summary>
        private readonly HashSet<int> _failedIndices = new HashSet<int>();
        /// <summary>
        /// Indices claimed by the worker but not yet stored, so the same index is never picked
        /// twice at once.
        /// </summary>
        private readonly HashSet<int> _inProgress = new HashSet<int>();
        /// <summary>
        /// Auto-reset, so one Set wakes one wait; settings changes signal it to skip the 200 ms
        /// idle wait.
        /// </summary>
        private readonly AutoResetEvent _workSignal = new AutoResetEvent(false);
        private List<string> _files = new List<string>();

        /// <summary>
        /// Default 512 MB; replaced by SetMemoryLimitMB.
        /// </summary>
        private long _maxMemoryBytes = AppSettings.DefaultCacheMemoryMB * 1024L * 1024L;
        private long _totalMemoryBytes;
        /// <summary>
        /// Snapshotted by the worker before decoding and compared again before storing; it is also
        /// passed out in ThumbnailReady.
        /// </summary>
        private int _generation;
        private int _bucketSize = 256;
        /// <summary>
        /// Number of indices preloaded on each side of the visible range; UpdatePriorityRange keeps
        /// it at least 4.
        /// </summary>
        private int _preloadLimit = 12;
        /// <summary>
        /// Zero disables both decoding of animation frames and their playback.
        /// </summary>
        private int _maxAnimConcurrent = AppSettings.DefaultThumbnailAnimConcurrent;
        private int _zipMaxSubfolderDepth = AppSettings.DefaultSubfolderDepth;
        /// <summary>可視範囲（表示されている先頭行 idx〜末尾行の範囲）。</summary>
        private int _visibleStart;
        /// <summary>
        /// Inclusive end; not clamped to the file count here, PickNextIndexLocked and
        /// AdvanceVisibleAnimations clamp it.
        /// </summary>
        private int _visibleEnd;
        private bool _disposed;
        private readonly Thread _workerThread;

        /// <summary>
        /// Raised on the worker thread after the lock is released, so handlers must marshal to the
        /// UI thread themselves.
        /// </summary>
        public event EventHandler<ThumbnailReadyEventArgs> ThumbnailReady;

        /// <summary>
        /// The worker starts at once and idles while the file list is empty.
        /// </summary>
        public ThumbnailCacheService()
        {
            _workerThread = new Thread(WorkerLoop);
            _workerThread.IsBackground = true;
            _workerThread.Name = "MirukaThumbnailWorker";
            _workerThread.Start();
        }

        /// <summary>
        /// Lets callers compare the generation carried by ThumbnailReady and drop stale
        /// notifications.
        /// </summary>
        public int CurrentGeneration
        {
            get { lock (_sync) { return _generation; } }
        }

        /// <summary>
        /// サムネイル表示サイズに応じたバケットサイズ (256/512/1024/2000) を返す。
        /// </summary>
        public static int GetBucketSize(int requestedSize)
        {
            // Example: 300 maps to 512 and 1500 to 2000, so any size change inside one bucket
            // keeps the cache.
            if (requestedSize <= 256) return 256;
            if (requestedSize <= 512) return 512;
            if (requestedSize <= 1024) return 1024;
            return 2000;
        }

        /// <summary>
        /// フォルダ切替など全体リセット。世代番号を進める。
        /// </summary>
        public void Reset(List<string> files, int thumbSize)
        {
            lock (_sync)
            {
                // The generation is bumped before clearing so a decode already in flight fails the
                // generation check and is disposed.
                _generation++;
                ClearCacheLocked();
                // The list is copied, so later changes by the caller cannot shift indices under
                // the worker.
                _files = files != null ? new List<string>(files) : new List<string>();
                _bucketSize = GetBucketSize(thumbSize);
                // Priority falls back to index 0 until the next UpdatePriorityRange call.
                _visibleStart = 0;
                _visibleEnd = 0;
            }
            _workSignal.Set();
        }

        /// <summary>
        /// サムネイルサイズ変更時。バケットが変わる場合のみ世代を進め、キャッシュを全破棄する。
        /// </summary>
        public void UpdateThumbnailSize(int thumbSize)
        {
            int newBucket = GetBucketSize(thumbSize);
            lock (_sync)
            {
                // Same bucket returns without touching the cache; for example 200 to 250 both stay
                // at 256.
                if (_bucketSize == newBucket) return;
                _generation++;
                ClearCacheLocked();
                _bucketSize = newBucket;
            }
            _workSignal.Set();
        }

        /// <summary>
        /// 先頭行と末尾行のインデックスを受け取り、そこから前後 preloadLimit 行分を先読み対象にする（優先度算出用）。
        /// </summary>
        public void UpdatePriorityRange(int visibleStart, int visibleEnd, int preloadLimit)
        {
            lock (_sync)
            {
                // Example: (10, 5, 2) becomes range 10..10 with preload 4; a negative start
                // becomes 0.
                _visibleStart = Math.Max(0, visibleStart);
                _visibleEnd = Math.Max(_visibleStart, visibleEnd);
                _preloadLimit = Math.Max(4, preloadLimit);
            }
            _workSignal.Set();
        }

        public void SetMemoryLimitMB(int limitMB)
        {
            // The requested value is clamped by AppSettings before use.
            int clamped = AppSettings.ClampCacheMemoryMB(limitMB);
            lock (_sync)
            {
                _maxMemoryBytes = clamped * 1024L * 1024L;
                // Lowering the limit evicts right away instead of waiting for the next insert.
                EvictFarthestIfNeededLocked();
            }
            _workSignal.Set();
        }

        public void SetMaxAnimConcurrent(int maxConcurrent)
        {
            int clamped = AppSettings.ClampThumbnailAnimConcurrent(maxConcurrent);
            lock (_sync)
            {
                // Existing animated entries keep their frames; with 0 they simply stop advancing,
                // and new decodes become static.
                _maxAnimConcurrent = clamped;
            }
        }

        /// <summary>zip 内で先頭画像を探すサブフォルダの最大深さを設定する。</summary>
        public void SetZipMaxSubfolderDepth(int maxDepth)
        {
            int clamped = AppSettings.ClampSubfolderDepth(maxDepth);
            lock (_sync)
            {
                // Read by the worker at the start of each cycle, so it affects only later decodes.
                _zipMaxSubfolderDepth = clamped;
            }
        }

        /// <summary>
        /// UI スレッドから呼ばれる。現在取得済みのビットマップを返す（未到着は null）。
        /// ここではデコードやアニメーション進行を一切行わない。
        /// </summary>
        public Bitmap TryGetThumbnail(int index)
        {
            // The returned bitmap stays owned by the cache and can be disposed by a later eviction
            // or reset; DrawThumbnail keeps the lock for the whole use instead.
            lock (_sync)
            {
                ThumbnailEntry entry;
                if (_cache.TryGetValue(index, out entry) && entry != null)
                {
                    return entry.GetCurrentBitmap();
                }
                return null;
            }
        }

        /// <summary>
        /// キャッシュ済みのビットマップを描画用コールバックに渡す。
        /// lock スコープ内で呼ぶため、コールバック内での DrawImage 等と
        /// ワーカー側の Dispose 競合を防ぐ。
        /// </summary>
        public void DrawThumbnail(int index, Action<Bitmap> drawCallback)
        {
            if (drawCallback == null) return;
            lock (_sync)
            {
                ThumbnailEntry entry;
                if (_cache.TryGetValue(index, out entry) && entry != null)
                {
                    Bitmap bmp = entry.GetCurrentBitmap();
                    if (bmp != null)
                    {
                        // The callback runs while _sync is held, so the worker's store and
                        // eviction wait until it returns.
                        drawCallback(bmp);
                    }
                }
            }
        }

        /// <summary>
        /// 可視範囲内にあるアニメーションのフレームを進行させる。
        /// フレームが変わったものがあれば true を返す。
        /// </summary>
        public bool AdvanceVisibleAnimations()
        {
            lock (_sync)
            {
                // Returns false without work when disposed, when animation is disabled or when
                // there are no files.
                if (_disposed || _maxAnimConcurrent <= 0 || _files.Count == 0) return false;

                DateTime now = DateTime.UtcNow;
                bool changed = false;
                int start = Math.Max(0, _visibleStart);
                // Clamps the stored range to the file list, for example end 50 with 30 files
                // becomes 29.
                int end = Math.Min(_files.Count - 1, _visibleEnd);
                int advancedCount = 0;
                for (int i = start; i <= end; i++)
                {
                    ThumbnailEntry entry;
                    if (!_cache.TryGetValue(i, out entry) || entry == null || !entry.IsAnimated) continue;

                    // 同時に進行させるアニメーション数に上限を設ける
                    if (advancedCount >= _maxAnimConcurrent) break;
                    advancedCount++;

                    // Example with durations [100, 200]: the first tick at t=0 schedules t=100,
                    // and a tick at t>=100 shows frame 1 and schedules t+200.
                    if (entry.NextFrameUtc == DateTime.MinValue)
                    {
                        int dur = entry.DurationsMs[entry.CurrentFrame];
                        entry.NextFrameUtc = now.AddMilliseconds(dur);
                    }
                    else if (now >= entry.NextFrameUtc)
                    {
                        // The next deadline is measured from this tick, so at most one frame
                        // advances per call and lost time is not made up.
                        entry.CurrentFrame = (entry.CurrentFrame + 1) % entry.Frames.Length;
                        int dur = entry.DurationsMs[entry.CurrentFrame];
                        entry.NextFrameUtc = now.AddMilliseconds(dur);
                        changed = true;
                    }
                }
                return changed;
            }
        }

        /// <summary>
        /// Caller must hold _sync; besides disposing bitmaps it zeroes the byte total and forgets
        /// failures and claims, so every index becomes eligible again.
        /// </summary>
        private void ClearCacheLocked()
        {
            foreach (KeyValuePair<int, ThumbnailEntry> kv in _cache)
            {
                if (kv.Value != null) kv.Value.Dispose();
            }
            _cache.Clear();
            _totalMemoryBytes = 0;
            _failedIndices.Clear();
            _inProgress.Clear();
        }

        /// <summary>
        /// ワーカースレッド本体。_sync のロック保持時間を最小化する3段階のサイクル:
        /// (1) ロック内で現在の世代・デコード対象パスを確定し _inProgress に登録
        /// (2) ロックを解放した状態で重いデコード (CreateCodec〜フレーム展開) を実行
        /// (3) ロック内でキャッシュへ登録（UI スレッドのブロック時間を短くする）
        /// </summary>
        private void WorkerLoop()
        {
            while (true)
            {
                int index = -1;
                string path = null;
                int decodeBucket = 256;
                bool allowAnim = true;
                int zipMaxDepth = AppSettings.DefaultSubfolderDepth;
                int generation;

                // Phase one: under the lock, snapshot the generation and settings and claim an
                // index.
                lock (_sync)
                {
                    // Disposal ends the thread at the next cycle.
                    if (_disposed) break;

                    generation = _generation;
                    zipMaxDepth = _zipMaxSubfolderDepth;
                    index = PickNextIndexLocked();
                    if (index >= 0 && index < _files.Count)
                    {
                        path = _files[index];
                        decodeBucket = _bucketSize;
                        allowAnim = _maxAnimConcurrent > 0;
                        _inProgress.Add(index);
                    }
                }

                // Nothing to do: waits for a signal or 200 ms, then looks again.
                if (index < 0 || string.IsNullOrEmpty(path))
                {
                    _workSignal.WaitOne(MaxCachedCount);
                    continue;
                }

                // Decoding runs without the lock, using only the local copies, so settings changed
                // mid-decode do not affect this result.
                ThumbnailEntry entry = DecodeThumbnailEntry(path, decodeBucket, allowAnim, zipMaxDepth);
                bool raiseReady = false;

                lock (_sync)
                {
                    // The claim is always released, whatever the outcome.
                    _inProgress.Remove(index);

                    // A result from an older generation or after disposal is disposed instead of
                    // stored.
                    if (!_disposed && generation == _generation)
                    {
                        if (entry != null)
                        {
                            // An index already filled keeps its existing entry and the new one is
                            // disposed.
                            if (!_cache.ContainsKey(index))
                            {
                                _cache[index] = entry;
                                _totalMemoryBytes += entry.TotalBytes;
                                // Eviction runs right after the byte total grows, keeping both
                                // limits enforced at every insert.
                                EvictFarthestIfNeededLocked();
                                raiseReady = true;
                            }
                            else
                            {
                                // 既に同じ位置のエントリが存在する場合は捨てる
                                entry.Dispose();
                            }
                        }
                        else
                        {
                            // A null result marks the index failed until the next clear.
                            _failedIndices.Add(index);
                        }
                    }
                    else if (entry != null)
                    {
                        entry.Dispose();
                    }
                }

                if (raiseReady)
                {
                    // The handler is copied to a local and invoked outside the lock.
                    EventHandler<ThumbnailReadyEventArgs> handler = ThumbnailReady;
                    if (handler != null)
                    {
                        handler(this, new ThumbnailReadyEventArgs(generation, index));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first missing index in the visible range in ascending order, then alternates
        /// after and before by growing offset; for visible 10..14 with preload 4 the order is
        /// 10..14, 15, 9, 16, 8, 17, 7, 18, 6, then -1.
        /// </summary>
        private int PickNextIndexLocked()
        {
            int count = _files.Count;
            if (count == 0) return -1;

            // Clamps the visible range into the list, keeping end at or above start.
            int vStart = Math.Max(0, Math.Min(_visibleStart, count - 1));
            int vEnd = Math.Max(vStart, Math.Min(_visibleEnd, count - 1));

            for (int i = vStart; i <= vEnd; i++)
            {
                // Empty paths are never decoded.
                if (string.IsNullOrEmpty(_files[i])) continue;
                if (_cache.ContainsKey(i) || _failedIndices.Contains(i) || _inProgress.Contains(i)) continue;
                return i;
            }

            int start = Math.Max(0, vStart - _preloadLimit);
            int end = Math.Min(count - 1, vEnd + _preloadLimit);
            for (int offset = 1; offset <= _preloadLimit; offset++)
            {
                int after = vEnd + offset;
                if (after <= end && !string.IsNullOrEmpty(_files[after]) &&
                    !_cache.ContainsKey(after) && !_failedIndices.Contains(after) && !_inProgress.Contains(after))
                {
                    return after;
                }
                int before = vStart - offset;
                if (before >= start && !string.IsNullOrEmpty(_files[before]) &&
                    !_cache.ContainsKey(before) && !_failedIndices.Contains(before) && !_inProgress.Contains(before))
                {
                    return before;
                }
            }

            return -1;
        }

        private void EvictFarthestIfNeededLocked()
        {
            // Runs while over 200 entries, or over the byte limit with more than one entry, so a
            // single oversized entry is kept.
            while (_cache.Count > MaxCachedCount || (_cache.Count > 1 && _totalMemoryBytes > _maxMemoryBytes))
            {
                // Example: visible 10..20 gives center 15; key 3 is 12 away and key 30 is 15 away,
                // so 30 goes first. Ties keep whichever key the dictionary enumerates first.
                int center = (_visibleStart + _visibleEnd) / 2;
                int farKey = -1;
                int farDist = -1;
                foreach (KeyValuePair<int, ThumbnailEntry> kv in _cache)
                {
                    int d = Math.Abs(kv.Key - center);
                    if (d > farDist)
                    {
                        farDist = d;
                        farKey = kv.Key;
                    }
                }

                if (farKey < 0) return;

                ThumbnailEntry removed;
                if (_cache.TryGetValue(farKey, out removed))
                {
                    _cache.Remove(farKey);
                    if (removed != null)
                    {
                        _totalMemoryBytes -= removed.TotalBytes;
                        // The total is kept from going below zero.
                        if (_totalMemoryBytes < 0) _totalMemoryBytes = 0;
                        removed.Dispose();
                    }
                }
            }
        }

        // ---------------------------------------------------------------------
        // デコード
        // ---------------------------------------------------------------------

        private static SKCodec CreateCodec(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;
            // Entries inside archives are read into memory by ZipArchiveService and handed to Skia
            // as a copied buffer.
            if (ZipArchiveService.IsVirtualPath(filePath))
            {
                byte[] bytes = ZipArchiveService.ReadEntryBytes(filePath);
                if (bytes == null || bytes.Length == 0) return null;
                using (SKData data = SKData.CreateCopy(bytes))
                {
                    return SKCodec.Create(data);
                }
            }
            // A missing file returns null, which the worker records as failed.
            if (!System.IO.File.Exists(filePath)) return null;
            return SKCodec.Create(filePath);
        }

        private static ThumbnailEntry DecodeThumbnailEntry(string filePath, int maxSize, bool allowAnim, int zipMaxDepth)
        {
            if (string.IsNullOrEmpty(filePath)) return null;

            // An archive's preview comes from its first image by name, searching subfolders up to
            // zipMaxDepth.
            if (ZipArchiveService.IsArchiveFile(filePath))
            {
                filePath = ZipArchiveService.TryGetFirstImageVirtualPath(
                    filePath, ImageSortOrder.NameAsc, zipMaxDepth);
                if (string.IsNullOrEmpty(filePath)) return null;
            }

            // Any exception during decoding yields null, so the index is marked failed rather than
            // stopping the worker.
            try
            {
                using (SKCodec codec = CreateCodec(filePath))
                {
                    if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;

                    int origW = codec.Info.Width;
                    int origH = codec.Info.Height;
                    SKCodecFrameInfo[] frameInfos = codec.FrameInfo ?? new SKCodecFrameInfo[0];
                    // Multi-frame images decode as a still of their first frame when animation is
                    // disabled.
                    bool isAnim = allowAnim && frameInfos.Length > 1;

                    int decodeMax = isAnim ? Math.Min(maxSize, MaxAnimThumbPixelSize) : maxSize;
                    // Fits the longest side into decodeMax; 3000x2000 with bucket 256 gives scale
                    // 0.0853 and a 256x171 target.
                    float scale = Math.Min(decodeMax / (float)origW, decodeMax / (float)origH);
                    // Smaller images keep their size, so 100x80 stays 100x80.
                    if (scale > 1f) scale = 1f; // 拡大はしない
                    int targetW = Math.Max(1, (int)Math.Round(origW * scale));
                    int targetH = Math.Max(1, (int)Math.Round(origH * scale));

                    if (!isAnim)
                    {
                        Bitmap bmp = DecodeStaticThumbnail(codec, origW, origH, targetW, targetH);
                        if (bmp == null) return null;
                        return new ThumbnailEntry
                        {
                            Frames = new[] { bmp },
                            TotalBytes = (long)bmp.Width * bmp.Height * 4
                        };
                    }

                    return DecodeAnimatedThumbnails(codec, frameInfos, origW, origH, targetW, targetH);
                }
            }
            catch
            {
                // 破損ファイル・未対応フォーマット等はスキップ
                return null;
            }
        }

        private static Bitmap DecodeStaticThumbnail(SKCodec codec, int origW, int origH, int targetW, int targetH)
        {
            // The larger ratio is passed to the codec, which may decode at a supported reduced
            // size; the exact target is then produced by Resize.
            float scale = Math.Max(targetW / (float)origW, targetH / (float)origH);
            SKSizeI sampled = codec.GetScaledDimensions(scale);
            SKImageInfo sampledInfo = new SKImageInfo(Math.Max(1, sampled.Width), Math.Max(1, sampled.Height), SKColorType.Bgra8888, SKAlphaType.Premul);
            using (SKBitmap sampledBmp = new SKBitmap(sampledInfo))
            {
                SKCodecResult res = codec.GetPixels(sampledInfo, sampledBmp.GetPixels());
                // Partially decoded input still yields a preview.
                if (res != SKCodecResult.Success && res != SKCodecResult.IncompleteInput)
                {
                    return null;
                }

                SKImageInfo finalInfo = new SKImageInfo(targetW, targetH, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (SKBitmap finalBmp = sampledBmp.Resize(finalInfo, SKFilterQuality.Medium))
                {
                    // If Resize returns null, the sampled bitmap is converted at its own size.
                    return SkBitmapToGdiBitmap(finalBmp ?? sampledBmp);
                }
            }
        }

        /// <summary>
        /// 合成バッファを保持しながら
        /// FrameInfo.RequiredFrame / DisposalMethod に従ってフレームを順に描画する。
        /// </summary>
        private static ThumbnailEntry DecodeAnimatedThumbnails(
            SKCodec codec, SKCodecFrameInfo[] frameInfos, int origW, int origH, int targetW, int targetH)
        {
            int total = frameInfos.Length;
            // Example: 150 frames give step ceil(2.5) = 3.
            int sampleStep = Math.Max(1, (int)Math.Ceiling(total / (double)MaxAnimFramesPerThumb));

            SKImageInfo fullInfo = new SKImageInfo(origW, origH, SKColorType.Bgra8888, SKAlphaType.Premul);
            SKImageInfo targetInfo = new SKImageInfo(targetW, targetH, SKColorType.Bgra8888, SKAlphaType.Premul);

            List<Bitmap> frames = new List<Bitmap>();
            List<int> durations = new List<int>();
            long totalBytes = 0;

            // Frames are composited at full size and only downscaled when a frame is kept.
            using (SKBitmap composite = new SKBitmap(fullInfo))
            {
                // Frame whose picture the composite holds; -1 after a failed decode, so the next
                // frame is rebuilt from the frames it requires.
                int compositeFrame = -1;
                // Collects the durations of skipped frames so the sampled animation keeps its
                // total length; with step 3 and 100 ms frames, frame 0 gets 100 ms and frame 3
                // gets 300 ms.
                int pendingDuration = 0;

                for (int i = 0; i < total; i++)
                {
                    SKCodecFrameInfo fi = frameInfos[i];

                    // Skia applies the earlier frames' disposal while it decodes into the
                    // composite, as SkiaImageDocument does for pages.
                    SKCodecOptions options = SkiaImageDocument.PrepareFrameDecode(frameInfos, i, compositeFrame, composite);
                    SKCodecResult result = codec.GetPixels(fullInfo, composite.GetPixels(), options);
                    // A failed decode still counts its duration, and a kept frame is still
                    // emitted.
                    compositeFrame = (result == SKCodecResult.Success || result == SKCodecResult.IncompleteInput) ? i : -1;

                    int duration = fi.Duration;
                    bool valid = duration >= 15;
                    int effectiveDuration = valid ? duration : DefaultFrameDurationMs;
                    pendingDuration += effectiveDuration;

                    // Frames on the sampling step are kept, and the final frame is kept so the
                    // last picture is not lost.
                    bool isKeyFrame = (i % sampleStep == 0) || (i == total - 1);
                    if (isKeyFrame)
                    {
                        // If Resize returns null the full-size composite is converted instead.
                        using (SKBitmap resized = composite.Resize(targetInfo, SKFilterQuality.Low))
                        {
                            SKBitmap final = resized ?? composite;
                            Bitmap gdi = SkBitmapToGdiBitmap(final);
                            // When conversion fails, the pending duration carries over to the
                            // next kept frame.
                            if (gdi != null)
                            {
                                frames.Add(gdi);
                                durations.Add(pendingDuration);
                                totalBytes += (long)gdi.Width * gdi.Height * 4;
                                pendingDuration = 0;
                            }
                        }
                    }
                }
            }

            // No kept frames means null, which marks the index failed.
            if (frames.Count == 0) return null;

            return new ThumbnailEntry
            {
                Frames = frames.ToArray(),
                DurationsMs = durations.ToArray(),
                CurrentFrame = 0,
                NextFrameUtc = DateTime.MinValue,
                TotalBytes = totalBytes
            };
        }

        /// <summary>
        /// Both sides use premultiplied 32-bit BGRA, so ReadPixels copies straight into the locked
        /// GDI+ buffer using its stride.
        /// </summary>
        private static Bitmap SkBitmapToGdiBitmap(SKBitmap skBmp)
        {
            if (skBmp == null || skBmp.Width <= 0 || skBmp.Height <= 0) return null;

            int w = skBmp.Width;
            int h = skBmp.Height;

            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                SKImageInfo info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (SKPixmap pixmap = skBmp.PeekPixels())
                {
                    if (pixmap != null)
                    {
                        pixmap.ReadPixels(info, data.Scan0, data.Stride, 0, 0);
                    }
                }
            }
            finally
            {
                // Unlocked in finally so the bitmap stays usable even if the copy throws.
                bmp.UnlockBits(data);
            }

            return bmp;
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // A second call returns early; the flag stops the worker and makes late results be
                // disposed.
                if (_disposed) return;
                _disposed = true;
                ClearCacheLocked();
            }
            // Wakes a waiting worker so it sees the flag without the 200 ms wait.
            _workSignal.Set();
        }
    }

    /// <summary>zip アーカイブ内のエントリ情報。</summary>
    public sealed class ZipEntryInfo
    {
        /// <summary>
        /// The path strings are never null, because the constructor stores empty strings instead.
        /// </summary>
        public string ArchivePath
        {
            get;
            private set;
        }

        public string EntryFullName
        {
            get;
            private set;
        }

        public string FileName
        {
            get;
            private set;
        }

        public long Length
        {
            get;
            private set;
        }

        public long CompressedLength
        {
            get;
            private set;
        }

        public DateTime LastWriteTime
        {
            get;
            private set;
        }

        public ZipEntryInfo(string archivePath, string entryFullName, string fileName, long length, long compressedLength, DateTime lastWriteTime)
        {
            // Null strings become empty; sizes and the write time are stored as given.
            ArchivePath = archivePath ?? string.Empty;
            EntryFullName = entryFullName ?? string.Empty;
            FileName = fileName ?? string.Empty;
            Length = length;
            CompressedLength = compressedLength;
            LastWriteTime = lastWriteTime;
        }
    }
}

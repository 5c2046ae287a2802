/*
 * Preloads page images on one background thread and hands the decoded documents to the UI thread.
 * Callers set the file list with Reset and then move the reading position with SetCurrentIndex.
 * Each call wakes the worker, which picks the nearest page that is not yet cached, failed, in
 * progress or over the memory cap, decodes it outside the lock, and then stores it or marks it
 * failed. All shared state sits behind _sync, and every change to the cache is followed by eviction
 * of the farthest pages until both the entry count and the memory cap fit. A generation number,
 * bumped by Reset and ClearAll, lets the worker drop results that belong to an older file list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Miruka.Models;

namespace Miruka.Services
{
    // =========================================================================
    // PageCacheService
    // -------------------------------------------------------------------------
    // Background single-thread pre-loader for page images.
    //   * Loads the current page plus up to `radius` neighbours on each side,
    //     nearest first (decode once, keep the decoded document ready).
    //   * Thread-safe: the worker thread pre-loads while the UI thread
    //     reads/consumes cached pages through TryGetDocument.
    //   * Hard-capped cache (entry count and memory) so a long archive scan
    //     cannot exhaust RAM.
    //   * Generation counter incremented on Reset/ClearAll invalidates in-flight loads.
    // =========================================================================
    public sealed class PageReadyEventArgs : EventArgs
    {
        public int Generation { get; private set; }
        public int Index { get; private set; }
        public PageReadyEventArgs(int generation, int index)
        {
            Generation = generation;
            Index = index;
        }
    }

    public sealed class PageCacheService : IDisposable
    {
        /// <summary>
        /// Raised on the worker thread, outside the lock, after a page is either cached or marked
        /// failed. Handlers that touch controls must marshal to the UI thread, and they can compare
        /// Generation with CurrentGeneration to ignore results from an earlier Reset.
        /// </summary>
        public event EventHandler<PageReadyEventArgs> PageReady;

        // Hard memory cap; replaced through SetMemoryLimitMB.
        private long _maxMemoryBytes = AppSettings.DefaultCacheMemoryMB * 1024L * 1024L;

        private readonly object _sync = new object();
        /// <summary>
        /// Decoded documents by page index. The cache owns them and disposes each one on eviction,
        /// Reset, ClearAll or Dispose.
        /// </summary>
        private readonly Dictionary<int, SkiaImageDocument> _cache = new Dictionary<int, SkiaImageDocument>();
        /// <summary>
        /// Pages whose load or first-frame decode failed. PickNextIndexLocked skips them until the
        /// next Reset, so a broken file is tried only once per file list.
        /// </summary>
        private readonly HashSet<int> _failedIndices = new HashSet<int>();
        /// <summary>
        /// Pages the worker has taken but not yet published. The selection treats them like cached
        /// pages.
        /// </summary>
        private readonly HashSet<int> _inProgress = new HashSet<int>();
        /// <summary>
        /// Pages evicted as soon as they were stored because nearer pages fill the memory cap. The
        /// selection skips them until the current index, the radius or the cap changes.
        /// </summary>
        private readonly HashSet<int> _overCapIndices = new HashSet<int>();
        /// <summary>
        /// Each setter sets this after leaving the lock to wake an idle worker early; otherwise the
        /// worker polls every 200 ms.
        /// </summary>
        private readonly AutoResetEvent _workSignal = new AutoResetEvent(false);

        private List<string> _files = new List<string>();
        private int _currentIndex;
        /// <summary>
        /// Pages preloaded on each side of the current one. Setters store it through
        /// AppSettings.ClampPagePreloadRadius.
        /// </summary>
        private int _radius = AppSettings.DefaultPagePreloadRadius;
        private int _generation;
        private bool _disposed;
        private readonly Thread _workerThread;

        /// <summary>
        /// The worker starts at once and idles until Reset supplies files. As a background thread
        /// it does not keep the process alive.
        /// </summary>
        public PageCacheService()
        {
            _workerThread = new Thread(WorkerLoop);
            _workerThread.IsBackground = true;
            _workerThread.Name = "MirukaPagePreloadWorker";
            _workerThread.Start();
        }

        public int CurrentGeneration
        {
            get { lock (_sync) { return _generation; } }
        }

        /// <summary>
        /// The generation is bumped before clearing, so a load already running on the worker is
        /// discarded when it finishes. The list is copied so later changes by the caller do not
        /// reach the worker. A null list becomes empty, a negative index becomes 0, and an index
        /// past the end is clamped later by PickNextIndexLocked.
        /// </summary>
        public void Reset(List<string> files, int currentIndex, int radius)
        {
            lock (_sync)
            {
                _generation++;
                ClearCacheLocked();
                _files = files != null ? new List<string>(files) : new List<string>();
                _currentIndex = (currentIndex < 0) ? 0 : currentIndex;
                _radius = AppSettings.ClampPagePreloadRadius(radius);
            }
            _workSignal.Set();
        }

        public void SetCurrentIndex(int currentIndex)
        {
            lock (_sync)
            {
                // Only the low end is clamped here; eviction distances are measured from this
                // stored value.
                _currentIndex = (currentIndex < 0) ? 0 : currentIndex;
                _overCapIndices.Clear();
                // Evicting at once frees pages that have left the window before the worker loads
                // new ones.
                EvictOutOfRangeLocked();
            }
            _workSignal.Set();
        }

        public void SetRadius(int radius)
        {
            lock (_sync)
            {
                _radius = AppSettings.ClampPagePreloadRadius(radius);
                _overCapIndices.Clear();
                EvictOutOfRangeLocked();
            }
            _workSignal.Set();
        }

        public void SetMemoryLimitMB(int limitMB)
        {
            // Clamped before taking the lock because it needs no shared state.
            int clamped = AppSettings.ClampCacheMemoryMB(limitMB);
            lock (_sync)
            {
                _maxMemoryBytes = clamped * 1024L * 1024L;
                _overCapIndices.Clear();
                // A lower limit takes effect immediately by evicting the farthest pages.
                EvictOutOfRangeLocked();
            }
            _workSignal.Set();
        }

        /// <summary>
        /// Returns the cached document or null. isFailed reports a failed load separately, so null
        /// with isFailed false means the page is still pending or outside the window.
        /// </summary>
        public SkiaImageDocument TryGetDocument(int index, out bool isFailed)
        {
            lock (_sync)
            {
                isFailed = _failedIndices.Contains(index);
                SkiaImageDocument doc;
                if (_cache.TryGetValue(index, out doc))
                {
                    return doc;
                }
                return null;
            }
        }

        /// <summary>
        /// Unlike Reset, this does not signal the worker; with an empty list the worker has nothing
        /// to pick anyway.
        /// </summary>
        public void ClearAll()
        {
            lock (_sync)
            {
                _generation++;
                ClearCacheLocked();
                _files = new List<string>();
            }
        }

        /// <summary>
        /// Caller holds _sync. Clearing _inProgress does no harm to a load already running: the
        /// worker's later Remove does nothing, and the generation check drops its result.
        /// </summary>
        private void ClearCacheLocked()
        {
            foreach (KeyValuePair<int, SkiaImageDocument> kv in _cache)
            {
                if (kv.Value != null) kv.Value.Dispose();
            }
            _cache.Clear();
            _failedIndices.Clear();
            _inProgress.Clear();
            _overCapIndices.Clear();
        }

        /// <summary>
        /// Each pass runs in three steps. It picks a page under the lock, decodes it without the
        /// lock so a slow decode never blocks the UI thread, then publishes the result under the
        /// lock again. The generation captured in the first step decides in the last step whether
        /// the result still belongs to the current file list.
        /// </summary>
        private void WorkerLoop()
        {
            while (true)
            {
                int generation;
                int targetIndex = -1;
                string targetFile = null;

                lock (_sync)
                {
                    if (_disposed) return;
                    generation = _generation;
                    targetIndex = PickNextIndexLocked();
                    if (targetIndex >= 0 && targetIndex < _files.Count)
                    {
                        targetFile = _files[targetIndex];
                        _inProgress.Add(targetIndex);
                    }
                }

                if (targetIndex < 0 || string.IsNullOrEmpty(targetFile))
                {
                    // With nothing to load, the worker waits until a setter signals or 200 ms
                    // pass, then looks again.
                    _workSignal.WaitOne(200);
                    continue;
                }

                SkiaImageDocument doc = null;
                try
                {
                    doc = SkiaImageDocument.Load(targetFile);
                    // Validate decode actually produced a usable bitmap.
                    if (doc != null)
                    {
                        // Decoding frame 0 here proves the file decodes, and it also leaves that
                        // frame in the document's frame cache, so the first display needs no
                        // decode on the UI thread.
                        SkiaSharp.SKBitmap b = doc.GetFrame(0);
                        if (b == null)
                        {
                            doc.Dispose();
                            doc = null;
                        }
                    }
                }
                catch
                {
                    // Any exception during load counts as a failed page.
                    if (doc != null) { doc.Dispose(); doc = null; }
                }

                bool raised = false;
                lock (_sync)
                {
                    _inProgress.Remove(targetIndex);
                    // A Reset or ClearAll during the decode changed the generation, so this
                    // document belongs to an old list.
                    if (_disposed || generation != _generation)
                    {
                        // Stale: discard.
                        if (doc != null) doc.Dispose();
                    }
                    else
                    {
                        if (doc != null)
                        {
                            // If the index is already cached, the new copy is disposed and no
                            // event is raised.
                            if (!_cache.ContainsKey(targetIndex))
                            {
                                _cache[targetIndex] = doc;
                                // Evicting right after insertion counts the new document's memory
                                // against the cap at once. A page evicted by that is not picked
                                // again, so it is not decoded over and over.
                                EvictOutOfRangeLocked();
                                raised = _cache.ContainsKey(targetIndex);
                                if (!raised) _overCapIndices.Add(targetIndex);
                            }
                            else
                            {
                                doc.Dispose();
                            }
                        }
                        else
                        {
                            // A failure is recorded and reported like a success, so the viewer
                            // learns the page's outcome.
                            _failedIndices.Add(targetIndex);
                            raised = true;
                        }
                    }
                }

                if (raised)
                {
                    // Copying the delegate first means a handler removed on another thread cannot
                    // lead to a call on null.
                    EventHandler<PageReadyEventArgs> cb = PageReady;
                    if (cb != null) cb(this, new PageReadyEventArgs(generation, targetIndex));
                }
            }
        }

        // Selection: current index first, then alternate forward/backward
        // nearest first (idx+1, idx-1, idx+2, idx-2, ...) clamped to [0, N-1].
        private int PickNextIndexLocked()
        {
            // Example with 12 files, current index 10 and radius 2: the order tried is 10, 11, 9,
            // then 8, because 12 is past the end. Once all of them are cached, failed, in progress
            // or left out for the memory cap, the method returns -1 and the worker goes back to
            // waiting.
            int count = _files.Count;
            if (count == 0) return -1;
            // An index past the end maps to the last page; for example, current 20 with 12 files
            // gives 11.
            int cur = Math.Max(0, Math.Min(_currentIndex, count - 1));

            // Always check current first (if not cached/failed/in-progress).
            if (!_cache.ContainsKey(cur) && !_failedIndices.Contains(cur) && !_inProgress.Contains(cur))
            {
                return cur;
            }

            // Current is cached but neighbours might not be yet.
            // Expand symmetrically forward then backward, nearest first.
            for (int d = 1; d <= _radius; d++)
            {
                int fwd = cur + d;
                if (fwd < count && !_cache.ContainsKey(fwd) && !_failedIndices.Contains(fwd) && !_inProgress.Contains(fwd) && !_overCapIndices.Contains(fwd))
                {
                    return fwd;
                }
                int bwd = cur - d;
                if (bwd >= 0 && !_cache.ContainsKey(bwd) && !_failedIndices.Contains(bwd) && !_inProgress.Contains(bwd) && !_overCapIndices.Contains(bwd))
                {
                    return bwd;
                }
            }
            return -1;
        }

        // Eviction: drop the pages farthest from the current one until the
        // count and memory caps are respected. Current page is never evicted.
        private void EvictOutOfRangeLocked()
        {
            // The cache never keeps more than 2*radius+1 entries.
            int maxKeep = Math.Max(1, (_radius * 2) + 1);
            // The memory total is recomputed on every pass because each removal lowers it.
            // Example: radius 1 gives maxKeep 3, so with current 10 and pages 8, 9, 10 and 11
            // cached, page 8 at distance 2 goes first. On equal distances the key the dictionary
            // enumerates first is removed, since only a strictly larger distance replaces the
            // victim.
            while (_cache.Count > maxKeep || GetTotalMemoryBytesLocked() > _maxMemoryBytes)
            {
                int victim = -1;
                int victimDist = -1;
                foreach (KeyValuePair<int, SkiaImageDocument> kv in _cache)
                {
                    if (kv.Key == _currentIndex) continue;
                    int dist = Math.Abs(kv.Key - _currentIndex);
                    if (dist > victimDist)
                    {
                        victimDist = dist;
                        victim = kv.Key;
                    }
                }
                if (victim < 0) break; // only current page in cache; nothing to evict
                SkiaImageDocument doc;
                if (_cache.TryGetValue(victim, out doc))
                {
                    _cache.Remove(victim);
                    if (doc != null) doc.Dispose();
                }
            }
        }

        private long GetTotalMemoryBytesLocked()
        {
            // Sums each document's estimate, which grows as animated frames get cached, so the
            // total holds only for the moment of the call.
            long total = 0;
            foreach (KeyValuePair<int, SkiaImageDocument> kv in _cache)
            {
                if (kv.Value != null) total += kv.Value.EstimatedMemoryBytes;
            }
            return total;
        }

        /// <summary>
        /// Sets the flag and frees the cache under the lock, then signals so a waiting worker
        /// wakes, sees the flag and exits. A decode already in progress is disposed when it
        /// finishes.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                ClearCacheLocked();
            }
            _workSignal.Set();
        }
    }
}

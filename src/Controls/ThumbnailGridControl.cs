/*
 * Draws a scrollable grid of cells for images, folders, archives and a parent-folder entry, and
 * turns mouse, wheel and keyboard input into selection, scrolling and activation events. Callers
 * pass a list of entries; it is mirrored into a path list whose indices match the grid indices,
 * and both thumbnail and folder-summary services are reset from it. Layout fields (columns, cell
 * size, scroll offset) are recomputed on resize and size changes, then feed the hit test, painting
 * and the priority range sent to the services. Services report finished work from outside the UI
 * thread, and each report is marshalled back to repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Miruka.Models;
using Miruka.Services;

namespace Miruka.Controls
{
    /// <summary>
    /// Hosts a child canvas that does all painting and mouse handling, plus a docked vertical
    /// scrollbar. All layout and selection state lives here, and the canvas reads it through its
    /// owner reference.
    /// </summary>
    public sealed class ThumbnailGridControl : Panel
    {
        /// <summary>
        /// Padding between a cell's edge and its square thumbnail area, applied on every side.
        /// </summary>
        private const int CellPadding = 10;
        /// <summary>
        /// Height of the name strip at the bottom of each cell. It is also added once to the total
        /// content height when computing the scroll range.
        /// </summary>
        private const int LabelHeight = 24;
        /// <summary>
        /// Top offset of the first row and minimum left and right margin of the grid.
        /// </summary>
        private const int GridMargin = 12;

        private readonly GridCanvasPanel _gridCanvas;
        private readonly VScrollBar _vScrollBar;
        private readonly ThumbnailCacheService _cacheService;
        private readonly FolderSummaryService _folderSummaryService;
        private readonly ContextMenuStrip _folderContextMenu;
        /// <summary>
        /// Folder path captured when the context menu opens, read later by the menu item's click
        /// handler.
        /// </summary>
        private string _contextFolderPath;

        /// <summary>
        /// Runs parallel to _entries. It holds a path for image and archive entries and an empty
        /// string for folder and parent entries, so its indices are grid indices. The cache service
        /// is reset from it, and several counts use its length.
        /// </summary>
        private List<string> _files = new List<string>();
        /// <summary>
        /// Items in grid order. Indices here, in _files and in both services all refer to the same
        /// cell.
        /// </summary>
        private List<GridItemEntry> _entries = new List<GridItemEntry>();
        /// <summary>
        /// Grid index of the highlighted cell, or -1 when nothing is selected.
        /// </summary>
        private int _selectedIndex = -1;

        /// <summary>
        /// Edge length in pixels of the square thumbnail area. It is changed only through
        /// ApplyThumbnailSize, which clamps it.
        /// </summary>
        private int _thumbnailSize = AppSettings.DefaultThumbnailSize;
        private int _columns = 1;
        private int _cellWidth = 200;
        private int _cellHeight = 224;
        /// <summary>
        /// Current vertical offset of the content in pixels. It ranges from 0 to GetMaxScrollY.
        /// </summary>
        private int _scrollY = 0;
        /// <summary>
        /// Offset the smooth-scroll timer moves toward. Direct scrolls through SetScrollY(int) set
        /// it equal to _scrollY.
        /// </summary>
        private int _targetScrollY;
        /// <summary>
        /// Runs at a 16 ms interval while a wheel scroll is easing toward _targetScrollY, and stops
        /// once the target is reached.
        /// </summary>
        private readonly Timer _smoothScrollTimer;
        /// <summary>
        /// Delays regeneration of cached thumbnails until size changes stop arriving for 200 ms.
        /// </summary>
        private readonly Timer _sizeDebounceTimer;
        /// <summary>
        /// Steps animated previews every 40 ms. It is started by SetEntries and keeps running; each
        /// tick skips itself when there is nothing to do.
        /// </summary>
        private readonly Timer _animTimer;

        /// <summary>
        /// Carries the item's page index (not its grid index) when an image cell is double-clicked
        /// or opened from the keyboard.
        /// </summary>
        public event EventHandler<int> ThumbnailDoubleClicked;
        public event EventHandler<int> ThumbnailMiddleClicked;
        /// <summary>
        /// Raised for folder, archive and parent entries on double-click or keyboard open. Middle
        /// clicks never raise it.
        /// </summary>
        public event EventHandler<GridItemEntry> ItemActivated;
        public event EventHandler<int> ThumbnailSizeChanged;

        /// <summary>
        /// The order of Controls.Add matters for docking: the canvas is added first, so the
        /// scrollbar claims the right edge and the canvas fills what remains.
        /// </summary>
        public ThumbnailGridControl()
        {
            BackColor = Color.FromArgb(26, 26, 26);

            _cacheService = new ThumbnailCacheService();
            _cacheService.ThumbnailReady += OnThumbnailReady;
            _folderSummaryService = new FolderSummaryService();
            _folderSummaryService.SummaryReady += OnFolderSummaryReady;

            _folderContextMenu = new ContextMenuStrip();
            _folderContextMenu.ShowImageMargin = false;
            _folderContextMenu.BackColor = Color.FromArgb(37, 37, 38);
            _folderContextMenu.ForeColor = Color.White;
            // The menu has a single item, which opens the right-clicked folder through
            // OnOpenContextFolderClick.
            ToolStripMenuItem openFolderItem = new ToolStripMenuItem("フォルダを開く(&F)", null, OnOpenContextFolderClick);
            openFolderItem.BackColor = Color.FromArgb(37, 37, 38);
            openFolderItem.ForeColor = Color.White;
            _folderContextMenu.Items.Add(openFolderItem);

            _smoothScrollTimer = new Timer();
            _smoothScrollTimer.Interval = 16;
            _smoothScrollTimer.Tick += OnSmoothScrollTimerTick;

            _sizeDebounceTimer = new Timer();
            _sizeDebounceTimer.Interval = 200;
            _sizeDebounceTimer.Tick += OnSizeDebounceTimerTick;

            _animTimer = new Timer();
            _animTimer.Interval = 40;
            _animTimer.Tick += OnAnimTimerTick;

            _vScrollBar = new VScrollBar();
            _vScrollBar.Dock = DockStyle.Right;
            _vScrollBar.Scroll += OnVScrollBarScroll;

            _gridCanvas = new GridCanvasPanel(this);
            _gridCanvas.Dock = DockStyle.Fill;

            Controls.Add(_gridCanvas);
            Controls.Add(_vScrollBar);
        }

        public int ThumbnailSize
        {
            get { return _thumbnailSize; }
        }

        /// <summary>
        /// The cache is keyed by grid index, and folder entries can come before images, so this
        /// method scans for the image entry with this page index and asks for that index. It
        /// returns null when no image has that page or nothing is cached.
        /// </summary>
        public Bitmap TryGetCachedThumbnail(int pageIndex)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Kind == GridItemKind.Image && _entries[i].ImagePageIndex == pageIndex)
                {
                    return _cacheService.TryGetThumbnail(i);
                }
            }
            return null;
        }

        public void SetZipMaxSubfolderDepth(int maxDepth)
        {
            _cacheService.SetZipMaxSubfolderDepth(maxDepth);
        }

        public void SetMemoryLimitMB(int limitMB)
        {
            _cacheService.SetMemoryLimitMB(limitMB);
        }

        public void SetMaxAnimConcurrent(int maxConcurrent)
        {
            _cacheService.SetMaxAnimConcurrent(maxConcurrent);
        }

        /// <summary>
        /// Applies a new size without raising ThumbnailSizeChanged and regenerates thumbnails at
        /// once instead of after the debounce.
        /// </summary>
        public void SetThumbnailSizeSilently(int size)
        {
            ApplyThumbnailSize(size, false);
        }

        public void SetThumbnailSize(int size)
        {
            ApplyThumbnailSize(size, true);
        }

        /// <summary>
        /// The result is clamped by AppSettings.ClampThumbnailSize, so repeated deltas stop at its
        /// limits.
        /// </summary>
        public void AdjustThumbnailSize(int delta)
        {
            ApplyThumbnailSize(_thumbnailSize + delta, true);
        }

        /// <summary>
        /// Moves by whole rows and single cells in flat index order, so a column step past a row's
        /// end wraps to the next row. Example: 3 columns, selection 4, rowDelta 1 gives 7; with
        /// only 6 items it clamps to 5. With no selection, movement starts from index 0.
        /// </summary>
        public void MoveSelection(int rowDelta, int colDelta)
        {
            if (_files.Count == 0 || _columns <= 0)
            {
                return;
            }

            int current = _selectedIndex < 0 ? 0 : _selectedIndex;
            int next = current + (rowDelta * _columns) + colDelta;
            if (next < 0)
            {
                next = 0;
            }
            else if (next >= _files.Count)
            {
                next = _files.Count - 1;
            }

            if (next != _selectedIndex)
            {
                SetSelectedIndex(next);
            }
        }

        public void OpenSelected()
        {
            ActivateIndex(_selectedIndex, false);
        }

        /// <summary>
        /// Image entries raise the middle-click or double-click event with their page index. Other
        /// kinds react only to a non-middle activation, which raises ItemActivated with the whole
        /// entry. Out-of-range indices, including -1, do nothing.
        /// </summary>
        private void ActivateIndex(int idx, bool isMiddleClick)
        {
            if (idx < 0 || idx >= _entries.Count)
            {
                return;
            }
            GridItemEntry entry = _entries[idx];
            if (entry.Kind == GridItemKind.Image)
            {
                if (isMiddleClick)
                {
                    var handler = ThumbnailMiddleClicked;
                    if (handler != null)
                    {
                        handler(this, entry.ImagePageIndex);
                    }
                }
                else
                {
                    var handler = ThumbnailDoubleClicked;
                    if (handler != null)
                    {
                        handler(this, entry.ImagePageIndex);
                    }
                }
            }
            else if (!isMiddleClick)
            {
                var handler = ItemActivated;
                if (handler != null)
                {
                    handler(this, entry);
                }
            }
        }

        /// <summary>
        /// Wraps a plain file list as image entries whose page index is the position in the list.
        /// Display names come from ZipArchiveService.GetDisplayFileName. A null list yields an
        /// empty grid.
        /// </summary>
        public void SetItems(string title, List<string> files, int selectedIndex)
        {
            List<GridItemEntry> list = new List<GridItemEntry>();
            if (files != null)
            {
                for (int i = 0; i < files.Count; i++)
                {
                    string path = files[i];
                    list.Add(new GridItemEntry(GridItemKind.Image, path, ZipArchiveService.GetDisplayFileName(path), i));
                }
            }
            SetEntries(title, list, selectedIndex);
        }

        public void SetEntries(string title, List<GridItemEntry> entries, int selectedPageIndex)
        {
            SetEntries(title, entries, selectedPageIndex, null);
        }

        /// <summary>
        /// The entry list is copied, so later changes by the caller do not affect the grid.
        /// Selection priority is: a folder or archive whose normalized path matches
        /// preferredSelectedPath, then the image with selectedPageIndex, then the first entry.
        /// Scroll resets to the top before layout, so EnsureIndexVisible measures from 0.
        /// </summary>
        public void SetEntries(string title, List<GridItemEntry> entries, int selectedPageIndex, string preferredSelectedPath)
        {
            _entries = entries != null ? new List<GridItemEntry>(entries) : new List<GridItemEntry>();
            _files = new List<string>(_entries.Count);

            int matchFolderIndex = -1;
            int matchPageIndex = -1;
            string preferred = NormalizeGridPath(preferredSelectedPath);
            for (int i = 0; i < _entries.Count; i++)
            {
                GridItemEntry entry = _entries[i];
                // Folders and the parent entry get an empty placeholder, which keeps _files
                // aligned with _entries index for index.
                if (entry.Kind == GridItemKind.Image || entry.Kind == GridItemKind.Archive)
                {
                    _files.Add(entry.FullPath);
                }
                else
                {
                    _files.Add(string.Empty);
                }

                // Only the first match is kept, for both the preferred path and the page index.
                if (matchFolderIndex < 0 && !string.IsNullOrEmpty(preferred))
                {
                    if ((entry.Kind == GridItemKind.Folder || entry.Kind == GridItemKind.Archive)
                        && string.Equals(NormalizeGridPath(entry.FullPath), preferred, StringComparison.OrdinalIgnoreCase))
                    {
                        matchFolderIndex = i;
                    }
                }
                if (matchPageIndex < 0 && entry.Kind == GridItemKind.Image && entry.ImagePageIndex == selectedPageIndex)
                {
                    matchPageIndex = i;
                }
            }

            // A non-empty grid always ends with a selection, even when neither the path nor the
            // page matched.
            _selectedIndex = matchFolderIndex >= 0 ? matchFolderIndex : matchPageIndex;
            if (_selectedIndex < 0 && _entries.Count > 0)
            {
                _selectedIndex = 0;
            }

            _smoothScrollTimer.Stop();
            _scrollY = 0;
            _targetScrollY = 0;
            // Both services restart with the new lists. Their generation counters let late
            // notifications from the previous list be ignored in OnThumbnailReady and
            // OnFolderSummaryReady.
            _cacheService.Reset(_files, _thumbnailSize);
            _folderSummaryService.Reset(_entries);
            // Layout must run before EnsureIndexVisible and UpdatePriorityRange, because both read
            // _columns and _cellHeight.
            RecalculateGridLayout();
            EnsureIndexVisible(_selectedIndex);
            UpdatePriorityRange();

            // Start animation timer
            _animTimer.Start();

            _gridCanvas.Invalidate();
        }

        /// <summary>
        /// Produces a comparable form of a path: absolute, with trailing separators removed, so
        /// "dir\" and "dir" compare equal. If Path.GetFullPath throws (for example on invalid
        /// characters), only the trimming is applied. Null and empty both become an empty string.
        /// </summary>
        private static string NormalizeGridPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            try
            {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Indices outside the grid are ignored. A valid index scrolls into view, re-prioritizes
        /// loading and repaints.
        /// </summary>
        public void SetSelectedIndex(int index)
        {
            if (index >= 0 && index < _files.Count)
            {
                _selectedIndex = index;
                EnsureIndexVisible(_selectedIndex);
                UpdatePriorityRange();
                _gridCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Each wheel notch (a delta of 120) moves the target by a third of a cell height, clamped
        /// to 90..260 pixels, and a part of a notch moves that part of a step. Example: cell height
        /// 340 gives a step of 113. A negative delta (wheel toward the user) scrolls down. Repeated
        /// notches add up on the target while the timer is still easing. Nothing happens when the
        /// scrollbar is hidden or disabled, which means the content fits.
        /// </summary>
        public void HandleExternalWheelDelta(int delta)
        {
            if (!_vScrollBar.Visible || !_vScrollBar.Enabled || delta == 0)
            {
                return;
            }

            int cellH = Math.Max(1, _cellHeight);
            int baseStep = Math.Max(90, Math.Min(260, cellH / 3));
            int maxScrollY = GetMaxScrollY();
            _targetScrollY = Clamp(_targetScrollY - delta * baseStep / 120, 0, maxScrollY);

            if (!_smoothScrollTimer.Enabled)
            {
                _smoothScrollTimer.Start();
            }
        }

        /// <summary>
        /// Each tick covers 35% of the remaining distance, so motion eases out. Example: 113 left
        /// moves 40, then 26 of the 73 left, and so on. The step is at least one pixel, and within
        /// one pixel it snaps to the target and stops. The target is re-clamped first, because the
        /// content may have shrunk during the scroll.
        /// </summary>
        private void OnSmoothScrollTimerTick(object sender, EventArgs e)
        {
            int maxScrollY = GetMaxScrollY();
            if (_targetScrollY > maxScrollY)
            {
                _targetScrollY = maxScrollY;
            }

            int remaining = _targetScrollY - _scrollY;
            if (Math.Abs(remaining) <= 1)
            {
                SetScrollY(_targetScrollY, false);
                _smoothScrollTimer.Stop();
                return;
            }

            int nextDelta = (int)Math.Round(remaining * 0.35);
            if (nextDelta == 0)
            {
                nextDelta = remaining > 0 ? 1 : -1;
            }

            SetScrollY(_scrollY + nextDelta, false);
        }

        /// <summary>
        /// Content height is the number of rows times the cell height, plus LabelHeight. The result
        /// is never negative. _columns is at least 1, so the division is safe.
        /// </summary>
        private int GetMaxScrollY()
        {
            int viewH = _gridCanvas.ClientSize.Height;
            int rows = (_files.Count + _columns - 1) / _columns;
            int contentHeight = LabelHeight + rows * _cellHeight;
            return Math.Max(0, contentHeight - viewH);
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Fires once, 200 ms after the last user-driven size change. Only then is the cache asked
        /// to rebuild at the new size. Until then, PaintGrid scales the existing bitmaps.
        /// </summary>
        private void OnSizeDebounceTimerTick(object sender, EventArgs e)
        {
            _sizeDebounceTimer.Stop();
            _cacheService.UpdateThumbnailSize(_thumbnailSize);
            UpdatePriorityRange();
        }

        /// <summary>
        /// Animated previews are not advanced while hidden, while the grid is empty or during
        /// smooth scrolling. The canvas repaints only when the cache reports that some frame
        /// changed.
        /// </summary>
        private void OnAnimTimerTick(object sender, EventArgs e)
        {
            if (!Visible || _files.Count == 0 || _smoothScrollTimer.Enabled)
            {
                return;
            }
            bool anyAdvanced = _cacheService.AdvanceVisibleAnimations();
            if (anyAdvanced)
            {
                _gridCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Layout and repaint happen immediately on any real change; a size that clamps to the
        /// current value does nothing. User-driven changes restart the debounce timer and notify
        /// listeners. Silent changes cancel any pending debounce and update the cache now.
        /// </summary>
        private void ApplyThumbnailSize(int size, bool raiseEvent)
        {
            int clamped = AppSettings.ClampThumbnailSize(size);
            if (_thumbnailSize != clamped)
            {
                _thumbnailSize = clamped;
                RecalculateGridLayout();
                UpdatePriorityRange();
                _gridCanvas.Invalidate();

                if (raiseEvent)
                {
                    _sizeDebounceTimer.Stop();
                    _sizeDebounceTimer.Start();
                    var handler = ThumbnailSizeChanged;
                    if (handler != null)
                    {
                        handler(this, _thumbnailSize);
                    }
                }
                else
                {
                    _sizeDebounceTimer.Stop();
                    _cacheService.UpdateThumbnailSize(_thumbnailSize);
                }
            }
        }

        /// <summary>
        /// Resizing can change the column count, so the selected cell is scrolled back into view if
        /// it moved.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            RecalculateGridLayout();
            if (_selectedIndex >= 0)
            {
                EnsureIndexVisible(_selectedIndex);
            }
            UpdatePriorityRange();
            _gridCanvas.Invalidate();
        }

        /// <summary>
        /// Worked example: size 296 gives cells of 316 x 340. A 1000-pixel-wide view leaves 976
        /// usable pixels, so there are 3 columns. With 10 items that is 4 rows and 1384 pixels of
        /// content; with a 700-pixel-high view the maximum scroll is 684. Before the first layout,
        /// when the view has no size, the previous values are left untouched.
        /// </summary>
        private void RecalculateGridLayout()
        {
            int viewW = _gridCanvas.ClientSize.Width;
            int viewH = _gridCanvas.ClientSize.Height;
            if (viewW <= 0 || viewH <= 0)
            {
                return;
            }

            _cellWidth = _thumbnailSize + CellPadding * 2;
            _cellHeight = _thumbnailSize + CellPadding * 2 + LabelHeight;

            // A view narrower than one cell still gets one column rather than zero.
            int usableW = Math.Max(_cellWidth, viewW - GridMargin * 2);
            _columns = Math.Max(1, usableW / _cellWidth);

            int rows = (_files.Count + _columns - 1) / _columns;
            int contentHeight = LabelHeight + rows * _cellHeight;
            int maxScrollY = Math.Max(0, contentHeight - viewH);

            if (_scrollY > maxScrollY)
            {
                _scrollY = maxScrollY;
            }
            if (_scrollY < 0)
            {
                _scrollY = 0;
            }

            // A WinForms scrollbar can reach at most Maximum - LargeChange + 1, so setting Maximum
            // to the content height and LargeChange to the view height lets the thumb cover the
            // scroll range. SetScrollY clamps any overshoot.
            if (maxScrollY > 0)
            {
                _vScrollBar.Enabled = true;
                _vScrollBar.Minimum = 0;
                _vScrollBar.Maximum = contentHeight;
                _vScrollBar.LargeChange = Math.Max(1, viewH);
                _vScrollBar.SmallChange = Math.Max(20, _cellHeight / 2);
                _vScrollBar.Value = Math.Min(_scrollY, maxScrollY);
            }
            else
            {
                _vScrollBar.Enabled = false;
                _vScrollBar.Value = 0;
                _scrollY = 0;
            }
        }

        /// <summary>
        /// Used for direct scrolls (scrollbar drag, keeping the selection visible). It cancels any
        /// smooth scroll in progress.
        /// </summary>
        private void SetScrollY(int nextY)
        {
            SetScrollY(nextY, true);
        }

        /// <summary>
        /// Clamps to 0..GetMaxScrollY. When syncTarget is false (smooth-scroll ticks),
        /// _targetScrollY is left as the destination. The priority range and repaint update only
        /// when the offset really changes.
        /// </summary>
        private void SetScrollY(int nextY, bool syncTarget)
        {
            int maxScrollY = GetMaxScrollY();
            if (nextY < 0)
            {
                nextY = 0;
            }
            if (nextY > maxScrollY)
            {
                nextY = maxScrollY;
            }

            if (syncTarget)
            {
                _smoothScrollTimer.Stop();
                _targetScrollY = nextY;
            }

            if (_scrollY != nextY)
            {
                _scrollY = nextY;
                if (_vScrollBar.Enabled)
                {
                    _vScrollBar.Value = Math.Min(_scrollY, maxScrollY);
                }
                UpdatePriorityRange();
                _gridCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Scrolls by the minimum needed and keeps GridMargin of space above or below the cell.
        /// Example: 3 columns and cell height 340 put index 7 in row 2, spanning 692..1032. With a
        /// 700-pixel view at offset 0, it scrolls to 1032 - 700 + 12 = 344.
        /// </summary>
        private void EnsureIndexVisible(int index)
        {
            if (index < 0 || index >= _files.Count || _columns <= 0)
            {
                return;
            }

            int row = index / _columns;
            int itemTop = GridMargin + (row * _cellHeight);
            int itemBottom = itemTop + _cellHeight;
            int viewH = _gridCanvas.ClientSize.Height;

            if (itemTop < _scrollY)
            {
                SetScrollY(itemTop - GridMargin);
            }
            else if (itemBottom > _scrollY + viewH)
            {
                SetScrollY((itemBottom - viewH) + GridMargin);
            }
        }

        /// <summary>
        /// Converts the visible rows into an index range for both services. The cache also gets a
        /// radius of extra items around that range, equal to the visible count but kept within
        /// 8..48. Example: offset 400, view 700, cell 340 and 3 columns give rows 1..3 and indices
        /// 3..11, so the radius is 9. An empty or not yet laid-out grid sends an empty range.
        /// </summary>
        private void UpdatePriorityRange()
        {
            int viewH = _gridCanvas.ClientSize.Height;
            if (_files.Count == 0 || viewH <= 0 || _cellHeight <= 0 || _columns <= 0)
            {
                _cacheService.UpdatePriorityRange(0, 0, 8);
                _folderSummaryService.UpdateVisibleRange(0, 0);
                return;
            }

            int firstRow = Math.Max(0, (_scrollY - GridMargin) / _cellHeight);
            int lastRow = Math.Max(firstRow, (_scrollY + viewH - GridMargin) / _cellHeight);

            int start = firstRow * _columns;
            int end = ((lastRow + 1) * _columns) - 1;
            if (end >= _files.Count)
            {
                end = _files.Count - 1;
            }
            // Past the last item this collapses the range to the final index instead of leaving
            // start after end.
            if (start > end)
            {
                start = end;
            }

            int visibleCount = Math.Max(1, end - start + 1);
            int priorityRadius = Math.Min(48, Math.Max(8, visibleCount));
            _cacheService.UpdatePriorityRange(start, end, priorityRadius);
            _folderSummaryService.UpdateVisibleRange(start, end);
        }

        private void OnVScrollBarScroll(object sender, ScrollEventArgs e)
        {
            SetScrollY(e.NewValue);
        }

        /// <summary>
        /// Runs on whatever thread the cache raises it from, so the repaint is marshalled through
        /// BeginInvoke. Notifications from an earlier generation are dropped. Exceptions from
        /// BeginInvoke, such as when the handle is gone between the check and the call, are
        /// swallowed.
        /// </summary>
        private void OnThumbnailReady(object sender, ThumbnailReadyEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed && e.Generation == _cacheService.CurrentGeneration)
                    {
                        _gridCanvas.Invalidate();
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same marshalling and generation filtering as OnThumbnailReady, using the folder-summary
        /// service's counter.
        /// </summary>
        private void OnFolderSummaryReady(object sender, FolderSummaryReadyEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                this.BeginInvoke((MethodInvoker)delegate
                {
                    if (!IsDisposed && e.Generation == _folderSummaryService.CurrentGeneration)
                    {
                        _gridCanvas.Invalidate();
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same horizontal centering as PaintGrid, so hits match drawn cells. Example:
        /// view width 1000 with 3 cells of 316 gives an offset of 26. The point (400, 100) at
        /// scroll 0 falls in column 1, row 0, so it returns index 1. It returns -1 for the margins,
        /// the area right of the last column and empty slots after the last item.
        /// </summary>
        private int HitTestIndex(Point pt)
        {
            if (_files.Count == 0 || _columns <= 0)
            {
                return -1;
            }

            int viewW = _gridCanvas.ClientSize.Width;
            int totalGridWidth = _columns * _cellWidth;
            int offsetX = Math.Max(GridMargin, (viewW - totalGridWidth) / 2);

            int xRelGrid = pt.X - offsetX;
            int yRelGrid = pt.Y + _scrollY - GridMargin;

            if (xRelGrid < 0 || yRelGrid < 0)
            {
                return -1;
            }

            int col = xRelGrid / _cellWidth;
            int row = yRelGrid / _cellHeight;

            if (col < 0 || col >= _columns)
            {
                return -1;
            }

            int index = (row * _columns) + col;
            if (index < 0 || index >= _files.Count)
            {
                return -1;
            }
            return index;
        }

        /// <summary>
        /// Paints only the rows that intersect the view, with the grid centered horizontally. Each
        /// cell is inset 4 pixels from its slot. The order is: background, name strip, border,
        /// selection outline, icon or thumbnail, then the label. All pens, brushes and fonts are
        /// created once per paint and shared by every cell.
        /// </summary>
        private void PaintGrid(Graphics g, int viewW, int viewH)
        {
            g.Clear(Color.FromArgb(26, 26, 26));

            if (_files.Count == 0)
            {
                using (Brush textBrush = new SolidBrush(Color.FromArgb(170, 170, 170)))
                using (Font emptyFont = new Font("Yu Gothic UI", 12f))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    g.DrawString("表示できる画像がありません", emptyFont, textBrush, new RectangleF(0, 0, viewW, viewH), sf);
                }
                return;
            }

            int totalGridWidth = _columns * _cellWidth;
            int offsetX = Math.Max(GridMargin, (viewW - totalGridWidth) / 2);

            int startRow = Math.Max(0, (_scrollY - GridMargin) / _cellHeight);
            // The last row is clamped to the final row that holds items, so scrolling past the
            // content draws nothing extra.
            int endRow = Math.Min((_files.Count - 1) / _columns, (_scrollY + viewH - GridMargin) / _cellHeight);

            g.InterpolationMode = InterpolationMode.Bilinear;

            using (Brush bgBrush = new SolidBrush(Color.FromArgb(40, 40, 44)))
            using (Brush selBgBrush = new SolidBrush(Color.FromArgb(62, 66, 74)))
            using (Brush errBgBrush = new SolidBrush(Color.FromArgb(55, 55, 60)))
            using (Brush labelBgBrush = new SolidBrush(Color.FromArgb(18, 18, 20)))
            using (Brush labelBrush = new SolidBrush(Color.White))
            using (Brush defaultBadgeBrush = new SolidBrush(Color.FromArgb(56, 58, 64)))
            using (Brush pngBadgeBrush = new SolidBrush(Color.FromArgb(242, 198, 102)))
            using (Brush gifBadgeBrush = new SolidBrush(Color.FromArgb(78, 168, 222)))
            using (Brush webpBadgeBrush = new SolidBrush(Color.FromArgb(86, 182, 114)))
            using (Brush svgBadgeBrush = new SolidBrush(Color.FromArgb(198, 120, 221)))
            using (Brush jxlBadgeBrush = new SolidBrush(Color.FromArgb(224, 108, 117)))
            using (Pen defaultPen = new Pen(Color.FromArgb(88, 92, 100), 3f))
            using (Pen pngPen = new Pen(Color.FromArgb(219, 168, 76), 3f))
            using (Pen gifPen = new Pen(Color.FromArgb(78, 168, 222), 3f))
            using (Pen webpPen = new Pen(Color.FromArgb(86, 182, 114), 3f))
            using (Pen svgPen = new Pen(Color.FromArgb(198, 120, 221), 3f))
            using (Pen jxlPen = new Pen(Color.FromArgb(224, 108, 117), 3f))
            using (Pen selPenShadow = new Pen(Color.FromArgb(14, 14, 16), 7f))
            using (Pen selPenGlow = new Pen(Color.FromArgb(56, 189, 248), 5f))
            using (Brush selAccentBrush = new SolidBrush(Color.FromArgb(56, 189, 248)))
            using (Font labelFont = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold))
            using (Font folderLabelFont = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold))
            using (Font folderTextFont = new Font("Yu Gothic UI", 9f, FontStyle.Bold))
            using (Font archiveBadgeFont = new Font("Yu Gothic UI", 7.5f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;

                for (int r = startRow; r <= endRow; r++)
                {
                    for (int c = 0; c < _columns; c++)
                    {
                        int idx = (r * _columns) + c;
                        if (idx >= _entries.Count)
                        {
                            break;
                        }

                        GridItemEntry entry = _entries[idx];
                        int cellX = offsetX + c * _cellWidth + 4;
                        int cellY = GridMargin + r * _cellHeight - _scrollY + 4;
                        int cellW = _cellWidth - 8;
                        int cellH = _cellHeight - 8;
                        Rectangle cellRect = new Rectangle(cellX, cellY, cellW, cellH);

                        bool isSel = idx == _selectedIndex;

                        Pen strokePen;
                        Brush badgeBgBrush;
                        // Text on the strip is dark by default. Only the branches that choose the
                        // default strip color switch it to white.
                        Brush badgeTextBrush = labelBgBrush;

                        if (entry.Kind == GridItemKind.ParentFolder)
                        {
                            strokePen = defaultPen;
                            badgeBgBrush = defaultBadgeBrush;
                            badgeTextBrush = labelBrush;
                        }
                        else if (entry.Kind == GridItemKind.Folder)
                        {
                            strokePen = pngPen;
                            badgeBgBrush = pngBadgeBrush;
                        }
                        else if (entry.Kind == GridItemKind.Archive)
                        {
                            strokePen = gifPen;
                            badgeBgBrush = gifBadgeBrush;
                        }
                        else
                        {
                            // Images get their stroke and strip colors from the display extension.
                            // Any extension not matched below falls back to the default colors.
                            string ext = ZipArchiveService.GetDisplayExtension(entry.FullPath);
                            if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
                            {
                                strokePen = webpPen;
                                badgeBgBrush = webpBadgeBrush;
                            }
                            else if (string.Equals(ext, ".gif", StringComparison.OrdinalIgnoreCase))
                            {
                                strokePen = svgPen;
                                badgeBgBrush = svgBadgeBrush;
                            }
                            else if (string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase))
                            {
                                strokePen = jxlPen;
                                badgeBgBrush = jxlBadgeBrush;
                            }
                            else
                            {
                                strokePen = defaultPen;
                                badgeBgBrush = defaultBadgeBrush;
                                badgeTextBrush = labelBrush;
                            }
                        }

                        g.FillRectangle(isSel ? selBgBrush : bgBrush, cellRect);

                        Rectangle badgeRect = new Rectangle(cellX, cellY + cellH - LabelHeight - 2, cellW, 26);
                        g.FillRectangle(badgeBgBrush, badgeRect);

                        g.DrawRectangle(strokePen, cellRect);

                        if (isSel)
                        {
                            // The 7-pixel dark pen is drawn first and the 5-pixel accent pen over
                            // it, so a thin dark edge frames the highlight on both sides.
                            Rectangle outerRect = new Rectangle(cellX - 2, cellY - 2, cellW + 4, cellH + 4);
                            g.DrawRectangle(selPenShadow, outerRect);
                            g.DrawRectangle(selPenGlow, outerRect);

                            // A 4-pixel accent bar at the left of the name strip. Selected labels
                            // are shifted right to clear it.
                            Rectangle barRect = new Rectangle(cellX + 2, cellY + cellH - LabelHeight - 1, 4, 23);
                            g.FillRectangle(selAccentBrush, barRect);
                        }

                        int thumbAreaX = cellX + CellPadding - 4;
                        int thumbAreaY = cellY + CellPadding - 4;
                        int thumbAreaSize = _thumbnailSize;

                        if (entry.Kind == GridItemKind.ParentFolder)
                        {
                            DrawParentFolderIcon(g, thumbAreaX, thumbAreaY, thumbAreaSize);
                        }
                        else if (entry.Kind == GridItemKind.Folder)
                        {
                            DrawFolderIcon(
                                g,
                                thumbAreaX,
                                thumbAreaY,
                                thumbAreaSize,
                                _folderSummaryService.TryGetSummary(idx),
                                folderTextFont);
                        }
                        else if (entry.Kind == GridItemKind.Archive)
                        {
                            DrawArchiveBookIcon(g, _cacheService, idx, thumbAreaX, thumbAreaY, thumbAreaSize, entry.FullPath, archiveBadgeFont);
                        }
                        else
                        {
                            bool drawn = false;
                            // The callback runs only if the cache has a bitmap for this index; the
                            // flag records whether it ran. The bitmap is scaled to fit the square
                            // and centered. Example: a 400 x 200 bitmap in a 296 area scales by
                            // 0.74 to 296 x 148, offset 74 pixels down. The unscaled call is used
                            // when no resize is needed. A missing bitmap leaves a plain
                            // placeholder square.
                            _cacheService.DrawThumbnail(idx, delegate(Bitmap thumb)
                            {
                                float scale = Math.Min((float)thumbAreaSize / thumb.Width, (float)thumbAreaSize / thumb.Height);
                                int drawW = Math.Max(1, (int)Math.Round(thumb.Width * scale));
                                int drawH = Math.Max(1, (int)Math.Round(thumb.Height * scale));
                                int drawX = thumbAreaX + ((thumbAreaSize - drawW) / 2);
                                int drawY = thumbAreaY + ((thumbAreaSize - drawH) / 2);
                                if (drawW == thumb.Width && drawH == thumb.Height)
                                {
                                    g.DrawImageUnscaled(thumb, drawX, drawY);
                                }
                                else
                                {
                                    g.DrawImage(thumb, drawX, drawY, drawW, drawH);
                                }
                                drawn = true;
                            });
                            if (!drawn)
                            {
                                g.FillRectangle(errBgBrush, thumbAreaX, thumbAreaY, thumbAreaSize, thumbAreaSize);
                            }
                        }

                        string displayName = entry.DisplayName;
                        string rawLabel;
                        // Image labels show the 1-based page number. The selected cell gets an
                        // arrow prefix and a narrower, shifted text box.
                        if (entry.Kind == GridItemKind.Image)
                        {
                            rawLabel = isSel
                                ? string.Format("▶ {0}. {1}", entry.ImagePageIndex + 1, displayName)
                                : string.Format("{0}. {1}", entry.ImagePageIndex + 1, displayName);
                        }
                        else
                        {
                            rawLabel = isSel ? ("▶ " + displayName) : displayName;
                        }

                        int textX = isSel ? cellX + 7 : cellX + 4;
                        int textWidth = isSel ? cellW - 11 : cellW - 8;
                        RectangleF textRect = new RectangleF(textX, cellY + cellH - LabelHeight - 2, textWidth, 24f);
                        Font textFont = entry.Kind == GridItemKind.Folder ? folderLabelFont : labelFont;
                        g.DrawString(rawLabel, textFont, badgeTextBrush, textRect, sf);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a folder shape filling 88% of the area, then an overlay listing media counts from
        /// the summary. At size 296 the folder is 260 square, the tab 109 x 26 and the body 232
        /// high. The overlay is skipped while the summary is not ready (null) and when the area or
        /// body is too small for readable lines.
        /// </summary>
        private static void DrawFolderIcon(
            Graphics g,
            int areaX,
            int areaY,
            int areaSize,
            FolderSummaryResult summary,
            Font textFont)
        {
            int folderW = Math.Max(40, (int)(areaSize * 0.88f));
            int folderH = Math.Max(36, (int)(areaSize * 0.88f));
            int folderX = areaX + (areaSize - folderW) / 2;
            int folderY = areaY + (areaSize - folderH) / 2;
            int tabW = (int)(folderW * 0.42f);
            int tabH = Math.Max(5, (int)(folderH * 0.10f));
            int bodyY = folderY + tabH + 2;
            int bodyH = folderH - tabH - 2;

            using (SolidBrush tabBrush = new SolidBrush(Color.FromArgb(196, 144, 52)))
            using (SolidBrush bodyBrush = new SolidBrush(Color.FromArgb(236, 184, 84)))
            using (Pen edgePen = new Pen(Color.FromArgb(120, 86, 26), 1.5f))
            {
                g.FillRectangle(tabBrush, folderX, folderY, tabW, tabH + 2);
                g.FillRectangle(tabBrush, folderX, folderY + tabH, folderW, folderH - tabH);
                g.FillRectangle(bodyBrush, folderX, bodyY, folderW, bodyH);
                g.DrawRectangle(edgePen, folderX, bodyY, folderW, bodyH);
            }

            if (summary == null || areaSize < 96 || bodyH < 32)
            {
                return;
            }

            List<FolderStatItem> visibleItems = new List<FolderStatItem>(summary.Items);
            // A folder holding only subfolders still shows one line, with the subfolder count.
            if (visibleItems.Count == 0 && summary.SubFolderCount > 0)
            {
                visibleItems.Add(new FolderStatItem(
                    FolderMediaKind.Other,
                    string.Format("フォルダ {0}件", summary.SubFolderCount),
                    0,
                    false));
            }

            if (visibleItems.Count == 0)
            {
                return;
            }

            int innerPadX = Math.Max(4, (int)(folderW * 0.04f));
            int innerPadY = Math.Max(2, (int)(bodyH * 0.03f));
            int infoX = folderX + innerPadX;
            int infoY = bodyY + innerPadY;
            int infoW = Math.Max(16, folderW - innerPadX * 2);
            int infoH = Math.Max(16, bodyH - innerPadY * 2);

            int lineHeight = 18;
            // Lines are 18 pixels high. When there are more items than fit, the first maxLines - 1
            // are kept and the rest are merged into one line showing the sum of their counts.
            // Example: an info height of 60 fits 3 lines, so 5 items become 2 kept lines plus a
            // line for the last 3. The merged line is added only if that sum is positive.
            int maxLines = Math.Max(1, (infoH - 6) / lineHeight);
            if (visibleItems.Count > maxLines)
            {
                int restCount = 0;
                int keepHeadCount = Math.Max(1, maxLines - 1);
                for (int i = keepHeadCount; i < visibleItems.Count; i++)
                {
                    restCount += visibleItems[i].Count;
                }
                visibleItems.RemoveRange(keepHeadCount, visibleItems.Count - keepHeadCount);
                if (restCount > 0)
                {
                    visibleItems.Add(new FolderStatItem(FolderMediaKind.Other, string.Format("他 {0}枚", restCount), restCount, false));
                }
            }

            // The overlay block is sized to its lines (capped at the info area) and centered
            // vertically in the body.
            int blockH = Math.Min(infoH, visibleItems.Count * lineHeight + 6);
            int y = infoY + (infoH - blockH) / 2;

            using (SolidBrush overlayBrush = new SolidBrush(Color.FromArgb(215, 22, 24, 30)))
            using (Pen overlayEdgePen = new Pen(Color.FromArgb(160, 90, 65, 20), 1f))
            using (SolidBrush animLineBrush = new SolidBrush(Color.FromArgb(52, 56, 189, 248)))
            using (Pen animLineBorderPen = new Pen(Color.FromArgb(56, 189, 248), 1.3f))
            using (SolidBrush archiveBrush = new SolidBrush(Color.FromArgb(185, 32, 108, 174)))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                sf.Trimming = StringTrimming.EllipsisCharacter;
                sf.FormatFlags = StringFormatFlags.NoWrap;

                g.FillRectangle(overlayBrush, infoX, y, infoW, blockH);
                g.DrawRectangle(overlayEdgePen, infoX, y, infoW, blockH);

                for (int i = 0; i < visibleItems.Count; i++)
                {
                    FolderStatItem item = visibleItems[i];
                    int lineY = y + 3 + i * lineHeight;
                    Rectangle laneRect = new Rectangle(infoX + 4, lineY + 1, Math.Max(8, infoW - 8), lineHeight - 2);

                    // Animated entries get a tinted lane with a border; archive entries get a
                    // filled lane. Other kinds are drawn as text only.
                    if (item.IsAnimated)
                    {
                        g.FillRectangle(animLineBrush, laneRect);
                        g.DrawRectangle(animLineBorderPen, laneRect);
                    }
                    else if (item.MediaKind == FolderMediaKind.Archive)
                    {
                        g.FillRectangle(archiveBrush, laneRect);
                    }

                    Color lineColor = GetFolderStatTextColor(item);
                    using (SolidBrush brush = new SolidBrush(lineColor))
                    {
                        g.DrawString(item.DisplayText, textFont, brush, laneRect, sf);
                    }
                }
            }
        }

        /// <summary>
        /// The animated flag takes precedence over the media kind when choosing the text color.
        /// </summary>
        private static Color GetFolderStatTextColor(FolderStatItem item)
        {
            if (item.IsAnimated)
            {
                return Color.FromArgb(145, 230, 255);
            }
            switch (item.MediaKind)
            {
                case FolderMediaKind.Png: return Color.FromArgb(110, 215, 140);
                case FolderMediaKind.Webp: return Color.FromArgb(245, 130, 140);
                case FolderMediaKind.Gif: return Color.FromArgb(210, 150, 235);
                case FolderMediaKind.Archive: return Color.White;
                default: return Color.FromArgb(232, 234, 238);
            }
        }

        /// <summary>
        /// Draws a smaller gray folder (56% of the area) with an upward arrow made of three
        /// round-capped lines. The pen width scales with the area, but is never below 2 pixels.
        /// </summary>
        private static void DrawParentFolderIcon(Graphics g, int areaX, int areaY, int areaSize)
        {
            int folderW = Math.Max(32, (int)(areaSize * 0.56f));
            int folderH = Math.Max(LabelHeight, (int)(folderW * 0.76f));
            int folderX = areaX + (areaSize - folderW) / 2;
            int folderY = areaY + (areaSize - folderH) / 2;

            using (SolidBrush folderBrush = new SolidBrush(Color.FromArgb(88, 94, 104)))
            using (Pen arrowPen = new Pen(Color.White, Math.Max(2f, areaSize * 0.03f)))
            {
                arrowPen.StartCap = LineCap.Round;
                arrowPen.EndCap = LineCap.Round;

                g.FillRectangle(folderBrush, folderX, folderY + 4, folderW, folderH - 4);
                g.FillRectangle(folderBrush, folderX, folderY, (int)(folderW * 0.4f), 6);

                int centerX = folderX + (folderW / 2);
                int topY = folderY + (int)(folderH * 0.30f);
                int bottomY = folderY + (int)(folderH * 0.78f);
                int headSize = Math.Max(5, folderW / 5);
                g.DrawLine(arrowPen, centerX, bottomY, centerX, topY);
                g.DrawLine(arrowPen, centerX, topY, centerX - headSize, topY + headSize);
                g.DrawLine(arrowPen, centerX, topY, centerX + headSize, topY + headSize);
            }
        }

        /// <summary>
        /// Draws a book with an offset shadow, a striped spine, and the archive's cached thumbnail
        /// in the page area right of the spine. It works because archive entries put their path in
        /// _files, so the cache holds an image under the same grid index. Without a thumbnail, the
        /// extension text is centered there instead. An extension badge is always drawn at the
        /// top-right corner.
        /// </summary>
        private static void DrawArchiveBookIcon(
            Graphics g,
            ThumbnailCacheService cacheService,
            int index,
            int areaX,
            int areaY,
            int areaSize,
            string path,
            Font badgeFont)
        {
            int bookW = Math.Max(40, (int)(areaSize * 0.82f));
            int bookH = Math.Max(44, (int)(areaSize * 0.90f));
            int bookX = areaX + (areaSize - bookW) / 2 - 1;
            int bookY = areaY + (areaSize - bookH) / 2 - 1;
            int spineW = Math.Max(CellPadding, (int)(bookW * 0.15f));
            int shadowOffset = Math.Max(3, (int)(areaSize * 0.025f));

            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(190, 200, 214)))
            using (SolidBrush bookBrush = new SolidBrush(Color.FromArgb(34, 48, 64)))
            using (SolidBrush spineBrush = new SolidBrush(Color.FromArgb(36, 114, 174)))
            using (SolidBrush lineBrush = new SolidBrush(Color.FromArgb(165, 218, 250)))
            using (Pen outlinePen = new Pen(Color.FromArgb(78, 168, 222), 2f))
            using (Pen innerLinePen = new Pen(Color.FromArgb(20, 48, 76), 1.5f))
            using (SolidBrush badgeBrush = new SolidBrush(Color.FromArgb(230, 28, 108, 168)))
            using (SolidBrush badgeTextBrush = new SolidBrush(Color.White))
            using (StringFormat badgeSf = new StringFormat())
            {
                badgeSf.Alignment = StringAlignment.Center;
                badgeSf.LineAlignment = StringAlignment.Center;

                g.FillRectangle(shadowBrush, bookX + shadowOffset, bookY + shadowOffset, bookW, bookH);
                g.FillRectangle(bookBrush, bookX, bookY, bookW, bookH);
                g.FillRectangle(spineBrush, bookX, bookY, spineW, bookH);

                // The three spine stripes sit at 22%, 50% and 78% of the book height.
                int lineWidth = Math.Max(4, spineW - 4);
                int lineThickness = Math.Max(2, bookH / 28);
                int lineDrawX = bookX + (spineW - lineWidth) / 2;
                g.FillRectangle(lineBrush, lineDrawX, bookY + (int)(bookH * 0.22f), lineWidth, lineThickness);
                g.FillRectangle(lineBrush, lineDrawX, bookY + (int)(bookH * 0.50f), lineWidth, lineThickness);
                g.FillRectangle(lineBrush, lineDrawX, bookY + (int)(bookH * 0.78f), lineWidth, lineThickness);
                g.DrawLine(innerLinePen, bookX + spineW, bookY + 1, bookX + spineW, bookY + bookH - 1);

                int innerPadding = Math.Max(3, (int)(areaSize * 0.03f));
                int innerX = bookX + spineW + innerPadding;
                int innerY = bookY + innerPadding;
                int innerW = Math.Max(8, bookW - spineW - innerPadding * 2);
                int innerH = Math.Max(8, bookH - innerPadding * 2);
                // The badge shows the display extension in upper case without its dot. When there
                // is no extension, "ZIP" is shown.
                string ext = ZipArchiveService.GetDisplayExtension(path).TrimStart('.').ToUpperInvariant();
                if (string.IsNullOrEmpty(ext))
                {
                    ext = "ZIP";
                }

                bool drawn = false;
                cacheService.DrawThumbnail(index, delegate(Bitmap thumb)
                {
                    float scale = Math.Min((float)innerW / thumb.Width, (float)innerH / thumb.Height);
                    int drawW = Math.Max(1, (int)Math.Round(thumb.Width * scale));
                    int drawH = Math.Max(1, (int)Math.Round(thumb.Height * scale));
                    int drawX = innerX + (innerW - drawW) / 2;
                    int drawY = innerY + (innerH - drawH) / 2;
                    if (drawW == thumb.Width && drawH == thumb.Height)
                    {
                        g.DrawImageUnscaled(thumb, drawX, drawY);
                    }
                    else
                    {
                        g.DrawImage(thumb, drawX, drawY, drawW, drawH);
                    }
                    drawn = true;
                });
                if (!drawn)
                {
                    RectangleF innerRect = new RectangleF(innerX, innerY, innerW, innerH);
                    g.DrawString(ext, badgeFont, badgeTextBrush, innerRect, badgeSf);
                }
                g.DrawRectangle(outlinePen, bookX, bookY, bookW, bookH);

                // The badge width follows the page width, kept within 28..64 pixels. The height is
                // half the width, kept within 16..32, and the font is 45% of the height, at least
                // 7.5 points. A font is created per call because its size varies.
                int extBadgeW = Math.Min(64, Math.Max(28, innerW));
                int extBadgeH = Math.Min(32, Math.Max(16, extBadgeW / 2));
                float extFontSize = Math.Max(7.5f, extBadgeH * 0.45f);
                using (Font extFont = new Font("Yu Gothic UI", extFontSize, FontStyle.Bold))
                {
                    g.FillRectangle(badgeBrush, bookX + bookW - extBadgeW - 2, bookY + 2, extBadgeW, extBadgeH);
                    g.DrawString(ext, extFont, badgeTextBrush, new RectangleF(bookX + bookW - extBadgeW - 2, bookY + 2, extBadgeW, extBadgeH), badgeSf);
                }
            }
        }

        /// <summary>
        /// Stores the path for the click handler before showing the menu. The handler reads it
        /// after the menu closes. An empty path shows nothing.
        /// </summary>
        private void ShowFolderContextMenu(Control owner, Point location, string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }
            _contextFolderPath = folderPath;
            _folderContextMenu.Show(owner, location);
        }

        /// <summary>
        /// Checks again that the directory exists, since it may have been removed while the menu
        /// was open. The path is quoted so spaces survive as one argument to explorer.exe. Failures
        /// to start the process are swallowed.
        /// </summary>
        private void OnOpenContextFolderClick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_contextFolderPath) || !Directory.Exists(_contextFolderPath))
            {
                return;
            }
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", "\"" + _contextFolderPath + "\"");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Timers are stopped before disposal so no tick runs against disposed services. The
        /// services and the menu are owned here and disposed with the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _smoothScrollTimer.Stop();
                _smoothScrollTimer.Dispose();

                _sizeDebounceTimer.Stop();
                _sizeDebounceTimer.Dispose();
                _animTimer.Stop();
                _animTimer.Dispose();
                _cacheService.Dispose();
                _folderSummaryService.Dispose();
                _folderContextMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Child control that paints the grid and forwards mouse input to its owner. It reads the
        /// owner's private state directly.
        /// </summary>
        private sealed class GridCanvasPanel : Control
        {
            private readonly ThumbnailGridControl _owner;

            public GridCanvasPanel(ThumbnailGridControl owner)
            {
                _owner = owner;
                // User painting with double buffering and all painting in WM_PAINT avoids the
                // background erase flicker. ResizeRedraw repaints the whole canvas when it
                // resizes.
                SetStyle(
                    ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer,
                    true);

                BackColor = Color.FromArgb(26, 26, 26);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                _owner.PaintGrid(e.Graphics, ClientSize.Width, ClientSize.Height);
            }

            /// <summary>
            /// Any button press selects the cell under the pointer and takes focus. Only the middle
            /// button activates on press. Selection is set directly without scrolling, because a
            /// clicked cell is already on screen.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                Focus();
                int idx = _owner.HitTestIndex(e.Location);
                if (idx >= 0)
                {
                    _owner._selectedIndex = idx;
                    Invalidate();

                    if (e.Button == MouseButtons.Middle)
                    {
                        _owner.ActivateIndex(idx, true);
                    }
                }
            }

            /// <summary>
            /// Right-click opens the context menu on release, and only for folder entries. Archives
            /// and the parent entry get no menu.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button == MouseButtons.Right)
                {
                    int idx = _owner.HitTestIndex(e.Location);
                    if (idx >= 0 && idx < _owner._entries.Count && _owner._entries[idx].Kind == GridItemKind.Folder)
                    {
                        _owner.ShowFolderContextMenu(this, e.Location, _owner._entries[idx].FullPath);
                    }
                }
            }

            /// <summary>
            /// Left double-click activates the cell: images raise ThumbnailDoubleClicked, other
            /// kinds raise ItemActivated.
            /// </summary>
            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                if (e.Button == MouseButtons.Left)
                {
                    int idx = _owner.HitTestIndex(e.Location);
                    if (idx >= 0)
                    {
                        _owner.ActivateIndex(idx, false);
                    }
                }
            }

            /// <summary>
            /// Wheel input takes the same smooth-scroll path that other controls can reach through
            /// HandleExternalWheelDelta.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                _owner.HandleExternalWheelDelta(e.Delta);
            }
        }
    }
}

/*
 * Renders a bitmap scaled to fit the client area onto an offscreen Skia surface, then copies those
 * pixels into a GDI+ bitmap that OnPaint draws to the screen. Zoom is a multiplier on that fit
 * scale, and pan is a pixel offset from the centred position. The mouse handlers change both
 * values, and ClampPan keeps the image from being dragged past its edges. Each change raises
 * ZoomStateChanged and StatusInfoChanged so a host can refresh. Clicks, double-clicks, the middle
 * button and the wheel become events for play/pause, fullscreen, returning to thumbnails, closing
 * and page steps. Overlays are drawn over the image in a fixed order on every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using SkiaSharp;
using Miruka.Models;

namespace Miruka.Controls
{
    /// <summary>
    /// Image canvas rendering engine using SkiaSharp.
    /// Supports standard left-drag panning and padding-free right-click dual-axis gestures.
    /// </summary>
    public sealed class ImageCanvasControl : Control
    {
        /// <summary>
        /// Zoom limits used by AdjustZoom and by the right-drag gesture. Zoom is relative to the
        /// fit scale, so 1.0 shows the whole image fitted to the window and 16.0 shows sixteen
        /// times that size.
        /// </summary>
        private const float MinZoom = 0.25f;
        private const float MaxZoom = 16.0f;
        /// <summary>
        /// Pixels a press must move along either axis before it becomes a gesture or drag. Smaller
        /// moves are still treated as a click when the button is released.
        /// </summary>
        private const int RightGestureDeadZonePx = 5;
        private const int LeftDragDeadZonePx = 4;

        /// <summary>
        /// The image drawn on each paint, and null when there is none, in which case the empty
        /// message is shown. It is either a caller's bitmap or _tempOwnedBitmap.
        /// </summary>
        private SKBitmap? _currentBitmap;
        private SKBitmap? _tempOwnedBitmap; // Temporary owner when receiving a GDI fallback thumbnail
        /// <summary>
        /// The offscreen GDI+ bitmap and Skia surface are allocated together by EnsureBackBuffer
        /// and can be larger than the client area. _surfaceWidth and _surfaceHeight record their
        /// allocated size.
        /// </summary>
        private Bitmap? _gdiBackBuffer;
        private SKSurface? _skSurface;
        private int _surfaceWidth;
        private int _surfaceHeight;

        // Zoom & Pan state
        private float _zoomFactor;
        /// <summary>
        /// Pixel offset of the image from its centred position, applied after fit scaling and zoom.
        /// ClampPan forces it to zero whenever zoom is at or below about 1.
        /// </summary>
        private float _panX;
        private float _panY;

        // Left drag panning state
        private bool _isLeftDown;
        private bool _isLeftDragging;
        /// <summary>
        /// Set when a left release counted as a single click. A double-click that follows uses it
        /// to send the play/pause request a second time, which cancels the first one.
        /// </summary>
        private bool _didFireLeftClick;
        private Point _leftDownPoint;
        private Point _lastLeftPoint;

        // Right gesture state
        private bool _isRightDown;
        private bool _isRightGesturing;
        private Point _rightDownPoint;
        /// <summary>
        /// Zoom and pan captured at the right press. The gesture is computed from these values plus
        /// the total drag distance, not step by step, so dragging back to the press point restores
        /// the starting view.
        /// </summary>
        private float _gestureStartZoom;
        private float _gestureStartPanX;
        private float _gestureStartPanY;

        // Fullscreen & Modes state
        private bool _isFullscreen;
        /// <summary>
        /// Set by the host while a window resize is in progress. During that time the image is
        /// drawn with low-quality filtering; clearing the flag repaints at full quality.
        /// </summary>
        private bool _isResizing;
        private ImageInterpolationMode _interpolationMode;

        // Fullscreen Close Button State
        private bool _isHoveringCloseButton;
        private bool _isPressedCloseButton;

        // Fullscreen Page Overlay Info
        private int _currentPageNumber;
        private int _totalPages;
        /// <summary>
        /// Width in pixels that the page-number box needs, never less than 120. It is recomputed
        /// whenever the page info or the fullscreen state changes.
        /// </summary>
        private int _leftOverlayReservedWidth;

        // Boundary OSD States
        private string? _boundaryMessage;
        /// <summary>
        /// Used as a one-shot timer: ShowBoundaryMessage starts it and the first tick clears the
        /// message, so a notice stays on screen for about one second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _boundaryTimer;

        // Metadata overlay lines
        private List<string>? _metadataLines;
        /// <summary>
        /// When true, each metadata line is wrapped to the window width; when false, each line is
        /// drawn once and may run past the edge.
        /// </summary>
        private bool _isMetadataDetailed;
        private string _emptyMessage;

        // Public Events
        public event EventHandler<int>? PageStepRequested;          // Dir: -1=Prev, 1=Next
        public event EventHandler? ToggleFullscreenRequested;
        public event EventHandler? ZoomStateChanged;
        public event EventHandler? CloseRequested;
        public event EventHandler? ReturnToThumbnailRequested;
        public event EventHandler? LeftClickPlayPauseRequested;
        public event EventHandler? StatusInfoChanged;

        public ImageCanvasControl()
        {
            // UserPaint and AllPaintingInWmPaint, together with the empty OnPaintBackground, mean
            // every pixel comes from OnPaint with no separate erase. ResizeRedraw repaints on
            // every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(30, 30, 30);
            _zoomFactor = 1.0f;
            _panX = 0.0f;
            _panY = 0.0f;
            // Starting width used before any page info arrives; UpdateReservedOverlayWidth
            // replaces it.
            _leftOverlayReservedWidth = 110;
            _emptyMessage = "フォルダをここにドラッグ＆ドロップしてください";

            _boundaryTimer = new System.Windows.Forms.Timer();
            // Interval in milliseconds, which sets how long a notice stays visible.
            _boundaryTimer.Interval = 1000;
            _boundaryTimer.Tick += OnBoundaryTimerTick;
        }

        public bool IsFullscreen
        {
            get => _isFullscreen;
            set
            {
                if (_isFullscreen != value)
                {
                    _isFullscreen = value;
                    // The close button is drawn and hit-tested only in fullscreen. Leaving
                    // fullscreen therefore clears its hover and pressed flags and the hand cursor,
                    // so none of them stays stuck.
                    if (!_isFullscreen)
                    {
                        _isHoveringCloseButton = false;
                        _isPressedCloseButton = false;
                        Cursor = Cursors.Default;
                    }
                    UpdateReservedOverlayWidth();
                    Invalidate();
                }
            }
        }

        public bool IsResizing
        {
            get => _isResizing;
            set
            {
                if (_isResizing != value)
                {
                    _isResizing = value;
                    // Only the change back to false triggers a repaint, so the image is redrawn
                    // with normal filtering. While resizing, repaints come from ResizeRedraw.
                    if (!_isResizing)
                    {
                        Invalidate();
                    }
                }
            }
        }

        public ImageInterpolationMode InterpolationMode
        {
            get => _interpolationMode;
            set
            {
                if (_interpolationMode != value)
                {
                    _interpolationMode = value;
                    // The status text includes the interpolation mode, so status listeners are
                    // notified along with the repaint.
                    RaiseStatusInfoChanged();
                    Invalidate();
                }
            }
        }

        public bool IsZoomedOrPanned
        {
            // Values that round to the default count as not zoomed: zoom within 0.005 of 1 and pan
            // within half a pixel. For example, zoom 1.004 with pan 0.3 returns false. The wheel
            // and a right click use this to choose between resetting the view and stepping pages
            // or returning.
            get => Math.Abs(_zoomFactor - 1.0f) > 0.005f || Math.Abs(_panX) > 0.5f || Math.Abs(_panY) > 0.5f;
        }

        public bool IsDraggingOrGesturing
        {
            // True from press to release of the left or right button, including presses that never
            // pass the dead zone.
            get => _isLeftDown || _isRightDown;
        }

        public float ZoomFactor => _zoomFactor;

        public int LeftOverlayReservedWidth => _leftOverlayReservedWidth;

        public void SetPageInfo(int currentPageNumber, int totalPages)
        {
            _currentPageNumber = currentPageNumber;
            _totalPages = totalPages;
            // The page text width depends on the digit counts, so the reserved width is measured
            // again.
            UpdateReservedOverlayWidth();
            Invalidate();
        }

        public void SetEmptyMessage(string message)
        {
            // Null is stored as an empty string, which OnPaint treats as no hint to draw.
            _emptyMessage = message ?? string.Empty;
            Invalidate();
        }

        public void SetMetadataLines(List<string>? lines)
        {
            SetMetadataLines(lines, false);
        }

        public void SetMetadataLines(List<string>? lines, bool isDetailed)
        {
            // The list is stored as given, and every paint draws whatever it then contains.
            _metadataLines = lines;
            _isMetadataDetailed = isDetailed;
            Invalidate();
        }

        /// <summary>
        /// Assigns a raw SKBitmap for clean SkiaSharp rendering, resetting zoom if requested.
        /// </summary>
        public void SetBitmap(SKBitmap? bitmap, bool resetZoom)
        {
            // Frees any thumbnail converted earlier. The bitmap passed in is only referenced and
            // never disposed here, so it must stay alive while it is shown.
            DisposeTempOwnedBitmap();
            _currentBitmap = bitmap;
            // When resetZoom is false, the existing zoom and pan carry over to the new bitmap.
            if (resetZoom)
            {
                _zoomFactor = 1.0f;
                _panX = 0.0f;
                _panY = 0.0f;
                RaiseZoomStateChanged();
            }
            Invalidate();
            RaiseStatusInfoChanged();
        }

        /// <summary>
        /// Assigns a raw GDI+ thumbnail as a temporary fallback bitmap, resetting zoom if requested.
        /// </summary>
        public void SetTemporaryThumbnail(Bitmap? gdiThumb, bool resetZoom)
        {
            DisposeTempOwnedBitmap();
            // The converted copy is owned by this control. It is freed by the next SetBitmap,
            // SetTemporaryThumbnail or Dispose. A null or zero-size thumbnail leaves the canvas
            // with no bitmap and shows the empty message.
            _tempOwnedBitmap = ConvertGdiToSkBitmap(gdiThumb);
            _currentBitmap = _tempOwnedBitmap;

            if (resetZoom)
            {
                _zoomFactor = 1.0f;
                _panX = 0.0f;
                _panY = 0.0f;
                RaiseZoomStateChanged();
            }
            Invalidate();
            RaiseStatusInfoChanged();
        }

        private void DisposeTempOwnedBitmap()
        {
            if (_tempOwnedBitmap != null)
            {
                // Clears the drawn reference before disposing, so a paint never reads from a
                // disposed bitmap.
                if (ReferenceEquals(_currentBitmap, _tempOwnedBitmap))
                {
                    _currentBitmap = null;
                }
                _tempOwnedBitmap.Dispose();
                _tempOwnedBitmap = null;
            }
        }

        /// <summary>
        /// Returns null for null or zero-size input. GDI+ 32bpp premultiplied ARGB is stored in
        /// memory as B, G, R, A bytes, which matches Skia Bgra8888 premultiplied. The bytes are
        /// therefore copied unchanged: first from the locked GDI+ memory into a managed array, then
        /// from that array into the Skia pixel memory.
        /// </summary>
        private static SKBitmap? ConvertGdiToSkBitmap(Bitmap? gdi)
        {
            if (gdi == null || gdi.Width <= 0 || gdi.Height <= 0) return null;

            var info = new SKImageInfo(gdi.Width, gdi.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            var skBitmap = new SKBitmap(info);

            var data = gdi.LockBits(new Rectangle(0, 0, gdi.Width, gdi.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Byte count is the row stride times the height. For example, 200×100 at 4 bytes
                // per pixel gives a stride of 800 and 80,000 bytes.
                int bytes = Math.Abs(data.Stride) * gdi.Height;
                byte[] buffer = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, bytes);
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, skBitmap.GetPixels(), bytes);
            }
            finally
            {
                // Unlocking in finally keeps the GDI+ bitmap from staying locked if a copy throws.
                gdi.UnlockBits(data);
            }
            return skBitmap;
        }

        public void ResetZoom()
        {
            // Does nothing when the view is already at the default, so no extra event or repaint
            // happens.
            if (IsZoomedOrPanned)
            {
                _zoomFactor = 1.0f;
                _panX = 0.0f;
                _panY = 0.0f;
                RaiseZoomStateChanged();
                Invalidate();
            }
        }

        public void AdjustZoom(float deltaFactor)
        {
            if (_currentBitmap == null) return;
            // Adds the delta linearly, clamps the result to 0.25–16 and snaps it to 1 when within
            // 0.005. Pan is then scaled by the same ratio so the point at the view centre stays in
            // place. For example, zoom 2, pan 100 and delta +1 give zoom 3, ratio 1.5 and pan 150.
            // The call is ignored when there is no bitmap.
            float newZoom = _zoomFactor + deltaFactor;
            if (newZoom < MinZoom) newZoom = MinZoom;
            else if (newZoom > MaxZoom) newZoom = MaxZoom;

            // Snapping to exactly 1 makes IsZoomedOrPanned report the default view and makes
            // ClampPan zero the pan.
            if (Math.Abs(newZoom - 1.0f) < 0.005f) newZoom = 1.0f;

            float ratio = newZoom / _zoomFactor;
            _zoomFactor = newZoom;

            _panX *= ratio;
            _panY *= ratio;

            ClampPan();
            RaiseZoomStateChanged();
            Invalidate();
        }

        public void ShowBoundaryMessage(string message)
        {
            _boundaryMessage = message;
            // Stopping before starting restarts the one-second countdown when messages arrive in
            // quick succession. A null or empty message removes the notice at once and does not
            // start the timer.
            _boundaryTimer.Stop();
            if (!string.IsNullOrEmpty(message))
            {
                _boundaryTimer.Start();
            }
            Invalidate();
        }

        private void OnBoundaryTimerTick(object? sender, EventArgs e)
        {
            // Stopped on the first tick, so each message causes only one tick.
            _boundaryTimer.Stop();
            _boundaryMessage = null;
            Invalidate();
        }

        private void UpdateReservedOverlayWidth()
        {
            // With no pages, the minimum of 120 is used.
            if (_totalPages <= 0)
            {
                _leftOverlayReservedWidth = 120;
                return;
            }

            // Measured with the same 24-point bold paint settings as DrawFullscreenPageOverlay,
            // plus 56 px, with a floor of 120. For example, text 70 px wide gives 126, and text 50
            // px wide gives 106, which is raised to 120.
            string testStr = $"{_currentPageNumber} / {_totalPages}";
            using (var paint = new SKPaint())
            {
                paint.TextSize = 24f;
                paint.IsAntialias = true;
                paint.Typeface = SKTypeface.FromFamilyName("Yu Gothic UI", SKFontStyle.Bold);
                float textWidth = paint.MeasureText(testStr);
                int w = (int)Math.Ceiling(textWidth) + 56;
                _leftOverlayReservedWidth = w < 120 ? 120 : w;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so that later wheel messages reach this control.
            Focus();

            if (e.Button == MouseButtons.Middle)
            {
                RaiseToggleFullscreen();
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Fullscreen close button click down check
                if (_isFullscreen)
                {
                    // A press on the close button only arms it, and the close happens on release.
                    // The press is not recorded as the start of a left drag or click.
                    var closeRect = GetCloseButtonRect(ClientSize.Width);
                    if (closeRect.Contains(e.X, e.Y))
                    {
                        _isPressedCloseButton = true;
                        Invalidate();
                        return;
                    }
                }

                _isLeftDown = true;
                _isLeftDragging = false;
                _leftDownPoint = e.Location;
                _lastLeftPoint = e.Location;
            }
            else if (e.Button == MouseButtons.Right)
            {
                _isRightDown = true;
                _isRightGesturing = false;
                _rightDownPoint = e.Location;
                // Snapshot that OnMouseMove uses as the fixed base for the whole right-drag
                // gesture.
                _gestureStartZoom = _zoomFactor;
                _gestureStartPanX = _panX;
                _gestureStartPanY = _panY;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Update close button hover state when fullscreen
            if (_isFullscreen)
            {
                // Hover is checked on every move in fullscreen, so the button highlights and the
                // cursor changes as soon as the pointer enters it.
                var closeRect = GetCloseButtonRect(ClientSize.Width);
                bool hover = closeRect.Contains(e.X, e.Y);
                if (hover != _isHoveringCloseButton)
                {
                    _isHoveringCloseButton = hover;
                    Cursor = hover ? Cursors.Hand : Cursors.Default;
                    Invalidate();
                }

                if (_isPressedCloseButton) return; // Constrain mouse movements while pressing close button
            }

            // Left button dragging (image movement panning)
            if (_isLeftDown && (e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                int dx = e.X - _leftDownPoint.X;
                int dy = e.Y - _leftDownPoint.Y;

                if (!_isLeftDragging)
                {
                    // The dead zone is measured from the press point, so slow movement still adds
                    // up until it crosses the threshold.
                    if (Math.Abs(dx) >= LeftDragDeadZonePx || Math.Abs(dy) >= LeftDragDeadZonePx)
                    {
                        _isLeftDragging = true;
                    }
                }

                // Pans only when zoomed in, because ClampPan holds pan at zero otherwise. Each
                // move adds only the movement since the previous point.
                if (_isLeftDragging && _currentBitmap != null && _zoomFactor > 1.005f)
                {
                    _panX += (e.X - _lastLeftPoint.X);
                    _panY += (e.Y - _lastLeftPoint.Y);
                    ClampPan();
                    _lastLeftPoint = e.Location;
                    RaiseZoomStateChanged();
                    Invalidate();
                }
                else
                {
                    // Keeping the last point current means no built-up distance jumps the image
                    // when panning begins.
                    _lastLeftPoint = e.Location;
                }
            }

            // Right button dual-axis Padding-Free Zoom gesture
            if (_isRightDown && (e.Button & MouseButtons.Right) == MouseButtons.Right)
            {
                int dx = e.X - _rightDownPoint.X;
                int dy = e.Y - _rightDownPoint.Y;

                if (!_isRightGesturing)
                {
                    if (Math.Abs(dx) >= RightGestureDeadZonePx || Math.Abs(dy) >= RightGestureDeadZonePx)
                    {
                        _isRightGesturing = true;
                    }
                }

                if (_isRightGesturing && _currentBitmap != null)
                {
                    // Right or down zooms in, and left or up zooms out. The scale grows
                    // exponentially: 100 px multiplies zoom by e^0.5, about 1.65, and about 139 px
                    // doubles it. Starting from zoom 1, a drag of 100 right and 39 down gives
                    // about 2.0.
                    float combinedDelta = dx + dy;
                    float zoomFactor = (float)Math.Exp(combinedDelta * 0.005);
                    float targetZoom = _gestureStartZoom * zoomFactor;

                    if (targetZoom < MinZoom) targetZoom = MinZoom;
                    else if (targetZoom > MaxZoom) targetZoom = MaxZoom;

                    float ratio = targetZoom / _gestureStartZoom;

                    float centerX = Width * 0.5f;
                    float centerY = Height * 0.5f;
                    // Anchors the zoom at the press point. px and py give the press point relative
                    // to the view centre, and the image point under it keeps its screen position
                    // because new pan = p − (p − startPan) × ratio. For example, a press 200 px
                    // right of centre with start pan 0 and ratio 2 gives pan −200. ClampPan may
                    // then shift the image near an edge.
                    float px = _rightDownPoint.X - centerX;
                    float py = _rightDownPoint.Y - centerY;

                    _zoomFactor = targetZoom;
                    _panX = px - (px - _gestureStartPanX) * ratio;
                    _panY = py - (py - _gestureStartPanY) * ratio;

                    ClampPan();
                    RaiseZoomStateChanged();
                    Invalidate();
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
            {
                // The close fires only if the release is still over the button in fullscreen.
                // Moving off the button before releasing cancels it.
                if (_isPressedCloseButton)
                {
                    _isPressedCloseButton = false;
                    Invalidate();

                    if (_isFullscreen)
                    {
                        var closeRect = GetCloseButtonRect(ClientSize.Width);
                        if (closeRect.Contains(e.X, e.Y))
                        {
                            CloseRequested?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    return;
                }

                bool wasDown = _isLeftDown;
                bool wasDragging = _isLeftDragging;

                _isLeftDown = false;
                _isLeftDragging = false;

                // A release that never passed the dead zone counts as a click and requests
                // play/pause, and this is recorded for a possible double-click. A drag release, or
                // a release with no recorded press, clears the record.
                if (wasDown && !wasDragging)
                {
                    _didFireLeftClick = true;
                    LeftClickPlayPauseRequested?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _didFireLeftClick = false;
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                bool wasGesturing = _isRightGesturing;
                _isRightDown = false;
                _isRightGesturing = false;

                // A right click without a gesture first resets any zoom. Only when the view is
                // already at the default does it ask the host to return to thumbnails.
                if (!wasGesturing)
                {
                    if (IsZoomedOrPanned)
                    {
                        ResetZoom();
                    }
                    else
                    {
                        ReturnToThumbnailRequested?.Invoke(this, EventArgs.Empty);
                    }
                }
                else
                {
                    // Repaints so the zoom-percent notice, which is drawn only while a gesture is
                    // active, disappears.
                    Invalidate();
                }
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left)
            {
                if (_isFullscreen)
                {
                    var closeRect = GetCloseButtonRect(ClientSize.Width);
                    if (closeRect.Contains(e.X, e.Y))
                    {
                        return; // Suppress fullscreen transition completely when double-clicking the Close X button
                    }
                }

                // Clearing the press state means the second press's release is not counted as
                // another click.
                _isLeftDown = false;
                _isLeftDragging = false;

                // Revert the single click play/pause action that just fired on MouseUp
                if (_didFireLeftClick)
                {
                    _didFireLeftClick = false;
                    LeftClickPlayPauseRequested?.Invoke(this, EventArgs.Empty);
                }

                RaiseToggleFullscreen();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            HandleWheelDelta(e.Delta);
        }

        public void HandleWheelDelta(int delta)
        {
            // Sends one event per call, whatever the size of the delta. While zoomed or panned, a
            // wheel turn only resets the view. Otherwise a negative delta steps to the next page
            // (+1) and a positive delta steps to the previous page (−1). The method is public so a
            // host can forward wheel input from elsewhere.
            if (delta == 0) return;

            if (IsZoomedOrPanned)
            {
                ResetZoom();
                return;
            }

            int direction = (delta < 0) ? 1 : -1;
            PageStepRequested?.Invoke(this, direction);
        }

        /// <summary>
        /// Left empty so nothing is erased before OnPaint, which clears the canvas itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Suppress background paint
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int viewW = ClientSize.Width;
            int viewH = ClientSize.Height;
            // A minimised or zero-size control skips painting.
            if (viewW <= 0 || viewH <= 0) return;

            EnsureBackBuffer(viewW, viewH);
            // If buffer allocation failed, nothing is drawn this time; the next paint tries again.
            if (_skSurface == null || _gdiBackBuffer == null) return;

            var canvas = _skSurface.Canvas;
            // Same colour as BackColor, so the area around the image matches the control.
            canvas.Clear(new SKColor(30, 30, 30));

            if (_currentBitmap != null && _currentBitmap.Width > 0 && _currentBitmap.Height > 0)
            {
                DrawImageFitted(canvas, viewW, viewH);
            }
            else if (!string.IsNullOrEmpty(_emptyMessage))
            {
                DrawCenteredHint(canvas, viewW, viewH, _emptyMessage);
            }

            // Draw Exif / File properties always visible (not hidden in fullscreen)
            if (_metadataLines != null && _metadataLines.Count > 0)
            {
                DrawMetadataOverlay(canvas, viewW, viewH);
            }

            // Draw Fullscreen Overlays (Page info and Close button)
            if (_isFullscreen && _totalPages > 0)
            {
                DrawFullscreenPageOverlay(canvas, viewW, viewH);
            }
            if (_isFullscreen)
            {
                DrawFullscreenCloseButton(canvas, viewW);
            }

            // Draw Zoom percentage / Boundary message
            if (_isRightGesturing && _currentBitmap != null)
            {
                // During a right gesture the zoom percent takes the place of any boundary message.
                // For example, zoom 1.456 shows 146%.
                string percentText = $"{(int)Math.Round(_zoomFactor * 100.0f)}%";
                DrawBoundaryOsd(canvas, viewW, viewH, percentText);
            }
            else if (!string.IsNullOrEmpty(_boundaryMessage))
            {
                DrawBoundaryOsd(canvas, viewW, viewH, _boundaryMessage);
            }

            // Flushing makes sure all pending drawing is in the surface before its pixels are
            // read.
            canvas.Flush();

            // Efficient memory copy from Skia surface directly to GDI+ memory
            var lockedData = _gdiBackBuffer.LockBits(new Rectangle(0, 0, viewW, viewH), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                var info = new SKImageInfo(viewW, viewH, SKColorType.Bgra8888, SKAlphaType.Premul);
                _skSurface.ReadPixels(info, lockedData.Scan0, lockedData.Stride, 0, 0);
            }
            finally
            {
                _gdiBackBuffer.UnlockBits(lockedData);
            }

            // Draws that region at one-to-one scale.
            e.Graphics.DrawImage(_gdiBackBuffer, 0, 0, new Rectangle(0, 0, viewW, viewH), GraphicsUnit.Pixel);
        }

        private void DrawImageFitted(SKCanvas canvas, int viewW, int viewH)
        {
            float bmpW = _currentBitmap!.Width;
            float bmpH = _currentBitmap.Height;
            // The fit scale is the smaller of the two ratios, so the whole image fits. For
            // example, 4000×3000 in 800×500 gives min(0.2, 0.1667) = 0.1667, a 666.7×500 image and
            // drawX 66.7 plus pan. At zoom 2 it becomes 1333×1000 with drawX −266.7.
            float fitScale = Math.Min(viewW / bmpW, viewH / bmpH);
            float totalScale = fitScale * _zoomFactor;
            float scaledW = bmpW * totalScale;
            float scaledH = bmpH * totalScale;

            float drawX = (viewW - scaledW) * 0.5f + _panX;
            float drawY = (viewH - scaledH) * 0.5f + _panY;

            var destRect = new SKRect(drawX, drawY, drawX + scaledW, drawY + scaledH);

            using (var paint = new SKPaint())
            {
                // Resizing uses cheap filtering for speed. The None mode uses nearest-neighbour
                // without antialiasing. Otherwise Medium is used when shrinking and High at or
                // above full size.
                if (_isResizing)
                {
                    paint.IsAntialias = false;
                    paint.FilterQuality = SKFilterQuality.Low;
                }
                else if (_interpolationMode == ImageInterpolationMode.None)
                {
                    paint.IsAntialias = false;
                    paint.FilterQuality = SKFilterQuality.None;
                }
                else
                {
                    paint.IsAntialias = true;
                    paint.FilterQuality = totalScale < 1.0f ? SKFilterQuality.Medium : SKFilterQuality.High;
                }
                canvas.DrawBitmap(_currentBitmap, destRect, paint);
            }
        }

        private static void DrawCenteredHint(SKCanvas canvas, int viewW, int viewH, string message)
        {
            using (var paint = new SKPaint())
            {
                paint.Color = new SKColor(180, 180, 180);
                paint.TextSize = 18f;
                paint.IsAntialias = true;
                paint.TextAlign = SKTextAlign.Center;
                paint.Typeface = SKTypeface.FromFamilyName("Yu Gothic UI");

                paint.GetFontMetrics(out var fm);
                // Ascent is negative, so subtracting half of ascent plus descent places the
                // baseline where the text sits vertically centred.
                float cy = viewH * 0.5f - (fm.Ascent + fm.Descent) * 0.5f;
                canvas.DrawText(message, viewW * 0.5f, cy, paint);
            }
        }

        private void DrawMetadataOverlay(SKCanvas canvas, int viewW, int viewH)
        {
            if (_metadataLines == null || _metadataLines.Count == 0) return;

            float leftX = 14.0f;
            float topY = _isFullscreen ? 56.0f : 14.0f; // Adjust to avoid clashing with fullscreen X button
            float textSize = 13.5f;
            float lineHeight = 20.0f;
            // Lines stop before reaching 66 px above the bottom edge; a long list is cut off, not
            // scrolled.
            float bottomLimit = viewH - 66.0f;
            // Wrap width is at least 200 px, even in very narrow windows.
            float maxWidth = Math.Max(200.0f, viewW - 28.0f);

            using (var outlinePaint = new SKPaint())
            using (var fillPaint = new SKPaint())
            {
                var typeface = SKTypeface.FromFamilyName("Yu Gothic UI", SKFontStyle.Bold);

                // Each line is drawn twice at the same position, first as a dark stroke outline
                // and then as a near-white fill, so it stays readable over any image.
                outlinePaint.Color = new SKColor(0, 0, 0, 225);
                outlinePaint.Style = SKPaintStyle.Stroke;
                outlinePaint.StrokeWidth = 3.2f;
                outlinePaint.StrokeJoin = SKStrokeJoin.Round;
                outlinePaint.TextSize = textSize;
                outlinePaint.IsAntialias = true;
                outlinePaint.Typeface = typeface;

                fillPaint.Color = new SKColor(255, 255, 255, 245);
                fillPaint.Style = SKPaintStyle.Fill;
                fillPaint.TextSize = textSize;
                fillPaint.IsAntialias = true;
                fillPaint.Typeface = typeface;

                // Calculate font baseline offset precisely
                fillPaint.GetFontMetrics(out var fm);
                // Added to a line's top edge to get its baseline.
                float glyphAscent = -fm.Ascent;

                for (int i = 0; i < _metadataLines.Count; i++)
                {
                    if (topY + lineHeight > bottomLimit) break;

                    string line = _metadataLines[i];
                    // Empty lines still use their height and show as gaps.
                    if (string.IsNullOrEmpty(line))
                    {
                        topY += lineHeight;
                        continue;
                    }

                    if (!_isMetadataDetailed)
                    {
                        float drawY = topY + glyphAscent;
                        canvas.DrawText(line, leftX, drawY, outlinePaint);
                        canvas.DrawText(line, leftX, drawY, fillPaint);
                        topY += lineHeight;
                    }
                    else
                    {
                        // Custom character-level wrapping to support extremely long paths
                        List<string> wrappedLines = WrapTextLines(line, fillPaint, maxWidth);
                        for (int w = 0; w < wrappedLines.Count; w++)
                        {
                            // Returning here also skips every later line once the space is full.
                            if (topY + lineHeight > bottomLimit) return;
                            float drawY = topY + glyphAscent;
                            canvas.DrawText(wrappedLines[w], leftX, drawY, outlinePaint);
                            canvas.DrawText(wrappedLines[w], leftX, drawY, fillPaint);
                            topY += lineHeight;
                        }
                    }
                }
            }
        }

        private static List<string> WrapTextLines(string text, SKPaint paint, float maxWidth)
        {
            // Wraps by characters, not words, and returns an empty list for null or empty text.
            // For each line, a binary search finds the longest substring from the offset that fits
            // maxWidth. Each line takes at least one character even if that character alone is too
            // wide, so the loop always advances. Text that fits is returned as a single line.
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;

            float textWidth = paint.MeasureText(text);
            if (textWidth <= maxWidth)
            {
                lines.Add(text);
                return lines;
            }

            // Binary search character count chunks
            int offset = 0;
            while (offset < text.Length)
            {
                int remaining = text.Length - offset;
                int left = 1;
                int right = remaining;
                int bestLen = 1;

                while (left <= right)
                {
                    int mid = (left + right) / 2;
                    string chunk = text.Substring(offset, mid);
                    float w = paint.MeasureText(chunk);
                    if (w <= maxWidth)
                    {
                        bestLen = mid;
                        left = mid + 1;
                    }
                    else
                    {
                        right = mid - 1;
                    }
                }

                lines.Add(text.Substring(offset, bestLen));
                offset += bestLen;
            }

            return lines;
        }

        private void DrawFullscreenPageOverlay(SKCanvas canvas, int viewW, int viewH)
        {
            // The box sits 12 px from the bottom-left corner and is 42 px tall. Its width is the
            // glyph bounds width plus 32, so it fits the inked text and not the advance width.
            string pageText = $"{_currentPageNumber} / {_totalPages}";

            using (var textPaint = new SKPaint())
            using (var bgPaint = new SKPaint())
            {
                textPaint.Color = new SKColor(255, 255, 255, 240);
                textPaint.TextSize = 24f;
                textPaint.IsAntialias = true;
                textPaint.Typeface = SKTypeface.FromFamilyName("Yu Gothic UI", SKFontStyle.Bold);

                SKRect bounds = default(SKRect);
                textPaint.MeasureText(pageText, ref bounds);
                float textWidth = bounds.Width;

                float paddingX = 16f;
                float rectW = textWidth + paddingX * 2;
                float rectH = 42f;
                float leftMargin = 12f;

                float rectX = leftMargin;
                // For example, with a view height of 800 the box top is at 746.
                float rectY = viewH - leftMargin - rectH;

                var bgRect = new SKRoundRect(new SKRect(rectX, rectY, rectX + rectW, rectY + rectH), 8f, 8f);
                bgPaint.Color = new SKColor(0, 0, 0, 155);
                bgPaint.IsAntialias = true;
                canvas.DrawRoundRect(bgRect, bgPaint);

                textPaint.GetFontMetrics(out var fm);
                float drawX = rectX + paddingX;
                float drawY = rectY + rectH * 0.5f - (fm.Ascent + fm.Descent) * 0.5f;

                canvas.DrawText(pageText, drawX, drawY, textPaint);
            }
        }

        private static SKRect GetCloseButtonRect(int viewW)
        {
            // A 36 px square 12 px from the top-right corner. The Max keeps it at the left margin
            // in windows narrower than 60 px. Drawing and all mouse hit tests use this same
            // rectangle, so they always agree.
            float btnSize = 36f;
            float margin = 12f;
            float x = Math.Max(margin, viewW - margin - btnSize);
            float y = margin;
            return new SKRect(x, y, x + btnSize, y + btnSize);
        }

        private void DrawFullscreenCloseButton(SKCanvas canvas, int viewW)
        {
            var rect = GetCloseButtonRect(viewW);
            var roundRect = new SKRoundRect(rect, 8f, 8f);

            using (var bgPaint = new SKPaint())
            using (var borderPaint = new SKPaint())
            using (var crossPaint = new SKPaint())
            {
                // Background
                if (_isPressedCloseButton)
                {
                    // Pressed takes priority over hover, which takes priority over the normal
                    // colour.
                    bgPaint.Color = new SKColor(185, 28, 28, 230); // Press red
                }
                else if (_isHoveringCloseButton)
                {
                    bgPaint.Color = new SKColor(220, 38, 38, 210); // Hover red
                }
                else
                {
                    bgPaint.Color = new SKColor(0, 0, 0, 145); // Normal black
                }
                bgPaint.IsAntialias = true;
                canvas.DrawRoundRect(roundRect, bgPaint);

                // Border
                borderPaint.Color = new SKColor(255, 255, 255, _isHoveringCloseButton ? (byte)160 : (byte)70);
                borderPaint.Style = SKPaintStyle.Stroke;
                borderPaint.StrokeWidth = 1.2f;
                borderPaint.IsAntialias = true;
                canvas.DrawRoundRect(roundRect, borderPaint);

                // Cross lines
                crossPaint.Color = new SKColor(255, 255, 255, 240);
                crossPaint.Style = SKPaintStyle.Stroke;
                crossPaint.StrokeWidth = 2.2f;
                crossPaint.StrokeCap = SKStrokeCap.Round;
                crossPaint.IsAntialias = true;

                // The cross is inset 11 px on each side, so each stroke spans 14 px of the 36 px
                // button.
                float padding = 11f;
                canvas.DrawLine(rect.Left + padding, rect.Top + padding, rect.Right - padding, rect.Bottom - padding, crossPaint);
                canvas.DrawLine(rect.Right - padding, rect.Top + padding, rect.Left + padding, rect.Bottom - padding, crossPaint);
            }
        }

        private static void DrawBoundaryOsd(SKCanvas canvas, int viewW, int viewH, string message)
        {
            using (var textPaint = new SKPaint())
            using (var bgPaint = new SKPaint())
            using (var borderPaint = new SKPaint())
            {
                textPaint.Color = SKColors.White;
                textPaint.TextSize = 34f;
                textPaint.IsAntialias = true;
                textPaint.TextAlign = SKTextAlign.Center;
                textPaint.Typeface = SKTypeface.FromFamilyName("Yu Gothic UI", SKFontStyle.Bold);

                // The box is the text width plus 72 wide and a fixed 74 tall (text size 34 plus 40
                // padding), centred in the view. For example, text 100 px wide gives a 172×74 box.
                float textWidth = textPaint.MeasureText(message);
                float boxPadX = 36f;
                float boxPadY = 20f;
                float boxW = textWidth + boxPadX * 2;
                float boxH = 34f + boxPadY * 2;

                float bx = (viewW - boxW) * 0.5f;
                float by = (viewH - boxH) * 0.5f;

                var boxRect = new SKRoundRect(new SKRect(bx, by, bx + boxW, by + boxH), 12f, 12f);
                bgPaint.Color = new SKColor(15, 15, 15, 200);
                bgPaint.IsAntialias = true;
                canvas.DrawRoundRect(boxRect, bgPaint);

                borderPaint.Color = new SKColor(255, 255, 255, 70);
                borderPaint.Style = SKPaintStyle.Stroke;
                borderPaint.StrokeWidth = 1.5f;
                borderPaint.IsAntialias = true;
                canvas.DrawRoundRect(boxRect, borderPaint);

                textPaint.GetFontMetrics(out var fm);
                float cy = by + boxH * 0.5f - (fm.Ascent + fm.Descent) * 0.5f;
                canvas.DrawText(message, viewW * 0.5f, cy, textPaint);
            }
        }

        public string GetStatusSummaryText()
        {
            string imageSizeStr;
            // Size and zoom are shown only for a bitmap set through SetBitmap; while a converted
            // thumbnail is showing, the size part becomes a dash.
            if (_currentBitmap != null && _currentBitmap.Width > 0 && _currentBitmap.Height > 0 && _tempOwnedBitmap == null)
            {
                imageSizeStr = $"画像サイズ: {_currentBitmap.Width} × {_currentBitmap.Height} px  |  表示倍率: {(int)Math.Round(_zoomFactor * 100.0f)}%";
            }
            else
            {
                imageSizeStr = "画像サイズ: -";
            }

            string interpolationStr = GetActiveInterpolationStatusText();
            return $"{imageSizeStr}  |  {interpolationStr}";
        }

        private string GetActiveInterpolationStatusText()
        {
            // Only the None mode is reported differently; every other mode gives the same text.
            if (_interpolationMode == ImageInterpolationMode.None)
            {
                return "補間: なし (AA: OFF)";
            }
            return "補間: あり (AA: ON)";
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A new control size changes the fit scale and the pan limits, so pan is clamped again
            // and status listeners are told.
            ClampPan();
            RaiseStatusInfoChanged();
        }

        private void ClampPan()
        {
            // Nothing is clamped without a bitmap or when the control has zero size.
            if (_currentBitmap == null || _currentBitmap.Width <= 0 || _currentBitmap.Height <= 0 || Width <= 0 || Height <= 0)
            {
                return;
            }

            // At or below 1.005 the image fits inside the view, so pan is held at zero.
            if (_zoomFactor <= 1.005f)
            {
                _panX = 0.0f;
                _panY = 0.0f;
                return;
            }

            float bmpW = _currentBitmap.Width;
            float bmpH = _currentBitmap.Height;
            float fitScale = Math.Min(Width / bmpW, Height / bmpH);
            float totalScale = fitScale * _zoomFactor;

            float scaledW = bmpW * totalScale;
            float scaledH = bmpH * totalScale;

            // The limit is half the difference between the scaled size and the view size, so the
            // image edges can reach the view edges. For example, an 800×500 view showing a
            // 1333×1000 image gives limits of 266.7 and 250. Abs lets an axis where the image is
            // still smaller than the view move until it touches an edge.
            float maxPanX = Math.Abs(Width - scaledW) * 0.5f;
            float maxPanY = Math.Abs(Height - scaledH) * 0.5f;

            if (_panX < -maxPanX) _panX = -maxPanX;
            else if (_panX > maxPanX) _panX = maxPanX;

            if (_panY < -maxPanY) _panY = -maxPanY;
            else if (_panY > maxPanY) _panY = maxPanY;
        }

        private void EnsureBackBuffer(int w, int h)
        {
            // Existing buffers are reused while they cover the requested size, so they never
            // shrink.
            if (_skSurface != null && _gdiBackBuffer != null && _surfaceWidth >= w && _surfaceHeight >= h)
            {
                return;
            }

            DisposeBuffers();

            int pad = 128;
            // Sizes are rounded up to multiples of 128, so small resizes do not reallocate. For
            // example, 801×500 becomes 896×512.
            int bufW = ((w + pad - 1) / pad) * pad;
            int bufH = ((h + pad - 1) / pad) * pad;

            try
            {
                var info = new SKImageInfo(bufW, bufH, SKColorType.Bgra8888, SKAlphaType.Premul);
                _skSurface = SKSurface.Create(info);
                // Create returns null when it cannot allocate. Both buffers are then left null and
                // OnPaint skips drawing.
                if (_skSurface == null)
                {
                    DisposeBuffers();
                    return;
                }

                _gdiBackBuffer = new Bitmap(bufW, bufH, PixelFormat.Format32bppPArgb);
                _surfaceWidth = bufW;
                _surfaceHeight = bufH;
            }
            catch
            {
                DisposeBuffers();
            }
        }

        private void DisposeBuffers()
        {
            if (_skSurface != null)
            {
                _skSurface.Dispose();
                _skSurface = null;
            }
            if (_gdiBackBuffer != null)
            {
                _gdiBackBuffer.Dispose();
                _gdiBackBuffer = null;
            }
            // Zeroing the recorded size makes the next EnsureBackBuffer call allocate again.
            _surfaceWidth = 0;
            _surfaceHeight = 0;
        }

        private void RaiseToggleFullscreen()
        {
            ToggleFullscreenRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseZoomStateChanged()
        {
            ZoomStateChanged?.Invoke(this, EventArgs.Empty);
            // The status text includes the zoom percent, so every zoom change also notifies status
            // listeners.
            RaiseStatusInfoChanged();
        }

        private void RaiseStatusInfoChanged()
        {
            StatusInfoChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped and freed along with the owned thumbnail and the buffers. A
                // bitmap passed to SetBitmap is not disposed here.
                _boundaryTimer.Stop();
                _boundaryTimer.Dispose();
                DisposeTempOwnedBitmap();
                DisposeBuffers();
            }
            base.Dispose(disposing);
        }
    }
}

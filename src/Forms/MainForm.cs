/*
 * A Windows Forms main window that joins a bookmark list, a folder and archive scanner, a
 * background page cache and a Skia-based canvas into one viewer, running in bookmark mode or
 * standalone mode as chosen once from the startup path. Opening a bookmark or a browsed sub-path
 * rescans into _imageFiles and resets the page cache around a target index. It then either shows
 * that page on the canvas or fills the thumbnail grid, and pages not yet decoded show a
 * placeholder until the cache's PageReady event delivers them on the UI thread. _browsingRootPath
 * and _browsingPath track where inside a bookmark the user has gone, and only pages shown at the
 * root are written back as the bookmark's last page. Fullscreen turns the menu and footer into
 * overlays driven by a polling timer, an application-wide message filter routes the wheel and the
 * back mouse button, and settings and bookmarks are saved as they change and again, with the
 * window bounds, when the form closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miruka.Controls;
using Miruka.Models;
using Miruka.Services;
using SkiaSharp;

namespace Miruka.Forms
{
    public sealed class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Fixed width of the bookmark pane docked on the right; the info panel's controls are laid
        /// out for this width minus the pane padding.
        /// </summary>
        private const int RightPaneWidth = 260;
        /// <summary>
        /// Height in pixels of the strip along the top of the client area that reveals the menu
        /// overlay in fullscreen; once shown, the menu stays while the cursor is within its own
        /// height plus 4 pixels.
        /// </summary>
        private const int TopHoverZonePx = 14;
        /// <summary>
        /// The same kind of trigger strip for the footer overlay, measured up from the bottom of
        /// the client area.
        /// </summary>
        private const int BottomHoverZonePx = 16;
        /// <summary>
        /// Milliseconds the cursor must stay outside an overlay's zone before the hover timer hides
        /// it; at the 90 ms poll interval the overlay hides on the fifth tick outside, about 450 ms
        /// after it was left.
        /// </summary>
        private const int HoverHideDelayMs = 400;

        private readonly BookmarkStore _bookmarkStore;
        private readonly AppSettingsStore _appSettingsStore;
        private readonly PageCacheService _pageCacheService;
        /// <summary>
        /// True when a startup path was given. The window then views that path only, hides the
        /// bookmark pane and menus, and keeps its sort and subfolder choices in the app settings
        /// instead of in a bookmark.
        /// </summary>
        private readonly bool _isStandaloneMode;
        private readonly string _startupPath;

        /// <summary>
        /// Loaded once and changed in place; every handler that changes it saves the whole object
        /// through _appSettingsStore.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Folder shown in standalone mode; emptied when the requested path cannot be resolved, and
        /// used by the settings, sort and subfolder handlers to rescan.
        /// </summary>
        private string _standaloneFolderPath;

        /// <summary>
        /// Path of the open bookmark, which is a folder or an archive; it stays fixed while the
        /// user navigates below it and is compared with _browsingPath to decide whether the view is
        /// at the bookmark root.
        /// </summary>
        private string _browsingRootPath;
        /// <summary>
        /// Folder or archive whose images are currently in _imageFiles; equal to the root after a
        /// bookmark opens, and moved when grid entries are opened or the user goes up a level.
        /// </summary>
        private string _browsingPath;
        /// <summary>
        /// Path the grid should select the next time it is filled; set when going up a level so the
        /// folder just left stays highlighted, and used once by EnterThumbnailMode.
        /// </summary>
        private string _pendingGridSelectPath;

        /// <summary>
        /// The whole bookmark list plus the last-selected id; list order is display order, and the
        /// data is saved after every change to it.
        /// </summary>
        private BookmarkCollectionData _bookmarkData;
        /// <summary>
        /// Selected bookmark, found by reference when the list is rebuilt or reordered; null in
        /// standalone mode and after a removal.
        /// </summary>
        private BookmarkItem _currentBookmark;
        /// <summary>
        /// Scanned page paths in display order; pages inside archives use virtual paths that
        /// ZipArchiveService can split into archive and entry. Indices into this list are shared
        /// with the page cache and the grid's image entries.
        /// </summary>
        private List<string> _imageFiles;
        /// <summary>
        /// Zero-based index of the shown page; reset to 0 whenever the list is empty.
        /// </summary>
        private int _currentPageIndex;

        /// <summary>
        /// Decoded document for the shown page, taken from the page cache; null while the page is
        /// still loading or after it failed.
        /// </summary>
        private SkiaImageDocument _currentDocument;
        /// <summary>
        /// Frame shown for an animated document, moved by the animation timer, the footer controls
        /// and the arrow keys.
        /// </summary>
        private int _currentFrameIndex;
        /// <summary>
        /// True while the timer should keep advancing frames; cleared by pause, stop and every page
        /// change.
        /// </summary>
        private bool _isAnimationPlaying;
        /// <summary>
        /// Used as a one-shot timer: each tick stops it, shows the next frame and starts it again
        /// with that frame's own duration.
        /// </summary>
        private readonly System.Windows.Forms.Timer _animTimer;

        private MenuStrip _menuStrip;
        private ToolStripMenuItem _bookmarkRootMenuItem;
        private ToolStripMenuItem _openZipMenuItem;
        private ToolStripMenuItem _addBookmarkMenuItem;
        private ToolStripMenuItem _metadataNormalMenuItem;
        private ToolStripMenuItem _metadataDetailedMenuItem;
        private ToolStripMenuItem _includeSubfoldersMenuItem;
        private ToolStripMenuItem _moveBookmarkUpMenuItem;
        private ToolStripMenuItem _moveBookmarkDownMenuItem;
        private ToolStripMenuItem _removeBookmarkMenuItem;
        private ToolStripMenuItem _openBookmarkFolderMenuItem;
        private ToolStripButton _copyImageMenuButton;
        /// <summary>
        /// The sort menu item for each enum value, so the check marks can be refreshed from the
        /// selected bookmark's order.
        /// </summary>
        private readonly Dictionary<ImageSortOrder, ToolStripMenuItem> _sortMenuItems;

        private Panel _mainBodyPanel;
        private Panel _leftPane;
        private ImageCanvasControl _canvas;
        private ThumbnailGridControl _thumbnailGrid;
        /// <summary>
        /// True while the grid replaces the canvas in the left pane; key handling, the wheel route
        /// and page-ready updates all branch on it.
        /// </summary>
        private bool _isThumbnailMode;

        private Panel _rightPane;
        private ListBox _bookmarkListBox;
        private TextBox _bookmarkPathTextBox;
        private TextBox _bookmarkSettingsTextBox;

        private SeekSliderControl _thumbSizeSlider;
        private NumericUpDown _thumbSizeNumeric;
        /// <summary>
        /// Set while code writes the slider and the numeric box, so the numeric box's ValueChanged
        /// does not feed the value back into ApplyThumbnailSizeFromRightPane.
        /// </summary>
        private bool _suppressThumbSizeSync;

        private FooterBarControl _footerBar;
        private Panel _statusBarPanel;
        private TextBox _statusTextBox;

        private bool _isFullscreen;
        /// <summary>
        /// Window style, state and normal bounds captured when fullscreen starts; restored when it
        /// ends and read by SaveWindowBounds if the form closes while still fullscreen.
        /// </summary>
        private FormBorderStyle _savedBorderStyle;
        private FormWindowState _savedWindowState;
        private Rectangle _savedBounds;

        private readonly System.Windows.Forms.Timer _hoverPollTimer;
        /// <summary>
        /// Last poll times at which the cursor was inside the top and bottom overlay zones; an
        /// overlay hides once HoverHideDelayMs has passed since its time.
        /// </summary>
        private DateTime _lastTopHoverUtc;
        private DateTime _lastBottomHoverUtc;
        /// <summary>
        /// Whether the fullscreen menu and footer overlays are shown; both are reset to false on
        /// entering and on leaving fullscreen.
        /// </summary>
        private bool _isTopMenuOverlayVisible;
        private bool _isBottomBarOverlayVisible;

        /// <summary>
        /// Set while the list box selection is changed from code, so
        /// OnBookmarkListSelectedIndexChanged does not open and save the bookmark a second time.
        /// </summary>
        private bool _suppressBookmarkSelectEvent;
        /// <summary>
        /// Optional; only a primary instance subscribes to its activation and open-path requests.
        /// </summary>
        private readonly SingleInstanceService _singleInstance;

        /// <summary>
        /// Starts in bookmark mode with no single-instance coordination.
        /// </summary>
        public MainForm() : this(null, null)
        {
        }

        /// <summary>
        /// A non-blank startupPath selects standalone mode.
        /// </summary>
        public MainForm(string startupPath) : this(startupPath, null)
        {
        }

        /// <summary>
        /// The order of steps matters: settings load first because the page cache limit, the
        /// minimum size, the window bounds and every control's starting value read them.
        /// MinimumSize is set before RestoreWindowBounds because restored sizes are clamped to it.
        /// </summary>
        public MainForm(string startupPath, SingleInstanceService singleInstance)
        {
            _startupPath = startupPath;
            _singleInstance = singleInstance;
            // Decided once; nothing later switches between bookmark mode and standalone mode.
            _isStandaloneMode = !string.IsNullOrWhiteSpace(startupPath);

            _bookmarkStore = new BookmarkStore();
            _appSettingsStore = new AppSettingsStore();
            _appSettings = _appSettingsStore.Load();
            _pageCacheService = new PageCacheService();
            _pageCacheService.SetMemoryLimitMB(_appSettings.PageCacheMemoryLimitMB);
            // PageReady reports pages as the cache finishes them; OnPageCacheReady posts the work
            // back to the UI thread and applies the page only if it is still the one shown.
            _pageCacheService.PageReady += OnPageCacheReady;

            _bookmarkData = new BookmarkCollectionData();
            _imageFiles = new List<string>();
            _sortMenuItems = new Dictionary<ImageSortOrder, ToolStripMenuItem>();

            Text = "Miruka（みるか）";
            Size = new Size(1296, 839);
            // Standalone mode has no right pane, so it allows a much smaller window.
            MinimumSize = _isStandaloneMode ? new Size(320, 240) : new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;
            // Runs before BuildUi and may switch StartPosition to Manual when the saved bounds
            // fall on a visible screen.
            RestoreWindowBounds();
            BackColor = Color.FromArgb(30, 30, 30);
            ForeColor = Color.White;
            // KeyPreview lets the form see keys before the focused child, in addition to the
            // handling in ProcessCmdKey.
            KeyPreview = true;
            AllowDrop = true;
            try
            {
                // If the executable's icon cannot be read, the window keeps the default icon.
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // ignore
            }

            _animTimer = new System.Windows.Forms.Timer();
            _animTimer.Tick += OnAnimTimerTick;

            _hoverPollTimer = new System.Windows.Forms.Timer();
            // The 90 ms poll drives the fullscreen overlays; this timer only runs between
            // EnterFullscreen and ExitFullscreen.
            _hoverPollTimer.Interval = 90;
            _hoverPollTimer.Tick += OnHoverPollTimerTick;

            BuildUi();

            if (_isStandaloneMode)
            {
                // Standalone mode hides the pane up front and then hides the bookmark menus
                // through UpdateBookmarkMenusAndInfo.
                _rightPane.Visible = false;
                UpdateBookmarkMenusAndInfo();
            }

            // The filter sees messages for the whole UI thread, so PreFilterMessage checks that
            // this form is the active one; it is removed again in OnFormClosing.
            Application.AddMessageFilter(this);

            // Only a primary instance hooks the requests and starts the server; both handlers are
            // detached in OnFormClosing.
            if (_singleInstance != null && _singleInstance.IsPrimary)
            {
                _singleInstance.ActivateRequested += OnSingleInstanceActivateRequested;
                _singleInstance.OpenPathRequested += OnSingleInstanceOpenPathRequested;
                _singleInstance.StartServer();
            }
        }

        /// <summary>
        /// The work is posted with BeginInvoke so it runs on the UI thread, and disposal is checked
        /// again when the delegate runs; a form without a handle ignores the request.
        /// </summary>
        private void OnSingleInstanceActivateRequested(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // BeginInvoke can throw if the handle is destroyed between the check and the call;
            // that case is ignored.
            try
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (!IsDisposed)
                    {
                        ActivateAndBringToFront();
                    }
                }));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Opens the forwarded path only in standalone mode; in bookmark mode the request only
        /// brings the window to the front.
        /// </summary>
        private void OnSingleInstanceOpenPathRequested(object sender, string path)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    if (_isStandaloneMode && !string.IsNullOrWhiteSpace(path))
                    {
                        OpenStandalonePath(path);
                    }

                    ActivateAndBringToFront();
                }));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// A minimized window is restored first, because activating it would leave it minimized;
        /// then Windows is asked to make it the foreground window as well.
        /// </summary>
        private void ActivateAndBringToFront()
        {
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            Activate();
            SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Win32 call used next to Activate, which alone may not bring the window forward when
        /// another process owns the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Content opens here, once the handle exists; OnPageCacheReady and the single-instance
        /// handlers ignore events while there is no handle.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (_isStandaloneMode)
            {
                OpenStandalonePath(_startupPath);
                return;
            }

            LoadBookmarksAndRestore();
        }

        /// <summary>
        /// Returning true swallows a message before any control sees it. The first extra mouse
        /// button goes up one browsing level, and the wheel is sent to the grid or the canvas
        /// whatever child is under the cursor, except over the bookmark list so that it keeps its
        /// own scrolling.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            const int WM_XBUTTONDOWN = 0x020B;
            const int WM_MOUSEWHEEL = 0x020A;
            const int XBUTTON1 = 1;

            if (m.Msg == WM_XBUTTONDOWN && Form.ActiveForm == this)
            {
                // The X button number is in the high word of wParam; at the bookmark root the
                // message passes on untouched, so controls still receive it.
                int button = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                if (button == XBUTTON1 && !IsBrowsingAtBookmarkRoot())
                {
                    NavigateUpBrowsingHierarchy();
                    return true;
                }
                return false;
            }

            if (m.Msg == WM_MOUSEWHEEL && Form.ActiveForm == this)
            {
                // Outside fullscreen, a wheel over the visible bookmark list is left alone so the
                // list scrolls normally.
                if (!_isFullscreen && _rightPane.Visible && _bookmarkListBox.Visible)
                {
                    Point cursorInList = _bookmarkListBox.PointToClient(Cursor.Position);
                    if (_bookmarkListBox.ClientRectangle.Contains(cursorInList))
                    {
                        return false;
                    }
                }

                // The wheel delta is a signed 16-bit value in the high word, so values from 0x8000
                // up are negative. Example: a high word of 0xFF88 gives 65416 - 65536 = -120, one
                // notch toward the user.
                int wheelDelta = (int)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                if (wheelDelta >= 0x8000)
                {
                    wheelDelta -= 0x10000;
                }

                // The wheel reaches the active view even when focus is elsewhere, and the message
                // is always consumed here.
                if (_isThumbnailMode)
                {
                    _thumbnailGrid.HandleExternalWheelDelta((short)wheelDelta);
                }
                else
                {
                    _canvas.HandleWheelDelta((short)wheelDelta);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dock layout runs from the last-added control to the first, so adding the menu strip last
        /// puts it at the very top. The status bar then takes the bottom edge, the footer sits
        /// above it, and the main body fills what remains.
        /// </summary>
        private void BuildUi()
        {
            BuildMenuStrip();

            _mainBodyPanel = new Panel();
            _mainBodyPanel.Dock = DockStyle.Fill;
            _mainBodyPanel.BackColor = Color.FromArgb(30, 30, 30);

            _leftPane = new Panel();
            _leftPane.Dock = DockStyle.Fill;
            _leftPane.BackColor = Color.FromArgb(30, 30, 30);

            // Canvas and grid share the left pane and both fill it; only one is visible at a time,
            // switched by EnterThumbnailMode and ExitThumbnailMode.
            _canvas = new ImageCanvasControl();
            _canvas.Dock = DockStyle.Fill;
            _canvas.InterpolationMode = _appSettings.InterpolationMode;
            _canvas.PageStepRequested += OnCanvasPageStepRequested;
            _canvas.ToggleFullscreenRequested += OnCanvasToggleFullscreenRequested;
            // A close request from the canvas only leaves fullscreen; it never closes the window.
            _canvas.CloseRequested += delegate
            {
                if (_isFullscreen)
                {
                    ExitFullscreen();
                }
            };
            _canvas.ReturnToThumbnailRequested += OnCanvasReturnToThumbnailRequested;
            _canvas.LeftClickPlayPauseRequested += delegate
            {
                ToggleAnimationPlayPause();
            };
            _canvas.StatusInfoChanged += delegate
            {
                UpdateStatusBar();
            };

            _thumbnailGrid = new ThumbnailGridControl();
            _thumbnailGrid.Dock = DockStyle.Fill;
            _thumbnailGrid.Visible = false;
            _thumbnailGrid.SetThumbnailSizeSilently(_appSettings.ThumbnailSize);
            _thumbnailGrid.SetMemoryLimitMB(_appSettings.ThumbnailCacheMemoryLimitMB);
            _thumbnailGrid.SetMaxAnimConcurrent(_appSettings.ThumbnailAnimMaxConcurrent);
            _thumbnailGrid.SetZipMaxSubfolderDepth(_appSettings.MaxSubfolderDepth);
            _thumbnailGrid.ThumbnailDoubleClicked += OnThumbnailDoubleClicked;
            _thumbnailGrid.ThumbnailMiddleClicked += OnThumbnailMiddleClicked;
            _thumbnailGrid.ItemActivated += OnGridItemActivated;
            _thumbnailGrid.ThumbnailSizeChanged += OnThumbnailSizeChanged;

            _leftPane.Controls.Add(_canvas);
            _leftPane.Controls.Add(_thumbnailGrid);

            BuildRightPane();

            _footerBar = new FooterBarControl();
            _footerBar.Dock = DockStyle.Bottom;
            _footerBar.PageSeekRequested += OnFooterPageSeekRequested;
            _footerBar.AnimationSeekRequested += OnFooterAnimationSeekRequested;
            _footerBar.PlayPauseToggled += OnFooterPlayPauseToggled;
            _footerBar.PrevFrameRequested += OnFooterPrevFrameRequested;
            _footerBar.NextFrameRequested += OnFooterNextFrameRequested;

            _statusBarPanel = new Panel();
            _statusBarPanel.Dock = DockStyle.Bottom;
            _statusBarPanel.Height = 24;
            _statusBarPanel.BackColor = Color.FromArgb(26, 26, 28);
            _statusBarPanel.Padding = new Padding(10, 4, 10, 2);

            // Draws a one-pixel separator along the top edge of the status bar.
            _statusBarPanel.Paint += delegate(object s, PaintEventArgs pe)
            {
                using (Pen borderPen = new Pen(Color.FromArgb(56, 56, 62)))
                {
                    pe.Graphics.DrawLine(borderPen, 0, 0, _statusBarPanel.Width, 0);
                }
            };

            // A read-only TextBox rather than a label, so the status text can be selected and
            // copied.
            _statusTextBox = new TextBox();
            _statusTextBox.Dock = DockStyle.Fill;
            _statusTextBox.ReadOnly = true;
            _statusTextBox.BorderStyle = BorderStyle.None;
            _statusTextBox.BackColor = Color.FromArgb(26, 26, 28);
            _statusTextBox.ForeColor = Color.Silver;
            _statusTextBox.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            _statusTextBox.TabStop = false;

            _statusBarPanel.Controls.Add(_statusTextBox);

            _mainBodyPanel.Controls.Add(_leftPane);
            _mainBodyPanel.Controls.Add(_rightPane);

            Controls.Add(_mainBodyPanel);
            Controls.Add(_footerBar);
            Controls.Add(_statusBarPanel);
            Controls.Add(_menuStrip);
            MainMenuStrip = _menuStrip;

            UpdateStatusBar();
        }

        /// <summary>
        /// The bookmark-related items are kept in fields so UpdateBookmarkMenusAndInfo can hide
        /// them in standalone mode and enable them according to the selection.
        /// </summary>
        private void BuildMenuStrip()
        {
            _menuStrip = new MenuStrip();
            _menuStrip.Dock = DockStyle.Top;
            _menuStrip.BackColor = Color.FromArgb(42, 42, 42);
            _menuStrip.ForeColor = Color.White;
            _menuStrip.Renderer = new DarkMenuRenderer();
            // The top border line is drawn only outside fullscreen; as a fullscreen overlay the
            // strip is drawn without it.
            _menuStrip.Paint += delegate(object s, PaintEventArgs pe)
            {
                if (!_isFullscreen)
                {
                    using (Pen borderPen = new Pen(Color.FromArgb(72, 72, 78)))
                    {
                        pe.Graphics.DrawLine(borderPen, 0, 0, _menuStrip.Width, 0);
                    }
                }
            };

            ToolStripMenuItem fileMenu = new ToolStripMenuItem("ファイル(&F)");
            ToolStripMenuItem openFolderItem = new ToolStripMenuItem("フォルダを開く(&O)...", null, OnOpenFolderMenuClick);
            _openZipMenuItem = new ToolStripMenuItem("ZIPを開く(&Z)...", null, OnOpenZipMenuClick);
            _addBookmarkMenuItem = new ToolStripMenuItem("現在のフォルダをブックマークに登録(&B)", null, OnAddCurrentBookmarkMenuClick);
            ToolStripMenuItem exitItem = new ToolStripMenuItem("終了(&X)", null, delegate { Close(); });

            fileMenu.DropDownItems.Add(openFolderItem);
            fileMenu.DropDownItems.Add(_openZipMenuItem);
            fileMenu.DropDownItems.Add(_addBookmarkMenuItem);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(exitItem);

            ToolStripMenuItem viewMenu = new ToolStripMenuItem("表示(&V)");
            ToolStripMenuItem fullscreenItem = new ToolStripMenuItem("フルスクリーン切り替え(&F)", null, delegate { ToggleFullscreen(); });
            // The same item switches between the grid and the canvas; leaving with null keeps the
            // current page and restarts animation.
            ToolStripMenuItem thumbnailItem = new ToolStripMenuItem("サムネイル一覧表示(&T)", null, delegate
            {
                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }
                else
                {
                    EnterThumbnailMode();
                }
            });
            ToolStripMenuItem resetZoomItem = new ToolStripMenuItem("標準100%へ戻す(&R)", null, delegate { _canvas.ResetZoom(); });

            _metadataNormalMenuItem = new ToolStripMenuItem("メタ情報通常(&I)");
            _metadataNormalMenuItem.Click += delegate
            {
                ToggleMetadataMode(MetadataDetailMode.Normal);
            };

            _metadataDetailedMenuItem = new ToolStripMenuItem("メタ情報詳細(&D)");
            _metadataDetailedMenuItem.Click += delegate
            {
                ToggleMetadataMode(MetadataDetailMode.Detailed);
            };

            // Sets the starting check marks from the loaded settings, after both items exist.
            UpdateMetadataMenuChecks();

            ToolStripMenuItem settingsItem = new ToolStripMenuItem("スキャン設定(&S)...", null, OnScanSettingsMenuClick);

            viewMenu.DropDownItems.Add(fullscreenItem);
            viewMenu.DropDownItems.Add(thumbnailItem);
            viewMenu.DropDownItems.Add(resetZoomItem);
            viewMenu.DropDownItems.Add(_metadataNormalMenuItem);
            viewMenu.DropDownItems.Add(_metadataDetailedMenuItem);
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            viewMenu.DropDownItems.Add(settingsItem);

            _bookmarkRootMenuItem = new ToolStripMenuItem("ブックマーク(&M)");
            _includeSubfoldersMenuItem = new ToolStripMenuItem("サブフォルダを含める(&S)");
            // The check state is set by code from the selected bookmark, not by the click itself.
            _includeSubfoldersMenuItem.CheckOnClick = false;
            _includeSubfoldersMenuItem.Click += OnToggleIncludeSubfoldersClick;

            ToolStripMenuItem sortOrderMenu = new ToolStripMenuItem("ソート順(&O)");
            // One item for each sort enum value, tagged with that value so a single handler serves
            // them all.
            foreach (ImageSortOrder order in (ImageSortOrder[])Enum.GetValues(typeof(ImageSortOrder)))
            {
                ToolStripMenuItem sortItem = new ToolStripMenuItem(BookmarkItem.GetSortOrderLabel(order));
                sortItem.Tag = order;
                sortItem.Click += OnSortOrderMenuClick;
                _sortMenuItems[order] = sortItem;
                sortOrderMenu.DropDownItems.Add(sortItem);
            }

            _openBookmarkFolderMenuItem = new ToolStripMenuItem("フォルダを開く(&F)", null, delegate { OpenSelectedBookmarkFolderInExplorer(); });
            _moveBookmarkUpMenuItem = new ToolStripMenuItem("選択ブックマークを上へ(&U)", null, delegate { MoveSelectedBookmark(-1); });
            _moveBookmarkDownMenuItem = new ToolStripMenuItem("選択ブックマークを下へ(&D)", null, delegate { MoveSelectedBookmark(1); });
            _removeBookmarkMenuItem = new ToolStripMenuItem("選択ブックマークを削除(&X)", null, delegate { RemoveSelectedBookmark(); });

            _bookmarkRootMenuItem.DropDownItems.Add(_includeSubfoldersMenuItem);
            _bookmarkRootMenuItem.DropDownItems.Add(sortOrderMenu);
            _bookmarkRootMenuItem.DropDownItems.Add(new ToolStripSeparator());
            _bookmarkRootMenuItem.DropDownItems.Add(_openBookmarkFolderMenuItem);
            _bookmarkRootMenuItem.DropDownItems.Add(new ToolStripSeparator());
            _bookmarkRootMenuItem.DropDownItems.Add(_moveBookmarkUpMenuItem);
            _bookmarkRootMenuItem.DropDownItems.Add(_moveBookmarkDownMenuItem);
            _bookmarkRootMenuItem.DropDownItems.Add(_removeBookmarkMenuItem);

            _copyImageMenuButton = new ToolStripButton("画像をコピー");
            _copyImageMenuButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            // The left margin sets the button apart from the menus on the strip.
            _copyImageMenuButton.Margin = new Padding(48, 2, 0, 2);
            _copyImageMenuButton.Padding = new Padding(6, 1, 6, 1);
            _copyImageMenuButton.Click += delegate
            {
                CopyCurrentImageToClipboard();
            };

            _menuStrip.Items.Add(fileMenu);
            _menuStrip.Items.Add(viewMenu);
            _menuStrip.Items.Add(_bookmarkRootMenuItem);
            _menuStrip.Items.Add(_copyImageMenuButton); 
        }

        /// <summary>
        /// Builds the bookmark pane: a header, the owner-drawn list and a fixed-height info panel
        /// with the path, a settings summary, move and remove buttons and the thumbnail size
        /// controls. The header is added last, so it docks first, and the list fills the space
        /// between it and the info panel.
        /// </summary>
        private void BuildRightPane()
        {
            _rightPane = new Panel();
            _rightPane.Dock = DockStyle.Right;
            _rightPane.Width = RightPaneWidth;
            _rightPane.BackColor = Color.FromArgb(37, 37, 38);
            _rightPane.Padding = new Padding(8);

            TextBox headerTextBox = new TextBox();
            headerTextBox.Dock = DockStyle.Top;
            headerTextBox.ReadOnly = true;
            headerTextBox.BorderStyle = BorderStyle.None;
            headerTextBox.BackColor = Color.FromArgb(37, 37, 38);
            headerTextBox.ForeColor = Color.White;
            headerTextBox.Font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
            headerTextBox.Text = "ブックマーク一覧";
            headerTextBox.Height = 24;
            headerTextBox.TabStop = false;

            _bookmarkListBox = new ListBox();
            _bookmarkListBox.Dock = DockStyle.Fill;
            _bookmarkListBox.BackColor = Color.FromArgb(45, 45, 48);
            _bookmarkListBox.ForeColor = Color.White;
            _bookmarkListBox.BorderStyle = BorderStyle.FixedSingle;
            _bookmarkListBox.Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Regular);
            _bookmarkListBox.IntegralHeight = false;
            // Fixed-height owner drawing lets OnBookmarkListDrawItem show each name with its image
            // count aligned to the right.
            _bookmarkListBox.DrawMode = DrawMode.OwnerDrawFixed;
            _bookmarkListBox.ItemHeight = 24;
            _bookmarkListBox.DrawItem += OnBookmarkListDrawItem;
            _bookmarkListBox.SelectedIndexChanged += OnBookmarkListSelectedIndexChanged;
            _bookmarkListBox.MouseDoubleClick += OnBookmarkListMouseDoubleClick;
            _bookmarkListBox.MouseDown += OnBookmarkListMouseDown;

            ContextMenuStrip listContextMenu = new ContextMenuStrip();
            listContextMenu.Renderer = new DarkMenuRenderer();

            ToolStripMenuItem ctxPreviewItem = new ToolStripMenuItem("サムネイルプレビュー(&T)", null, delegate { EnterThumbnailMode(); });
            ToolStripMenuItem ctxOpenFolderItem = new ToolStripMenuItem("フォルダを開く(&F)", null, delegate { OpenSelectedBookmarkFolderInExplorer(); });
            ToolStripMenuItem ctxSubfolderItem = new ToolStripMenuItem("サブフォルダを含める(&S)", null, OnToggleIncludeSubfoldersClick);
            ToolStripMenuItem ctxMoveUpItem = new ToolStripMenuItem("上へ移動(&U)", null, delegate { MoveSelectedBookmark(-1); });
            ToolStripMenuItem ctxMoveDownItem = new ToolStripMenuItem("下へ移動(&D)", null, delegate { MoveSelectedBookmark(1); });
            ToolStripMenuItem ctxRemoveItem = new ToolStripMenuItem("ブックマークから削除(&X)", null, delegate { RemoveSelectedBookmark(); });

            listContextMenu.Items.Add(ctxPreviewItem);
            listContextMenu.Items.Add(ctxOpenFolderItem);
            listContextMenu.Items.Add(new ToolStripSeparator());
            listContextMenu.Items.Add(ctxSubfolderItem);
            listContextMenu.Items.Add(new ToolStripSeparator());
            listContextMenu.Items.Add(ctxMoveUpItem);
            listContextMenu.Items.Add(ctxMoveDownItem);
            listContextMenu.Items.Add(ctxRemoveItem);
            // No context menu appears without a selected bookmark. For archives the subfolder item
            // is disabled and unchecked, because archive scans take no IncludeSubfolders argument.
            listContextMenu.Opening += delegate(object s, CancelEventArgs ce)
            {
                bool hasSelection = _currentBookmark != null;
                if (!hasSelection)
                {
                    ce.Cancel = true;
                    return;
                }

                bool selectedIsArchive = ZipArchiveService.IsArchiveFile(_currentBookmark.FolderPath);
                ctxSubfolderItem.Enabled = !selectedIsArchive;
                ctxSubfolderItem.Checked = !selectedIsArchive && _currentBookmark.IncludeSubfolders;
            };

            _bookmarkListBox.ContextMenuStrip = listContextMenu;

            Panel infoPanel = new Panel();
            infoPanel.Dock = DockStyle.Bottom;
            // Controls inside are placed at absolute positions within a 244-pixel-wide area, which
            // is RightPaneWidth 260 minus the pane's 8-pixel padding on each side.
            infoPanel.Height = 208;
            infoPanel.BackColor = Color.FromArgb(37, 37, 38);

            _bookmarkPathTextBox = new TextBox();
            _bookmarkPathTextBox.ReadOnly = true;
            _bookmarkPathTextBox.Multiline = true;
            _bookmarkPathTextBox.BorderStyle = BorderStyle.FixedSingle;
            _bookmarkPathTextBox.BackColor = Color.FromArgb(30, 30, 30);
            _bookmarkPathTextBox.ForeColor = Color.Silver;
            _bookmarkPathTextBox.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            _bookmarkPathTextBox.Location = new Point(0, 6);
            _bookmarkPathTextBox.Size = new Size(244, 40);
            _bookmarkPathTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _bookmarkPathTextBox.TabStop = false;

            _bookmarkSettingsTextBox = new TextBox();
            _bookmarkSettingsTextBox.ReadOnly = true;
            _bookmarkSettingsTextBox.BorderStyle = BorderStyle.None;
            _bookmarkSettingsTextBox.BackColor = Color.FromArgb(37, 37, 38);
            _bookmarkSettingsTextBox.ForeColor = Color.LightGray;
            _bookmarkSettingsTextBox.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            _bookmarkSettingsTextBox.Location = new Point(0, 50);
            _bookmarkSettingsTextBox.Size = new Size(244, 20);
            _bookmarkSettingsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _bookmarkSettingsTextBox.TabStop = false;

            // Two half-width buttons share a row (119 + 6 gap + 119 = 244), and the remove button
            // spans the full width below them.
            Button moveUpButton = CreateSmallButton("↑ 上へ", 0, 76, 119);
            Button moveDownButton = CreateSmallButton("↓ 下へ", 125, 76, 119);
            Button removeButton = CreateSmallButton("ブックマークから削除", 0, 110, 244);

            moveUpButton.Click += delegate { MoveSelectedBookmark(-1); };
            moveDownButton.Click += delegate { MoveSelectedBookmark(1); };
            removeButton.Click += delegate { RemoveSelectedBookmark(); };

            Panel sliderDivider = new Panel();
            sliderDivider.BackColor = Color.FromArgb(64, 64, 68);
            sliderDivider.Location = new Point(0, 145);
            sliderDivider.Size = new Size(244, 1);

            TextBox thumbSizeLabel = new TextBox();
            thumbSizeLabel.ReadOnly = true;
            thumbSizeLabel.BorderStyle = BorderStyle.None;
            thumbSizeLabel.BackColor = Color.FromArgb(37, 37, 38);
            thumbSizeLabel.ForeColor = Color.Gainsboro;
            thumbSizeLabel.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            thumbSizeLabel.Text = "サムネサイズ:";
            thumbSizeLabel.Location = new Point(0, 155);
            thumbSizeLabel.Size = new Size(88, 18);
            thumbSizeLabel.TabStop = false;

            // The numeric box and the slider both cover 80 to 2000 pixels and start from the
            // clamped saved size; changes from either go through ApplyThumbnailSizeFromRightPane.
            _thumbSizeNumeric = new NumericUpDown();
            _thumbSizeNumeric.Minimum = AppSettings.MinThumbnailSize;
            _thumbSizeNumeric.Maximum = AppSettings.MaxThumbnailSize;
            _thumbSizeNumeric.Increment = 10;
            _thumbSizeNumeric.Value = AppSettings.ClampThumbnailSize(_appSettings.ThumbnailSize);
            _thumbSizeNumeric.BackColor = Color.FromArgb(28, 28, 30);
            _thumbSizeNumeric.ForeColor = Color.White;
            _thumbSizeNumeric.BorderStyle = BorderStyle.FixedSingle;
            _thumbSizeNumeric.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            _thumbSizeNumeric.Location = new Point(150, 152);
            _thumbSizeNumeric.Size = new Size(68, 22);
            // Changes made by SyncThumbnailSizeControls are ignored, so a value written by code
            // does not loop back and get saved again.
            _thumbSizeNumeric.ValueChanged += delegate
            {
                if (!_suppressThumbSizeSync)
                {
                    ApplyThumbnailSizeFromRightPane((int)_thumbSizeNumeric.Value);
                }
            };

            TextBox unitLabel = new TextBox();
            unitLabel.ReadOnly = true;
            unitLabel.BorderStyle = BorderStyle.None;
            unitLabel.BackColor = Color.FromArgb(37, 37, 38);
            unitLabel.ForeColor = Color.Silver;
            unitLabel.Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);
            unitLabel.Text = "px";
            unitLabel.Location = new Point(222, 155);
            unitLabel.Size = new Size(22, 18);
            unitLabel.TabStop = false;

            _thumbSizeSlider = new SeekSliderControl();
            _thumbSizeSlider.Minimum = AppSettings.MinThumbnailSize;
            _thumbSizeSlider.Maximum = AppSettings.MaxThumbnailSize;
            _thumbSizeSlider.Value = AppSettings.ClampThumbnailSize(_appSettings.ThumbnailSize);
            _thumbSizeSlider.BackColor = Color.FromArgb(37, 37, 38);
            _thumbSizeSlider.Location = new Point(0, 178);
            _thumbSizeSlider.Size = new Size(244, 24);
            _thumbSizeSlider.ValueChangedByUser += delegate(object s, int val)
            {
                ApplyThumbnailSizeFromRightPane(val);
            };

            infoPanel.Controls.Add(_bookmarkPathTextBox);
            infoPanel.Controls.Add(_bookmarkSettingsTextBox);
            infoPanel.Controls.Add(moveUpButton);
            infoPanel.Controls.Add(moveDownButton);
            infoPanel.Controls.Add(removeButton);
            infoPanel.Controls.Add(sliderDivider);
            infoPanel.Controls.Add(thumbSizeLabel);
            infoPanel.Controls.Add(_thumbSizeNumeric);
            infoPanel.Controls.Add(unitLabel);
            infoPanel.Controls.Add(_thumbSizeSlider);

            _rightPane.Controls.Add(_bookmarkListBox);
            _rightPane.Controls.Add(infoPanel);
            _rightPane.Controls.Add(headerTextBox);
        }

        /// <summary>
        /// Creates a flat dark button of fixed 28-pixel height at the given position and width
        /// inside the info panel.
        /// </summary>
        private static Button CreateSmallButton(string text, int x, int y, int w)
        {
            return new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, 28),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(75, 75, 75) },
                BackColor = Color.FromArgb(56, 56, 56),
                ForeColor = Color.White,
                Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular),
                TabStop = false
            };
        }

        /// <summary>
        /// Loads the bookmarks and, when restoring is enabled, selects the last used one, or the
        /// first one if its id is no longer present. Without a restore only the menus and info
        /// panel are refreshed.
        /// </summary>
        private void LoadBookmarksAndRestore()
        {
            _bookmarkData = _bookmarkStore.Load();
            RefreshBookmarkListBox();

            if (_bookmarkData.Bookmarks.Count > 0 && _appSettings.RestoreLastViewOnStartup)
            {
                int targetIndex = 0;
                if (!string.IsNullOrEmpty(_bookmarkData.LastSelectedBookmarkId))
                {
                    for (int i = 0; i < _bookmarkData.Bookmarks.Count; i++)
                    {
                        if (_bookmarkData.Bookmarks[i].Id == _bookmarkData.LastSelectedBookmarkId)
                        {
                            targetIndex = i;
                            break;
                        }
                    }
                }

                // The suppression flag is already cleared here, so this assignment opens the
                // bookmark through OnBookmarkListSelectedIndexChanged.
                _bookmarkListBox.SelectedIndex = targetIndex;
            }
            else
            {
                UpdateBookmarkMenusAndInfo();
            }
        }

        /// <summary>
        /// Rebuilds the items from _bookmarkData and reselects the current bookmark by reference,
        /// with selection events suppressed so a rebuild never reopens a bookmark; the finally
        /// block clears the flag even if adding an item throws.
        /// </summary>
        private void RefreshBookmarkListBox()
        {
            _suppressBookmarkSelectEvent = true;
            try
            {
                _bookmarkListBox.Items.Clear();
                for (int i = 0; i < _bookmarkData.Bookmarks.Count; i++)
                {
                    _bookmarkListBox.Items.Add(_bookmarkData.Bookmarks[i]);
                }

                if (_currentBookmark != null)
                {
                    int index = _bookmarkData.Bookmarks.IndexOf(_currentBookmark);
                    if (index >= 0)
                    {
                        _bookmarkListBox.SelectedIndex = index;
                    }
                }
            }
            finally
            {
                _suppressBookmarkSelectEvent = false;
            }
        }

        private void OnBookmarkListSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressBookmarkSelectEvent)
            {
                return;
            }

            BookmarkItem selected = _bookmarkListBox.SelectedItem as BookmarkItem;
            if (selected != null)
            {
                SelectAndOpenBookmark(selected);
            }
        }

        /// <summary>
        /// Makes the item current and records its id as the last selection. It then refreshes the
        /// menus, scans and shows the images at the stored page, and saves the bookmark data
        /// including that id.
        /// </summary>
        private void SelectAndOpenBookmark(BookmarkItem item)
        {
            if (item == null)
            {
                return;
            }

            _currentBookmark = item;
            _bookmarkData.LastSelectedBookmarkId = item.Id;
            UpdateBookmarkMenusAndInfo();
            LoadImagesFromBookmark(item, true);
            _bookmarkStore.Save(_bookmarkData);
        }

        /// <summary>
        /// Resets all view state to the bookmark root and scans the folder or archive with the
        /// bookmark's options and the global depth and count limits. There are three outcomes: the
        /// grid when a folder has no images but has child folders or archives, an empty-state
        /// message when there is nothing to show, or the target page. With restoreLastPage false
        /// the target is page 0.
        /// </summary>
        private void LoadImagesFromBookmark(BookmarkItem item, bool restoreLastPage)
        {
            _browsingRootPath = item.FolderPath;
            _browsingPath = item.FolderPath;
            _pendingGridSelectPath = null;

            StopAnimation();
            DisposeCurrentDocument();
            // The canvas and the page cache are cleared before scanning, so nothing from the
            // previous list stays on screen while the new one is built.
            _canvas.SetBitmap(null, true);
            _pageCacheService.ClearAll();
            RefreshCurrentMetadataOverlay();

            bool limited;
            bool isArchive = ZipArchiveService.IsArchiveFile(item.FolderPath);
            ZipScanStatus zipStatus = ZipScanStatus.Success;
            if (isArchive)
            {
                _imageFiles = ZipArchiveService.Scan(item.FolderPath, item.SortOrder, _appSettings.MaxSubfolderDepth, _appSettings.MaxImageCount, out limited, out zipStatus);
            }
            else
            {
                _imageFiles = ImageFolderScanner.Scan(item.FolderPath, item.IncludeSubfolders, item.SortOrder, _appSettings.MaxSubfolderDepth, _appSettings.MaxImageCount, out limited);
            }

            // The count shown in the list is refreshed and saved only when the scan result differs
            // from the cached value.
            if (item.CachedImageCount != _imageFiles.Count)
            {
                item.CachedImageCount = _imageFiles.Count;
                _bookmarkListBox.Invalidate();
                _bookmarkStore.Save(_bookmarkData);
            }

            if (_imageFiles.Count == 0)
            {
                List<string> childFolders;
                List<string> childArchives;

                // Archives never fall back to the grid here, and a missing folder skips the child
                // listing.
                if (!isArchive && Directory.Exists(item.FolderPath))
                {
                    ImageFolderScanner.GetChildFoldersAndArchives(item.FolderPath, out childFolders, out childArchives);
                    if (childFolders.Count > 0 || childArchives.Count > 0)
                    {
                        _currentPageIndex = 0;
                        _footerBar.SetAnimationVisible(false);
                        _footerBar.SetPageState(0, 0);
                        EnterThumbnailMode();
                        UpdateWindowTitle();
                        return;
                    }
                }

                // With nothing at all to show, the grid is closed so the canvas can display the
                // message.
                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }

                _pageCacheService.ClearAll();
                _currentPageIndex = 0;
                _canvas.SetBitmap(null, true);
                _canvas.SetPageInfo(0, 0);
                RefreshCurrentMetadataOverlay();
                if (isArchive)
                {
                    _canvas.SetEmptyMessage(GetZipEmptyMessage(zipStatus, item.FolderPath));
                }
                else
                {
                    _canvas.SetEmptyMessage(Directory.Exists(item.FolderPath) ? "対応する画像ファイルが見つかりませんでした" : "フォルダが見つかりません: " + item.FolderPath);
                }
                _footerBar.SetAnimationVisible(false);
                _footerBar.SetPageState(0, 0);
                UpdateWindowTitle();
                return;
            }

            // The stored page is clamped into range because the folder may have changed since it
            // was saved. Example: LastPageIndex 57 with 40 files opens index 39, the last page.
            int targetPageIndex = restoreLastPage ? item.LastPageIndex : 0;
            if (targetPageIndex < 0)
            {
                targetPageIndex = 0;
            }
            if (targetPageIndex >= _imageFiles.Count)
            {
                targetPageIndex = _imageFiles.Count - 1;
            }

            // In grid mode the cache is still reset around the target page, but the grid is
            // refilled instead of the page being shown.
            if (_isThumbnailMode)
            {
                _pageCacheService.Reset(_imageFiles, targetPageIndex, _appSettings.PagePreloadRadius);
                _currentPageIndex = targetPageIndex;
                _thumbnailGrid.SetZipMaxSubfolderDepth(_appSettings.MaxSubfolderDepth);
                _thumbnailGrid.SetEntries(item.Name, BuildGridEntriesForCurrentBrowsing(), targetPageIndex);
                UpdateWindowTitle();
                UpdateStatusBar();
                return;
            }

            _pageCacheService.Reset(_imageFiles, targetPageIndex, _appSettings.PagePreloadRadius);
            ShowPageAtIndex(targetPageIndex, true);
            // A scan cut short by the image limit is announced on the canvas with the configured
            // maximum.
            if (limited)
            {
                _canvas.ShowBoundaryMessage(string.Format("上限({0}枚)で制限", _appSettings.MaxImageCount));
            }
        }

        /// <summary>
        /// Clamps the index and records it, writing the bookmark's last page only at the bookmark
        /// root so that pages inside sub-folders never overwrite it. A ready document is shown at
        /// once, a failed one shows an error, and a pending one shows the grid's cached thumbnail
        /// or a loading message until OnPageCacheReady delivers it.
        /// </summary>
        private void ShowPageAtIndex(int index, bool resetZoom)
        {
            if (_imageFiles.Count == 0)
            {
                return;
            }

            if (index < 0)
            {
                index = 0;
            }
            if (index >= _imageFiles.Count)
            {
                index = _imageFiles.Count - 1;
            }

            _currentPageIndex = index;
            if (_currentBookmark != null && IsBrowsingAtBookmarkRoot())
            {
                _currentBookmark.LastPageIndex = index;
            }

            StopAnimation();
            DisposeCurrentDocument();

            string filePath = _imageFiles[index];

            _pageCacheService.SetCurrentIndex(index);

            bool hasFailed;
            SkiaImageDocument cachedDoc = _pageCacheService.TryGetDocument(index, out hasFailed);
            if (cachedDoc != null)
            {
                ApplyLoadedDocument(cachedDoc, resetZoom);
            }
            else if (hasFailed)
            {
                _currentFrameIndex = 0;
                _canvas.SetBitmap(null, resetZoom);
                _canvas.SetEmptyMessage(GetLoadFailedMessage(filePath));
                RefreshCurrentMetadataOverlay();

                _footerBar.SetAnimationVisible(false);
                _isAnimationPlaying = false;
            }
            else
            {
                _currentFrameIndex = 0;
                // A thumbnail the grid already holds stands in while the page decodes; the page
                // index matches the grid's image index for the same file.
                Bitmap tempThumb = _thumbnailGrid.TryGetCachedThumbnail(index);
                if (tempThumb != null)
                {
                    _canvas.SetTemporaryThumbnail(tempThumb, resetZoom);
                    _canvas.SetEmptyMessage(string.Empty);
                }
                else
                {
                    _canvas.SetBitmap(null, resetZoom);
                    _canvas.SetEmptyMessage("読み込み中...");
                }
                RefreshCurrentMetadataOverlay();

                _footerBar.SetAnimationVisible(false);
                _isAnimationPlaying = false;
            }

            // The page number is shown one-based on the canvas but passed zero-based to the
            // footer. Example: index 0 of 12 shows as 1/12.
            _canvas.SetPageInfo(_currentPageIndex + 1, _imageFiles.Count);
            _footerBar.SetPageState(_currentPageIndex, _imageFiles.Count);
            // In fullscreen the footer's layout depends on the canvas overlay width, so it is
            // recomputed after every page change.
            if (_isFullscreen)
            {
                LayoutFullscreenOverlays();
            }
            UpdateWindowTitle();
        }

        /// <summary>
        /// Shows frame 0 of a cached document and refreshes the metadata overlay, since the
        /// document is now there to read. Animated documents start playing from frame 0 at once; a
        /// document that yields no first frame is shown as unreadable.
        /// </summary>
        private void ApplyLoadedDocument(SkiaImageDocument doc, bool resetZoom)
        {
            _currentDocument = doc;
            _currentFrameIndex = 0;

            SKBitmap firstFrame = _currentDocument.GetFrame(0);
            if (firstFrame == null)
            {
                _canvas.SetBitmap(null, resetZoom);
                _canvas.SetEmptyMessage("画像を読み込めませんでした");

                _footerBar.SetAnimationVisible(false);
                _isAnimationPlaying = false;
                return;
            }

            _canvas.SetBitmap(firstFrame, resetZoom);
            _canvas.SetEmptyMessage(string.Empty);
            RefreshCurrentMetadataOverlay();

            if (_currentDocument.IsAnimated)
            {
                _footerBar.SetAnimationVisible(true);
                _isAnimationPlaying = true;
                _footerBar.SetAnimationState(0, _currentDocument.FrameCount, true);
                ScheduleNextAnimationTick();
            }
            else
            {
                _footerBar.SetAnimationVisible(false);
                _isAnimationPlaying = false;
            }
        }

        /// <summary>
        /// The work is posted with BeginInvoke so it runs on the UI thread. Events are dropped
        /// while the grid is showing, when their generation differs from the cache's current one so
        /// that a result from an earlier list cannot land on the page, or when they are not for the
        /// shown page. A matching page is applied without resetting a zoom the user may have set
        /// while waiting.
        /// </summary>
        private void OnPageCacheReady(object sender, PageReadyEventArgs e)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                this.BeginInvoke(new MethodInvoker(delegate
                {
                    if (IsDisposed || _isThumbnailMode) return;

                    if (e.Generation != _pageCacheService.CurrentGeneration) return;

                    // Only the page on screen is refreshed; other indices just fill the cache for
                    // later ShowPageAtIndex calls.
                    if (e.Index == _currentPageIndex)
                    {
                        bool hasFailed;
                        SkiaImageDocument doc = _pageCacheService.TryGetDocument(e.Index, out hasFailed);
                        if (doc != null)
                        {
                            ApplyLoadedDocument(doc, false);
                        }
                        else if (hasFailed && e.Index < _imageFiles.Count)
                        {
                            // The index check above covers a list that shrank after the event was
                            // raised.
                            _canvas.SetBitmap(null, false);
                            _canvas.SetEmptyMessage(GetLoadFailedMessage(_imageFiles[e.Index]));
                            RefreshCurrentMetadataOverlay();
                            _footerBar.SetAnimationVisible(false);
                        }
                    }
                }));
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Moves by delta pages. Stepping past either end only shows a boundary message, and
        /// landing on the first or last page shows it too. Example: with 10 pages at index 8, +1
        /// shows index 9 with the last-page notice, and a further +1 only repeats the notice.
        /// </summary>
        private void StepPage(int delta)
        {
            if (_imageFiles.Count == 0 || delta == 0)
            {
                return;
            }

            int newIndex = _currentPageIndex + delta;
            if (newIndex < 0)
            {
                _canvas.ShowBoundaryMessage("最初のページ");
                return;
            }

            if (newIndex >= _imageFiles.Count)
            {
                _canvas.ShowBoundaryMessage("最終ページ");
                return;
            }

            ShowPageAtIndex(newIndex, true);

            if (newIndex == 0 && delta < 0)
            {
                _canvas.ShowBoundaryMessage("最初のページ");
            }
            else if (newIndex == _imageFiles.Count - 1 && delta > 0)
            {
                _canvas.ShowBoundaryMessage("最終ページ");
            }
        }

        private void OnCanvasPageStepRequested(object sender, int step)
        {
            StepPage(step);
        }

        /// <summary>
        /// A footer seek always resets the zoom, and reloads only when the target differs from the
        /// current page.
        /// </summary>
        private void OnFooterPageSeekRequested(object sender, int pageIndex)
        {
            if (_imageFiles.Count == 0)
            {
                return;
            }

            _canvas.ResetZoom();
            if (pageIndex != _currentPageIndex)
            {
                ShowPageAtIndex(pageIndex, true);
            }
        }

        /// <summary>
        /// Seeking a frame pauses playback first, so the timer does not move on past the chosen
        /// frame.
        /// </summary>
        private void OnFooterAnimationSeekRequested(object sender, int frameIndex)
        {
            if (_currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            PauseAnimation();
            DisplayAnimationFrame(frameIndex);
        }

        private void OnFooterPlayPauseToggled(object sender, EventArgs e)
        {
            ToggleAnimationPlayPause();
        }

        private void OnFooterPrevFrameRequested(object sender, EventArgs e)
        {
            StepAnimationFrame(-1);
        }

        private void OnFooterNextFrameRequested(object sender, EventArgs e)
        {
            StepAnimationFrame(1);
        }

        /// <summary>
        /// Pausing stops the timer; resuming starts it again with the current frame's duration, so
        /// playback continues from where it stopped.
        /// </summary>
        private void ToggleAnimationPlayPause()
        {
            if (_currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            if (_isAnimationPlaying)
            {
                PauseAnimation();
            }
            else
            {
                _isAnimationPlaying = true;
                _footerBar.SetAnimationState(_currentFrameIndex, _currentDocument.FrameCount, true);
                ScheduleNextAnimationTick();
            }
        }

        /// <summary>
        /// Pause also updates the footer's play state; StopAnimation below does not, and is used
        /// when the document is about to be replaced.
        /// </summary>
        private void PauseAnimation()
        {
            _isAnimationPlaying = false;
            _animTimer.Stop();
            if (_currentDocument != null && _currentDocument.IsAnimated)
            {
                _footerBar.SetAnimationState(_currentFrameIndex, _currentDocument.FrameCount, false);
            }
        }

        private void StopAnimation()
        {
            _isAnimationPlaying = false;
            _animTimer.Stop();
        }

        /// <summary>
        /// Steps one frame with wraparound after pausing. Example with 5 frames: from frame 0,
        /// delta -1 gives -1 % 5 = -1, corrected to 4; from frame 4, +1 gives 0.
        /// </summary>
        private void StepAnimationFrame(int delta)
        {
            if (_currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            PauseAnimation();
            int total = _currentDocument.FrameCount;
            int nextFrame = (_currentFrameIndex + delta) % total;
            if (nextFrame < 0)
            {
                nextFrame += total;
            }
            DisplayAnimationFrame(nextFrame);
        }

        /// <summary>
        /// Clamps to 0 through FrameCount - 1, shows the frame without resetting the zoom and
        /// reports the current play state to the footer.
        /// </summary>
        private void DisplayAnimationFrame(int frameIndex)
        {
            if (_currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            int total = _currentDocument.FrameCount;
            if (frameIndex < 0)
            {
                frameIndex = 0;
            }
            if (frameIndex >= total)
            {
                frameIndex = total - 1;
            }

            _currentFrameIndex = frameIndex;
            SKBitmap frameBmp = _currentDocument.GetFrame(frameIndex);
            _canvas.SetBitmap(frameBmp, false);
            _footerBar.SetAnimationState(_currentFrameIndex, total, _isAnimationPlaying);
        }

        /// <summary>
        /// Frame durations under 15 ms are replaced by 100 ms: 0 or 10 ms become 100 ms, while 40
        /// ms stays 40 ms. Each frame has its own interval, so the timer is set again after every
        /// frame.
        /// </summary>
        private void ScheduleNextAnimationTick()
        {
            if (!_isAnimationPlaying || _currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            int durationMs = _currentDocument.GetFrameDurationMs(_currentFrameIndex);
            _animTimer.Interval = durationMs < 15 ? 100 : durationMs;
            _animTimer.Start();
        }

        /// <summary>
        /// Stopping first makes every tick one-shot; the next interval comes from the new frame's
        /// duration.
        /// </summary>
        private void OnAnimTimerTick(object sender, EventArgs e)
        {
            _animTimer.Stop();
            if (!_isAnimationPlaying || _currentDocument == null || !_currentDocument.IsAnimated)
            {
                return;
            }

            // Wraps to frame 0 after the last frame, so playback loops.
            int nextFrame = (_currentFrameIndex + 1) % _currentDocument.FrameCount;
            DisplayAnimationFrame(nextFrame);
            ScheduleNextAnimationTick();
        }

        private void OnCanvasToggleFullscreenRequested(object sender, EventArgs e)
        {
            ToggleFullscreen();
        }

        private void ToggleFullscreen()
        {
            if (_isFullscreen)
            {
                ExitFullscreen();
            }
            else
            {
                EnterFullscreen();
            }
        }

        /// <summary>
        /// Saves the style, the state and the normal bounds, using RestoreBounds when the window is
        /// not Normal. It then hides the pane, status bar, menu and footer and undocks the menu and
        /// footer so they can act as overlays. The window is set to Normal before the border is
        /// removed and the monitor's full bounds are applied, since a maximized window does not
        /// take new Bounds; the hover timer then manages the overlays.
        /// </summary>
        private void EnterFullscreen()
        {
            if (_isFullscreen)
            {
                return;
            }

            _savedBorderStyle = FormBorderStyle;
            _savedWindowState = WindowState;
            _savedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;

            _isFullscreen = true;
            _isTopMenuOverlayVisible = false;
            _isBottomBarOverlayVisible = false;

            SuspendLayout();

            _rightPane.Visible = false;
            _menuStrip.Dock = DockStyle.None;
            _menuStrip.Visible = false;
            _footerBar.Dock = DockStyle.None;
            _footerBar.Visible = false;
            // In fullscreen the footer reserves the canvas's left overlay width.
            _footerBar.SetFullscreenLayout(true, _canvas.LeftOverlayReservedWidth);
            _statusBarPanel.Visible = false;
            _canvas.IsFullscreen = true;

            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // Covers the whole screen the window is currently on, taskbar area included.
            Bounds = Screen.FromControl(this).Bounds;

            ResumeLayout(true);

            _hoverPollTimer.Start();
            _canvas.Focus();
        }

        /// <summary>
        /// Reverses EnterFullscreen: stops overlay polling, restores the border and saved bounds,
        /// docks the menu and footer again and shows the right pane only in bookmark mode. A window
        /// that was maximized is first restored at its normal bounds and maximized later through
        /// BeginInvoke, so those bounds are in place when it maximizes; the delegate checks that
        /// fullscreen was not entered again meanwhile.
        /// </summary>
        private void ExitFullscreen()
        {
            if (!_isFullscreen)
            {
                return;
            }

            _hoverPollTimer.Stop();
            _isFullscreen = false;
            _isTopMenuOverlayVisible = false;
            _isBottomBarOverlayVisible = false;

            bool restoreMaximized = _savedWindowState == FormWindowState.Maximized;

            SuspendLayout();

            WindowState = FormWindowState.Normal;
            FormBorderStyle = _savedBorderStyle;
            StartPosition = FormStartPosition.Manual;
            // Empty or zero-sized saved bounds are skipped, and the window keeps its current
            // bounds.
            if (!_savedBounds.IsEmpty && _savedBounds.Width > 0 && _savedBounds.Height > 0)
            {
                Bounds = _savedBounds;
            }
            _canvas.IsFullscreen = false;
            _rightPane.Visible = !_isStandaloneMode;
            _menuStrip.Dock = DockStyle.Top;
            _menuStrip.Visible = true;
            _footerBar.SetFullscreenLayout(false, 0);
            _footerBar.Dock = DockStyle.Bottom;
            _footerBar.Visible = true;
            _statusBarPanel.Visible = true;
            // The overlays were brought to the front; the body goes back in front of them, so it
            // is docked last and fills only what the menu, footer and status bar leave.
            _mainBodyPanel.BringToFront();

            ResumeLayout(true);

            if (restoreMaximized && IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (!IsDisposed && !_isFullscreen)
                    {
                        WindowState = FormWindowState.Maximized;
                    }
                }));
            }
        }

        /// <summary>
        /// The menu spans the top, 54 pixels narrower than the client but at least 100 wide, and
        /// the footer sits flush with the bottom at its preferred height. Example: a 1920-pixel
        /// client gives a 1866-pixel menu.
        /// </summary>
        private void LayoutFullscreenOverlays()
        {
            if (!_isFullscreen)
            {
                return;
            }

            int width = ClientSize.Width;
            int height = ClientSize.Height;

            _menuStrip.SetBounds(0, 0, Math.Max(100, width - 54), _menuStrip.PreferredSize.Height);

            _footerBar.SetFullscreenLayout(true, _canvas.LeftOverlayReservedWidth);
            int footerHeight = _footerBar.PreferredTotalHeight;
            _footerBar.SetBounds(0, height - footerHeight, width, footerHeight);
        }

        /// <summary>
        /// Each tick shows an overlay when the cursor enters its edge zone and keeps it while the
        /// cursor stays over it; after HoverHideDelayMs outside, the overlay hides. Polling pauses
        /// while the canvas reports a drag or gesture, so overlays neither appear nor disappear
        /// during one.
        /// </summary>
        private void OnHoverPollTimerTick(object sender, EventArgs e)
        {
            if (!_isFullscreen)
            {
                return;
            }

            if (_canvas.IsDraggingOrGesturing)
            {
                return;
            }

            Point cursorInClient = PointToClient(Cursor.Position);
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // Bounds are inclusive; a cursor outside the client area never triggers or holds an
            // overlay, though an open menu drop-down still holds the menu.
            bool cursorInClientArea = cursorInClient.X >= 0 && cursorInClient.X <= w && cursorInClient.Y >= 0 && cursorInClient.Y <= h;

            DateTime now = DateTime.UtcNow;

            bool menuHasOpenDropDown = HasOpenDropDown(_menuStrip);

            bool topTrigger = cursorInClientArea && cursorInClient.Y <= TopHoverZonePx;
            // Once the menu is shown the hold zone grows to its height plus 4 pixels. Example:
            // with a 24-pixel menu it appears at Y of 14 or less and stays until Y goes past 28.
            bool topStayOpen = _isTopMenuOverlayVisible && cursorInClientArea && cursorInClient.Y <= _menuStrip.Height + 4;

            if (topTrigger || topStayOpen || menuHasOpenDropDown)
            {
                _lastTopHoverUtc = now;
                if (!_isTopMenuOverlayVisible)
                {
                    _isTopMenuOverlayVisible = true;
                    // Layout comes before showing, so the menu appears at its overlay bounds in
                    // front of the canvas.
                    LayoutFullscreenOverlays();
                    _menuStrip.Visible = true;
                    _menuStrip.BringToFront();
                }
            }
            else if (_isTopMenuOverlayVisible)
            {
                if ((now - _lastTopHoverUtc).TotalMilliseconds >= HoverHideDelayMs)
                {
                    _isTopMenuOverlayVisible = false;
                    _menuStrip.Visible = false;
                }
            }

            int footerHeight = _footerBar.PreferredTotalHeight;
            bool bottomTrigger = cursorInClientArea && cursorInClient.Y >= h - BottomHoverZonePx;
            // The footer holds while the cursor is within its preferred height plus 4 pixels of
            // the bottom. Example: with a client 1080 high and a 60-pixel footer it appears at Y
            // of 1064 or more and holds while Y is at least 1016.
            bool bottomStayOpen = _isBottomBarOverlayVisible && cursorInClientArea && cursorInClient.Y >= h - footerHeight - 4;

            if (bottomTrigger || bottomStayOpen)
            {
                _lastBottomHoverUtc = now;
                if (!_isBottomBarOverlayVisible)
                {
                    _isBottomBarOverlayVisible = true;
                    LayoutFullscreenOverlays();
                    _footerBar.Visible = true;
                    _footerBar.BringToFront();
                }
            }
            else if (_isBottomBarOverlayVisible)
            {
                if ((now - _lastBottomHoverUtc).TotalMilliseconds >= HoverHideDelayMs)
                {
                    _isBottomBarOverlayVisible = false;
                    _footerBar.Visible = false;
                }
            }
        }

        /// <summary>
        /// A top-level menu item reports Pressed while its drop-down is open; this keeps the
        /// fullscreen menu visible while the user moves through a submenu below the hover zone.
        /// </summary>
        private static bool HasOpenDropDown(MenuStrip strip)
        {
            for (int i = 0; i < strip.Items.Count; i++)
            {
                ToolStripDropDownItem item = strip.Items[i] as ToolStripDropDownItem;
                if (item != null && item.Pressed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The canvas is told when an interactive resize starts and, below, when it ends.
        /// </summary>
        protected override void OnResizeBegin(EventArgs e)
        {
            base.OnResizeBegin(e);
            _canvas.IsResizing = true;
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            _canvas.IsResizing = false;
            // The owner-drawn list is redrawn once the resize ends.
            _bookmarkListBox.Invalidate();
        }

        /// <summary>
        /// Overlays are positioned by hand in fullscreen, so they must follow every size change.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_isFullscreen)
            {
                LayoutFullscreenOverlays();
            }
        }

        /// <summary>
        /// A drag is accepted, as a copy, only when it carries a non-empty file list; everything
        /// else is refused.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            if (drgevent.Data != null && drgevent.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = drgevent.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0)
                {
                    drgevent.Effect = DragDropEffects.Copy;
                    return;
                }
            }
            drgevent.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// In standalone mode the first folder or supported image among the dropped paths is opened
        /// and the rest are ignored. In bookmark mode every dropped folder, archive or parent
        /// folder of a dropped image is registered or found, and the first of these is opened;
        /// dropping an image opens its folder's bookmark, not that image.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);

            if (drgevent.Data == null || !drgevent.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            string[] paths = drgevent.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            if (_isStandaloneMode)
            {
                for (int i = 0; i < paths.Length; i++)
                {
                    string p = paths[i];
                    if (Directory.Exists(p) || (File.Exists(p) && ImageFolderScanner.IsSupportedImageFile(p)))
                    {
                        OpenStandalonePath(p);
                        return;
                    }
                }
                return;
            }

            BookmarkItem target = null;
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                if (Directory.Exists(path))
                {
                    BookmarkItem item = RegisterOrFindBookmark(path);
                    if (target == null)
                    {
                        target = item;
                    }
                }
                else if (File.Exists(path) && ZipArchiveService.IsArchiveFile(path))
                {
                    BookmarkItem item = RegisterOrFindBookmark(path);
                    if (target == null)
                    {
                        target = item;
                    }
                }
                else if (File.Exists(path) && ImageFolderScanner.IsSupportedImageFile(path))
                {
                    string parent = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                    {
                        BookmarkItem item = RegisterOrFindBookmark(parent);
                        if (target == null)
                        {
                            target = item;
                        }
                    }
                }
            }

            if (target != null)
            {
                RefreshBookmarkListBox();
                int idx = _bookmarkData.Bookmarks.IndexOf(target);
                if (idx >= 0)
                {
                    // The selection moves quietly and the bookmark is opened directly, so it opens
                    // exactly once.
                    _suppressBookmarkSelectEvent = true;
                    _bookmarkListBox.SelectedIndex = idx;
                    _suppressBookmarkSelectEvent = false;
                }
                SelectAndOpenBookmark(target);
            }
        }

        /// <summary>
        /// Returns the bookmark whose path matches after GetFullPath and the trimming of trailing
        /// separators, compared without regard to case, so "C:\Pics\" matches "c:\pics". Otherwise
        /// a new bookmark named after the last path segment is appended with subfolders off and
        /// name-ascending order, and saved at once.
        /// </summary>
        private BookmarkItem RegisterOrFindBookmark(string folderPath)
        {
            string normalized = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            for (int i = 0; i < _bookmarkData.Bookmarks.Count; i++)
            {
                string existing = Path.GetFullPath(_bookmarkData.Bookmarks[i].FolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return _bookmarkData.Bookmarks[i];
                }
            }

            string name = Path.GetFileName(normalized);
            // When the path has no final segment, as with a drive root, the full normalized path
            // becomes the name.
            if (string.IsNullOrEmpty(name))
            {
                name = normalized;
            }
            BookmarkItem item = new BookmarkItem();
            item.Name = name;
            item.FolderPath = normalized;
            item.IncludeSubfolders = false;
            item.SortOrder = ImageSortOrder.NameAsc;
            _bookmarkData.Bookmarks.Add(item);
            _bookmarkStore.Save(_bookmarkData);
            return item;
        }

        /// <summary>
        /// A null or empty path counts as missing; for a virtual archive path only the archive file
        /// itself is checked, since File.Exists cannot test an entry.
        /// </summary>
        private static bool IsSourceFileMissing(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return true;
            }

            string archive, entry;
            if (ZipArchiveService.TryParseVirtualPath(filePath, out archive, out entry))
            {
                return !File.Exists(archive);
            }

            return !File.Exists(filePath);
        }

        /// <summary>
        /// Tells a source that has disappeared apart from one that exists but failed to decode, and
        /// shows only the display name in the second case.
        /// </summary>
        private static string GetLoadFailedMessage(string filePath)
        {
            return IsSourceFileMissing(filePath) ? "ファイルが見つかりません" : "画像を読み込めませんでした: " + ZipArchiveService.GetDisplayFileName(filePath);
        }

        /// <summary>
        /// Maps the archive scan status to the empty-state text; Success and any other status fall
        /// back to the generic no-images text.
        /// </summary>
        private static string GetZipEmptyMessage(ZipScanStatus status, string archivePath)
        {
            switch (status)
            {
                case ZipScanStatus.Encrypted:
                    return "暗号化（パスワード付き）ZIPには対応していません";
                case ZipScanStatus.CorruptOrUnsupported:
                    return "ZIPファイルを開けませんでした（破損または非対応形式）";
                case ZipScanStatus.NotFound:
                    return "ファイルが見つかりません";
                default:
                    return "対応する画像ファイルが見つかりませんでした";
            }
        }

        /// <summary>
        /// The dialog starts in the current bookmark's folder, or in the folder holding the current
        /// bookmark's archive; the chosen file is registered or found and then opened.
        /// </summary>
        private void OnOpenZipMenuClick(object sender, EventArgs e)
        {
            if (_isStandaloneMode)
            {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "ZIPファイルを選択してください";
                dialog.Filter = "ZIP / CBZ ファイル (*.zip;*.cbz)|*.zip;*.cbz";
                if (_currentBookmark != null && !string.IsNullOrEmpty(_currentBookmark.FolderPath))
                {
                    if (Directory.Exists(_currentBookmark.FolderPath))
                    {
                        dialog.InitialDirectory = _currentBookmark.FolderPath;
                    }
                    else if (File.Exists(_currentBookmark.FolderPath))
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(_currentBookmark.FolderPath);
                    }
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    BookmarkItem item = RegisterOrFindBookmark(dialog.FileName);
                    SelectAndOpenBookmark(item);
                    RefreshBookmarkListBox();
                }
            }
        }

        /// <summary>
        /// In standalone mode the chosen folder replaces the viewed path; otherwise it becomes, or
        /// finds, a bookmark that is then opened.
        /// </summary>
        private void OnOpenFolderMenuClick(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "画像フォルダを選択してください";
                if (_currentBookmark != null && Directory.Exists(_currentBookmark.FolderPath))
                {
                    dialog.SelectedPath = _currentBookmark.FolderPath;
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (_isStandaloneMode)
                    {
                        OpenStandalonePath(dialog.SelectedPath);
                    }
                    else
                    {
                        BookmarkItem item = RegisterOrFindBookmark(dialog.SelectedPath);
                        SelectAndOpenBookmark(item);
                        RefreshBookmarkListBox();
                    }
                }
            }
        }

        /// <summary>
        /// Without a current bookmark this falls through to the folder dialog, which registers one;
        /// with one, the bookmark data is saved as it stands.
        /// </summary>
        private void OnAddCurrentBookmarkMenuClick(object sender, EventArgs e)
        {
            if (_isStandaloneMode)
            {
                return;
            }

            if (_currentBookmark == null)
            {
                OnOpenFolderMenuClick(sender, e);
                return;
            }
            _bookmarkStore.Save(_bookmarkData);
        }

        /// <summary>
        /// Standalone mode flips the global subfolder setting and rescans the viewed folder.
        /// Bookmark mode flips the current folder bookmark's flag, saves it and reloads from the
        /// bookmark root at page 0; archive bookmarks are left unchanged.
        /// </summary>
        private void OnToggleIncludeSubfoldersClick(object sender, EventArgs e)
        {
            if (_isStandaloneMode)
            {
                _appSettings.ViewerIncludeSubfolders = !_appSettings.ViewerIncludeSubfolders;
                _appSettingsStore.Save(_appSettings);
                UpdateBookmarkMenusAndInfo();
                if (!string.IsNullOrEmpty(_standaloneFolderPath))
                {
                    OpenStandalonePath(_standaloneFolderPath);
                }
                return;
            }

            if (_currentBookmark == null || ZipArchiveService.IsArchiveFile(_currentBookmark.FolderPath))
            {
                return;
            }

            _currentBookmark.IncludeSubfolders = !_currentBookmark.IncludeSubfolders;
            UpdateBookmarkMenusAndInfo();
            _bookmarkStore.Save(_bookmarkData);
            LoadImagesFromBookmark(_currentBookmark, false);
        }

        /// <summary>
        /// The order comes from the item's Tag, and an unchanged order does nothing. A change is
        /// saved and then rescanned: the browsed sub-path when below the bookmark root, otherwise
        /// the root from page 0.
        /// </summary>
        private void OnSortOrderMenuClick(object sender, EventArgs e)
        {
            ToolStripMenuItem senderItem = sender as ToolStripMenuItem;
            if (senderItem == null || !(senderItem.Tag is ImageSortOrder))
            {
                return;
            }

            ImageSortOrder selectedOrder = (ImageSortOrder)senderItem.Tag;

            if (_isStandaloneMode)
            {
                if (_appSettings.ViewerSortOrder != selectedOrder)
                {
                    _appSettings.ViewerSortOrder = selectedOrder;
                    _appSettingsStore.Save(_appSettings);
                    UpdateBookmarkMenusAndInfo();
                    if (!string.IsNullOrEmpty(_standaloneFolderPath))
                    {
                        OpenStandalonePath(_standaloneFolderPath);
                    }
                }
                return;
            }

            if (_currentBookmark == null) return;

            if (_currentBookmark.SortOrder != selectedOrder)
            {
                _currentBookmark.SortOrder = selectedOrder;
                UpdateBookmarkMenusAndInfo();
                _bookmarkStore.Save(_bookmarkData);

                if (!IsBrowsingAtBookmarkRoot() && !string.IsNullOrEmpty(_browsingPath))
                {
                    OpenBrowsedPath(_browsingPath, true, _isThumbnailMode);
                }
                else
                {
                    LoadImagesFromBookmark(_currentBookmark, false);
                }
            }
        }

        /// <summary>
        /// Clears the view and resolves the target to a folder; a file path opens its parent folder
        /// with that file preselected. The folder is scanned with the global viewer settings and
        /// the preselected page or the grid is shown. A path that does not resolve to an existing
        /// folder shows a not-found message and empties _standaloneFolderPath; it and a folder
        /// without images leave the grid for their message.
        /// </summary>
        private void OpenStandalonePath(string targetPath)
        {
            StopAnimation();
            DisposeCurrentDocument();
            _canvas.SetBitmap(null, true);
            _pageCacheService.ClearAll();
            RefreshCurrentMetadataOverlay();

            string folderPath = null;
            string prioritizedFile = null;

            // GetFullPath throws on malformed paths; that case is handled as not found.
            try
            {
                string fullPath = Path.GetFullPath(targetPath);
                if (Directory.Exists(fullPath))
                {
                    folderPath = fullPath;
                }
                else if (File.Exists(fullPath))
                {
                    prioritizedFile = fullPath;
                    folderPath = Path.GetDirectoryName(fullPath);
                }
            }
            catch
            {
                folderPath = null;
            }

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                _standaloneFolderPath = string.Empty;
                _imageFiles = new List<string>();
                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }
                _currentPageIndex = 0;
                _canvas.SetBitmap(null, true);
                _canvas.SetPageInfo(0, 0);
                RefreshCurrentMetadataOverlay();
                _canvas.SetEmptyMessage("指定されたフォルダまたは画像が見つかりません: " + (targetPath ?? string.Empty));
                _footerBar.SetAnimationVisible(false);
                _footerBar.SetPageState(0, 0);
                UpdateWindowTitle();
                return;
            }

            _standaloneFolderPath = folderPath;

            bool limited;
            _imageFiles = ImageFolderScanner.Scan(folderPath, _appSettings.ViewerIncludeSubfolders, _appSettings.ViewerSortOrder, _appSettings.MaxSubfolderDepth, _appSettings.MaxImageCount, out limited);

            if (_imageFiles.Count == 0)
            {
                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }
                _pageCacheService.ClearAll();
                _currentPageIndex = 0;
                _canvas.SetBitmap(null, true);
                _canvas.SetPageInfo(0, 0);
                RefreshCurrentMetadataOverlay();
                _canvas.SetEmptyMessage("対応する画像ファイルが見つかりませんでした");
                _footerBar.SetAnimationVisible(false);
                _footerBar.SetPageState(0, 0);
                UpdateWindowTitle();
                return;
            }

            int targetPageIndex = 0;
            // The file is found by a case-insensitive comparison with the scanned paths, and page
            // 0 is used when the scan did not include it, for example when it lies beyond the
            // image limit.
            if (!string.IsNullOrEmpty(prioritizedFile))
            {
                for (int i = 0; i < _imageFiles.Count; i++)
                {
                    if (string.Equals(_imageFiles[i], prioritizedFile, StringComparison.OrdinalIgnoreCase))
                    {
                        targetPageIndex = i;
                        break;
                    }
                }
            }

            if (_isThumbnailMode)
            {
                _pageCacheService.Reset(_imageFiles, targetPageIndex, _appSettings.PagePreloadRadius);
                _currentPageIndex = targetPageIndex;
                string displayFolderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // The standalone grid gets a plain file list, with no folder or parent entries.
                _thumbnailGrid.SetItems(displayFolderName, _imageFiles, targetPageIndex);
                UpdateWindowTitle();
                UpdateStatusBar();
                return;
            }

            _pageCacheService.Reset(_imageFiles, targetPageIndex, _appSettings.PagePreloadRadius);
            ShowPageAtIndex(targetPageIndex, true);

            if (limited)
            {
                _canvas.ShowBoundaryMessage(string.Format("上限({0}枚)で制限", _appSettings.MaxImageCount));
            }
        }

        /// <summary>
        /// Passes the current values to the dialog and, on OK, copies every value back, saves them
        /// and pushes each one to the cache, the grid and the canvas at once. Only a change to the
        /// depth or image-count limit needs a rescan, which reloads whatever is being viewed: the
        /// standalone folder, the browsed sub-path or the bookmark root.
        /// </summary>
        private void OnScanSettingsMenuClick(object sender, EventArgs e)
        {
            using (ScanSettingsForm dialog = new ScanSettingsForm(
                _appSettings.MaxSubfolderDepth,
                _appSettings.MaxImageCount,
                _appSettings.PagePreloadRadius,
                _appSettings.PageCacheMemoryLimitMB,
                _appSettings.ThumbnailCacheMemoryLimitMB,
                _appSettings.ThumbnailAnimMaxConcurrent,
                _appSettings.InterpolationMode,
                _appSettings.MetadataMode,
                _appSettings.RestoreLastViewOnStartup,
                _appSettings.PreventMultipleNormalInstances,
                _appSettings.PreventMultipleStandaloneInstances))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Computed before the values are overwritten, since afterwards old and new
                    // would be equal.
                    bool needLimitReload = _appSettings.MaxSubfolderDepth != dialog.MaxSubfolderDepth || _appSettings.MaxImageCount != dialog.MaxImageCount;
                    _appSettings.MaxSubfolderDepth = dialog.MaxSubfolderDepth;
                    _appSettings.MaxImageCount = dialog.MaxImageCount;
                    _appSettings.PagePreloadRadius = dialog.PagePreloadRadius;
                    _appSettings.PageCacheMemoryLimitMB = dialog.PageCacheMemoryLimitMB;
                    _appSettings.ThumbnailCacheMemoryLimitMB = dialog.ThumbnailCacheMemoryLimitMB;
                    _appSettings.ThumbnailAnimMaxConcurrent = dialog.ThumbnailAnimMaxConcurrent;
                    _appSettings.InterpolationMode = dialog.InterpolationMode;
                    _appSettings.MetadataMode = dialog.MetadataMode;
                    _appSettings.RestoreLastViewOnStartup = dialog.RestoreLastViewOnStartup;
                    _appSettings.PreventMultipleNormalInstances = dialog.PreventMultipleNormalInstances;
                    _appSettings.PreventMultipleStandaloneInstances = dialog.PreventMultipleStandaloneInstances;

                    _appSettingsStore.Save(_appSettings);
                    _pageCacheService.SetRadius(_appSettings.PagePreloadRadius);
                    _pageCacheService.SetMemoryLimitMB(_appSettings.PageCacheMemoryLimitMB);
                    _thumbnailGrid.SetMemoryLimitMB(_appSettings.ThumbnailCacheMemoryLimitMB);
                    _thumbnailGrid.SetMaxAnimConcurrent(_appSettings.ThumbnailAnimMaxConcurrent);
                    _thumbnailGrid.SetZipMaxSubfolderDepth(_appSettings.MaxSubfolderDepth);
                    _canvas.InterpolationMode = _appSettings.InterpolationMode;
                    UpdateMetadataMenuChecks();
                    RefreshCurrentMetadataOverlay();
                    UpdateBookmarkMenusAndInfo();

                    if (needLimitReload)
                    {
                        if (_isStandaloneMode)
                        {
                            if (!string.IsNullOrEmpty(_standaloneFolderPath))
                            {
                                OpenStandalonePath(_standaloneFolderPath);
                            }
                        }
                        else if (_currentBookmark != null)
                        {
                            if (!IsBrowsingAtBookmarkRoot() && !string.IsNullOrEmpty(_browsingPath))
                            {
                                OpenBrowsedPath(_browsingPath, true, _isThumbnailMode);
                            }
                            else
                            {
                                LoadImagesFromBookmark(_currentBookmark, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A right click selects the item under the cursor before the context menu opens, which
        /// also opens that bookmark through SelectedIndexChanged.
        /// </summary>
        private void OnBookmarkListMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int idx = _bookmarkListBox.IndexFromPoint(e.Location);
                if (idx >= 0 && idx < _bookmarkListBox.Items.Count)
                {
                    _bookmarkListBox.SelectedIndex = idx;
                }
            }
        }

        /// <summary>
        /// Fills a highlighted background when selected, draws the image count aligned right and
        /// fits the name into the remaining width with an ellipsis. Example: a 242-pixel row whose
        /// count measures 40 pixels reserves 46 for it, leaving 242 - 12 - 46 = 184 for the name. A
        /// negative cached count draws no count.
        /// </summary>
        private void OnBookmarkListDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _bookmarkListBox.Items.Count)
            {
                return;
            }

            BookmarkItem item = _bookmarkListBox.Items[e.Index] as BookmarkItem;
            if (item == null)
            {
                return;
            }

            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color backColor = isSelected ? Color.FromArgb(51, 103, 166) : Color.FromArgb(45, 45, 48);
            using (SolidBrush fillBrush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(fillBrush, e.Bounds);
            }

            string nameText = item.ToString();
            string countText = item.CachedImageCount >= 0 ? string.Format("{0}枚", item.CachedImageCount) : string.Empty;

            Rectangle bounds = e.Bounds;
            int leftPadding = 6;
            int rightCountWidth = 0;
            if (!string.IsNullOrEmpty(countText))
            {
                rightCountWidth = TextRenderer.MeasureText(e.Graphics, countText, e.Font, new Size(int.MaxValue, bounds.Height), TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 6;
                Rectangle rightRect = new Rectangle(bounds.Right - leftPadding - rightCountWidth, bounds.Top, rightCountWidth, bounds.Height);
                TextRenderer.DrawText(e.Graphics, countText, e.Font, rightRect, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            // The name keeps at least 10 pixels even when the count is wide.
            int leftNameWidth = Math.Max(10, bounds.Width - (leftPadding * 2) - rightCountWidth);
            Rectangle leftRect = new Rectangle(bounds.Left + leftPadding, bounds.Top, leftNameWidth, bounds.Height);
            TextRenderer.DrawText(e.Graphics, nameText, e.Font, leftRect, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Double-clicking an item, which the first click already opened, switches to the grid;
        /// clicks on empty space are ignored.
        /// </summary>
        private void OnBookmarkListMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int idx = _bookmarkListBox.IndexFromPoint(e.Location);
                if (idx >= 0 && idx < _bookmarkListBox.Items.Count)
                {
                    EnterThumbnailMode();
                }
            }
        }

        /// <summary>
        /// Ignored when the grid would be empty: no images and no child folders or archives at the
        /// browsed path.
        /// </summary>
        private void OnCanvasReturnToThumbnailRequested(object sender, EventArgs e)
        {
            if (_imageFiles.Count == 0 && !HasChildFoldersOrArchives(_browsingPath))
            {
                return;
            }
            EnterThumbnailMode();
        }

        /// <summary>
        /// A parent entry goes up a level. A folder opens as pages when it has images and stays in
        /// the grid when it only has children; an archive opens as pages or, if empty, shows its
        /// empty-state message. Image entries are not handled here.
        /// </summary>
        private void OnGridItemActivated(object sender, GridItemEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (entry.Kind == GridItemKind.ParentFolder)
            {
                NavigateUpBrowsingHierarchy();
                return;
            }

            if (entry.Kind == GridItemKind.Folder)
            {
                _pendingGridSelectPath = null;
                OpenBrowsedPath(entry.FullPath, true, false);
                return;
            }

            if (entry.Kind == GridItemKind.Archive)
            {
                _pendingGridSelectPath = null;
                OpenBrowsedPath(entry.FullPath, false, false);
            }
        }

        /// <summary>
        /// Paths that GetFullPath rejects fall back to a plain case-insensitive comparison, and a
        /// null or empty path never matches.
        /// </summary>
        private static bool IsSameNormalizedPath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }

            try
            {
                string normA = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string normB = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(normA, normB, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// No bookmark, or no browsed path, counts as being at the root, so callers that record the
        /// last page or allow going up see the root state by default.
        /// </summary>
        private bool IsBrowsingAtBookmarkRoot()
        {
            if (_currentBookmark == null || string.IsNullOrEmpty(_browsingPath))
            {
                return true;
            }
            return IsSameNormalizedPath(_browsingPath, _browsingRootPath);
        }

        /// <summary>
        /// False for archives and missing folders, so only existing folders can supply child
        /// entries.
        /// </summary>
        private static bool HasChildFoldersOrArchives(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath) || ZipArchiveService.IsArchiveFile(folderPath) || !Directory.Exists(folderPath))
            {
                return false;
            }

            List<string> childFolders, childArchives;
            ImageFolderScanner.GetChildFoldersAndArchives(folderPath, out childFolders, out childArchives);
            return childFolders.Count > 0 || childArchives.Count > 0;
        }

        /// <summary>
        /// Builds the grid list in a fixed order: a parent entry, only below the bookmark root, then
        /// child folders, child archives and the scanned images. Standalone mode gets only the
        /// images, as nothing there could open the other entries.
        /// Only image entries carry a page index, equal to their position in _imageFiles; the
        /// others use -1.
        /// </summary>
        private List<GridItemEntry> BuildGridEntriesForCurrentBrowsing()
        {
            List<GridItemEntry> entries = new List<GridItemEntry>();

            // Standalone mode has no browsed path, so its grid gets only the images.
            string currentPath = _browsingPath;

            if (!_isStandaloneMode && !string.IsNullOrEmpty(currentPath) && !IsBrowsingAtBookmarkRoot())
            {
                string parentPath = null;
                try
                {
                    parentPath = Path.GetDirectoryName(currentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }
                catch
                {
                    parentPath = null;
                }

                if (!string.IsNullOrEmpty(parentPath))
                {
                    entries.Add(new GridItemEntry(GridItemKind.ParentFolder, parentPath, ".. (上の階層へ)", -1));
                }
            }

            if (!string.IsNullOrEmpty(currentPath) && !ZipArchiveService.IsArchiveFile(currentPath) && Directory.Exists(currentPath))
            {
                List<string> childFolders, childArchives;
                ImageFolderScanner.GetChildFoldersAndArchives(currentPath, out childFolders, out childArchives);

                for (int i = 0; i < childFolders.Count; i++)
                {
                    entries.Add(new GridItemEntry(GridItemKind.Folder, childFolders[i], Path.GetFileName(childFolders[i]), -1));
                }
                for (int i = 0; i < childArchives.Count; i++)
                {
                    entries.Add(new GridItemEntry(GridItemKind.Archive, childArchives[i], Path.GetFileName(childArchives[i]), -1));
                }
            }

            for (int i = 0; i < _imageFiles.Count; i++)
            {
                entries.Add(new GridItemEntry(GridItemKind.Image, _imageFiles[i], ZipArchiveService.GetDisplayFileName(_imageFiles[i]), i));
            }

            return entries;
        }

        /// <summary>
        /// Goes one level up from the browsed path and remembers the path just left so the grid
        /// reselects it. When the parent is the bookmark root, the stored root string is passed so
        /// _browsingPath is set to the root exactly as stored. The parent always opens in the grid.
        /// </summary>
        private void NavigateUpBrowsingHierarchy()
        {
            if (_isStandaloneMode)
            {
                return;
            }

            if (_currentBookmark == null || IsBrowsingAtBookmarkRoot() || string.IsNullOrEmpty(_browsingPath))
            {
                return;
            }

            string parentPath = null;
            try
            {
                parentPath = Path.GetDirectoryName(_browsingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            catch
            {
                parentPath = null;
            }

            if (string.IsNullOrEmpty(parentPath))
            {
                return;
            }

            _pendingGridSelectPath = _browsingPath;

            if (IsSameNormalizedPath(parentPath, _browsingRootPath))
            {
                OpenBrowsedPath(_browsingRootPath, true, true);
            }
            else
            {
                OpenBrowsedPath(parentPath, true, true);
            }
        }

        /// <summary>
        /// Scans a folder or archive below the current bookmark with the bookmark's sort order and
        /// subfolder option. stayInGridIfEmptyImages lets a folder without images but with children
        /// open in the grid, and forceGridMode shows the grid even when images were found;
        /// otherwise the canvas opens at page 0.
        /// </summary>
        private void OpenBrowsedPath(string targetPath, bool stayInGridIfEmptyImages, bool forceGridMode)
        {
            if (_currentBookmark == null || string.IsNullOrEmpty(targetPath))
            {
                return;
            }

            // Set before scanning, so the grid and the root checks see the new path even when the
            // scan finds nothing.
            _browsingPath = targetPath;
            StopAnimation();
            DisposeCurrentDocument();
            _canvas.SetBitmap(null, true);
            _pageCacheService.ClearAll();
            RefreshCurrentMetadataOverlay();

            bool limited;
            bool isArchive = ZipArchiveService.IsArchiveFile(targetPath);
            ZipScanStatus zipStatus = ZipScanStatus.Success;

            if (isArchive)
            {
                _imageFiles = ZipArchiveService.Scan(targetPath, _currentBookmark.SortOrder, _appSettings.MaxSubfolderDepth, _appSettings.MaxImageCount, out limited, out zipStatus);
            }
            else
            {
                _imageFiles = ImageFolderScanner.Scan(targetPath, _currentBookmark.IncludeSubfolders, _currentBookmark.SortOrder, _appSettings.MaxSubfolderDepth, _appSettings.MaxImageCount, out limited);
            }

            if (_imageFiles.Count == 0)
            {
                if (!isArchive && stayInGridIfEmptyImages && HasChildFoldersOrArchives(targetPath))
                {
                    _currentPageIndex = 0;
                    _footerBar.SetAnimationVisible(false);
                    _footerBar.SetPageState(0, 0);
                    EnterThumbnailMode();
                    UpdateWindowTitle();
                    return;
                }

                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }

                _pageCacheService.ClearAll();
                _currentPageIndex = 0;
                _canvas.SetBitmap(null, true);
                _canvas.SetPageInfo(0, 0);
                RefreshCurrentMetadataOverlay();
                if (isArchive)
                {
                    _canvas.SetEmptyMessage(GetZipEmptyMessage(zipStatus, targetPath));
                }
                else
                {
                    _canvas.SetEmptyMessage(Directory.Exists(targetPath) ? "対応する画像ファイルが見つかりませんでした" : "フォルダが見つかりません: " + targetPath);
                }
                _footerBar.SetAnimationVisible(false);
                _footerBar.SetPageState(0, 0);
                UpdateWindowTitle();
                return;
            }

            _pageCacheService.Reset(_imageFiles, 0, _appSettings.PagePreloadRadius);
            _currentPageIndex = 0;

            if (forceGridMode)
            {
                EnterThumbnailMode();
                UpdateWindowTitle();
                return;
            }

            // Leaves the grid if it was open and shows page 0; below the bookmark root
            // ShowPageAtIndex does not record this as the last page.
            ExitThumbnailMode(0);

            if (limited)
            {
                _canvas.ShowBoundaryMessage(string.Format("上限({0}枚)で制限", _appSettings.MaxImageCount));
            }
        }

        private void OnThumbnailDoubleClicked(object sender, int pageIndex)
        {
            ExitThumbnailMode(pageIndex);
        }

        /// <summary>
        /// A middle click opens the page and goes straight to fullscreen.
        /// </summary>
        private void OnThumbnailMiddleClicked(object sender, int pageIndex)
        {
            ExitThumbnailMode(pageIndex);
            if (!_isFullscreen)
            {
                EnterFullscreen();
            }
        }

        /// <summary>
        /// The grid already has the new size, so it is only mirrored to the pane controls and
        /// saved.
        /// </summary>
        private void OnThumbnailSizeChanged(object sender, int newSize)
        {
            SyncThumbnailSizeControls(newSize);
            _appSettings.ThumbnailSize = newSize;
            _appSettingsStore.Save(_appSettings);
        }

        /// <summary>
        /// Clamps the value, mirrors it to both pane controls, saves it and applies it to the grid.
        /// </summary>
        private void ApplyThumbnailSizeFromRightPane(int newSize)
        {
            int clamped = AppSettings.ClampThumbnailSize(newSize);
            SyncThumbnailSizeControls(clamped);
            _appSettings.ThumbnailSize = clamped;
            _appSettingsStore.Save(_appSettings);
            _thumbnailGrid.SetThumbnailSize(clamped);
        }

        /// <summary>
        /// Writes both controls with the suppression flag set; the numeric box is written only when
        /// its value differs.
        /// </summary>
        private void SyncThumbnailSizeControls(int size)
        {
            int clamped = AppSettings.ClampThumbnailSize(size);
            _suppressThumbSizeSync = true;
            try
            {
                if (_thumbSizeSlider != null)
                {
                    _thumbSizeSlider.Value = clamped;
                }
                if (_thumbSizeNumeric != null && (int)_thumbSizeNumeric.Value != clamped)
                {
                    _thumbSizeNumeric.Value = clamped;
                }
            }
            finally
            {
                _suppressThumbSizeSync = false;
            }
        }

        /// <summary>
        /// Choosing the mode already shown turns the overlay off, and any other choice shows it in
        /// that mode. Example: with Normal shown, Detailed switches to Detailed, and Detailed again
        /// hides the overlay.
        /// </summary>
        private void ToggleMetadataMode(MetadataDetailMode targetMode)
        {
            MetadataDetailMode normalized = AppSettings.ClampMetadataMode(targetMode);
            if (_appSettings.ShowMetadataOverlay && _appSettings.MetadataMode == normalized)
            {
                SetMetadataDisplayState(false, normalized);
            }
            else
            {
                SetMetadataDisplayState(true, normalized);
            }
        }

        /// <summary>
        /// Settings are saved only when something changed, but the menu checks and the overlay are
        /// refreshed either way.
        /// </summary>
        private void SetMetadataDisplayState(bool enabled, MetadataDetailMode mode)
        {
            MetadataDetailMode normalized = AppSettings.ClampMetadataMode(mode);
            bool changed = _appSettings.ShowMetadataOverlay != enabled || _appSettings.MetadataMode != normalized;

            if (changed)
            {
                _appSettings.ShowMetadataOverlay = enabled;
                _appSettings.MetadataMode = normalized;
                _appSettingsStore.Save(_appSettings);
            }

            UpdateMetadataMenuChecks();
            RefreshCurrentMetadataOverlay();
        }

        private void UpdateMetadataMenuChecks()
        {
            bool enabled = _appSettings.ShowMetadataOverlay;
            MetadataDetailMode mode = AppSettings.ClampMetadataMode(_appSettings.MetadataMode);

            if (_metadataNormalMenuItem != null)
            {
                _metadataNormalMenuItem.Checked = enabled && mode == MetadataDetailMode.Normal;
            }
            if (_metadataDetailedMenuItem != null)
            {
                _metadataDetailedMenuItem.Checked = enabled && mode == MetadataDetailMode.Detailed;
            }
        }

        /// <summary>
        /// Uses the decoded document when there is one; this runs when a page is shown loading or
        /// failed, when there is nothing to show, and again from ApplyLoadedDocument once it has
        /// decoded. With the overlay off or no valid page, the lines are cleared.
        /// </summary>
        private void RefreshCurrentMetadataOverlay()
        {
            if (!_appSettings.ShowMetadataOverlay ||
                _imageFiles.Count == 0 ||
                _currentPageIndex < 0 ||
                _currentPageIndex >= _imageFiles.Count)
            {
                _canvas.SetMetadataLines(null);
                return;
            }

            string filePath = _imageFiles[_currentPageIndex];
            ImageMetadataResult metadata = ImageMetadataReader.Read(filePath, _currentDocument, _appSettings.MetadataMode);
            _canvas.SetMetadataLines(metadata.OverlayLines, _appSettings.MetadataMode == MetadataDetailMode.Detailed);
        }

        /// <summary>
        /// Leaves fullscreen, stops animation and hides the canvas, footer and copy button before
        /// filling the grid from the current location with the current page and any pending
        /// selection. The title is the bookmark name at the root, the browsed folder's name below
        /// it, or the standalone folder's name.
        /// </summary>
        private void EnterThumbnailMode()
        {
            if (_isFullscreen)
            {
                ExitFullscreen();
            }

            StopAnimation();
            _isThumbnailMode = true;
            if (_copyImageMenuButton != null)
            {
                _copyImageMenuButton.Visible = false;
            }
            _canvas.Visible = false;
            _footerBar.Visible = false;

            string displayFolderName = string.Empty;
            if (_currentBookmark != null)
            {
                if (IsBrowsingAtBookmarkRoot())
                {
                    displayFolderName = _currentBookmark.Name;
                }
                else
                {
                    displayFolderName = Path.GetFileName((_browsingPath ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                }
            }
            else if (!string.IsNullOrEmpty(_standaloneFolderPath))
            {
                displayFolderName = Path.GetFileName(_standaloneFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }

            _thumbnailGrid.Visible = true;
            // The pane lays out as soon as the grid becomes visible, before settings and entries
            // are handed to it.
            _leftPane.PerformLayout();

            _thumbnailGrid.SetThumbnailSizeSilently(_appSettings.ThumbnailSize);
            _thumbnailGrid.SetMemoryLimitMB(_appSettings.ThumbnailCacheMemoryLimitMB);
            _thumbnailGrid.SetMaxAnimConcurrent(_appSettings.ThumbnailAnimMaxConcurrent);
            _thumbnailGrid.SetZipMaxSubfolderDepth(_appSettings.MaxSubfolderDepth);

            // Read and cleared in one step, so a later grid fill does not reselect the same path.
            string selectPath = _pendingGridSelectPath;
            _pendingGridSelectPath = null;
            _thumbnailGrid.SetEntries(displayFolderName, BuildGridEntriesForCurrentBrowsing(), _currentPageIndex, selectPath);

            _thumbnailGrid.Focus();
            UpdateStatusBar();
        }

        /// <summary>
        /// The footer returns only outside fullscreen. With a page index that page is shown and the
        /// bookmark saved with it; without one the current page is shown again if the list was
        /// reloaded in the grid, else the current document stays, and an animated one starts
        /// playing again because EnterThumbnailMode stopped it.
        /// </summary>
        private void ExitThumbnailMode(int? jumpToPageIndex)
        {
            _isThumbnailMode = false;
            if (_copyImageMenuButton != null)
            {
                _copyImageMenuButton.Visible = true;
            }
            _thumbnailGrid.Visible = false;
            _canvas.Visible = true;
            _footerBar.Visible = !_isFullscreen;

            if (jumpToPageIndex.HasValue && _imageFiles.Count > 0)
            {
                ShowPageAtIndex(jumpToPageIndex.Value, true);
                if (_currentBookmark != null)
                {
                    _bookmarkStore.Save(_bookmarkData);
                }
            }
            else if (_currentDocument == null && _imageFiles.Count > 0)
            {
                // The list was reloaded while the grid was open, so no page is on the canvas yet.
                ShowPageAtIndex(_currentPageIndex, true);
            }
            else
            {
                if (_currentDocument != null && _currentDocument.IsAnimated)
                {
                    _isAnimationPlaying = true;
                    _footerBar.SetAnimationState(_currentFrameIndex, _currentDocument.FrameCount, true);
                    ScheduleNextAnimationTick();
                }
            }

            _canvas.Focus();
            UpdateStatusBar();
        }

        /// <summary>
        /// Copies the shown frame, or frame 0 if that is unavailable, to the clipboard as a 32-bit
        /// premultiplied ARGB bitmap. Pixels are copied byte for byte with no channel conversion,
        /// and any failure is swallowed without a notice.
        /// </summary>
        private void CopyCurrentImageToClipboard()
        {
            if (_isThumbnailMode || _currentDocument == null)
            {
                return;
            }

            SKBitmap skBitmap = _currentDocument.GetFrame(_currentFrameIndex);
            if (skBitmap == null)
            {
                skBitmap = _currentDocument.GetFrame(0);
            }
            if (skBitmap == null || skBitmap.Width <= 0 || skBitmap.Height <= 0)
            {
                return;
            }

            IntPtr pixelPtr = skBitmap.GetPixels();
            if (pixelPtr == IntPtr.Zero)
            {
                return;
            }

            try
            {
                using (Bitmap bitmap = new Bitmap(skBitmap.Width, skBitmap.Height, PixelFormat.Format32bppPArgb))
                {
                    Rectangle rect = new Rectangle(0, 0, skBitmap.Width, skBitmap.Height);
                    BitmapData data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
                    try
                    {
                        int srcRowBytes = skBitmap.RowBytes;
                        int dstStride = data.Stride;

                        // Equal strides allow one block copy; otherwise rows are copied one by
                        // one, each cut to the narrower row width. Example: 100-pixel rows need
                        // 400 bytes, so with 416-byte source rows 400 bytes are copied per row.
                        if (srcRowBytes == dstStride)
                        {
                            int totalBytes = srcRowBytes * skBitmap.Height;
                            byte[] buffer = new byte[totalBytes];
                            // Goes through a managed buffer because Marshal.Copy only copies
                            // between managed arrays and native memory.
                            Marshal.Copy(pixelPtr, buffer, 0, totalBytes);
                            Marshal.Copy(buffer, 0, data.Scan0, totalBytes);
                        }
                        else
                        {
                            int copyWidthBytes = Math.Min(srcRowBytes, Math.Abs(dstStride));
                            byte[] rowBuffer = new byte[copyWidthBytes];
                            for (int y = 0; y < skBitmap.Height; y++)
                            {
                                IntPtr srcRow = IntPtr.Add(pixelPtr, y * srcRowBytes);
                                IntPtr dstRow = IntPtr.Add(data.Scan0, y * dstStride);
                                Marshal.Copy(srcRow, rowBuffer, 0, copyWidthBytes);
                                Marshal.Copy(rowBuffer, 0, dstRow, copyWidthBytes);
                            }
                        }
                    }
                    finally
                    {
                        // Unlocked in finally so the bitmap is released even if copying throws.
                        bitmap.UnlockBits(data);
                    }

                    // The clipboard gets its own copy: under Mono it reads the image only when
                    // it is asked for, after this bitmap has been disposed.
                    Clipboard.SetImage((Bitmap)bitmap.Clone());
                }

                _canvas.ShowBoundaryMessage("画像をコピー");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// In grid mode shows the image count, which leaves out folder and archive entries, and the
        /// interpolation label; otherwise the canvas supplies the text.
        /// </summary>
        private void UpdateStatusBar()
        {
            if (_statusTextBox == null)
            {
                return;
            }

            if (_isThumbnailMode)
            {
                _statusTextBox.Text = string.Format("サムネイル一覧 ({0} 枚)  |  補間設定: {1}", _imageFiles.Count, AppSettings.GetInterpolationLabel(_appSettings.InterpolationMode));
            }
            else
            {
                _statusTextBox.Text = _canvas.GetStatusSummaryText();
            }
        }

        /// <summary>
        /// For an archive, Explorer opens its folder with the archive selected; for a folder,
        /// Explorer opens the folder. A missing target shows a notice on the canvas, and a failure
        /// to start Explorer is ignored.
        /// </summary>
        private void OpenSelectedBookmarkFolderInExplorer()
        {
            if (_currentBookmark == null || string.IsNullOrEmpty(_currentBookmark.FolderPath))
            {
                return;
            }

            if (ZipArchiveService.IsArchiveFile(_currentBookmark.FolderPath))
            {
                if (!File.Exists(_currentBookmark.FolderPath))
                {
                    _canvas.ShowBoundaryMessage("書庫ファイルが見つかりません");
                    return;
                }

                try
                {
                    Process.Start("explorer.exe", "/select,\"" + _currentBookmark.FolderPath + "\"");
                }
                catch
                {
                    // ignore
                }
                return;
            }

            if (!Directory.Exists(_currentBookmark.FolderPath))
            {
                _canvas.ShowBoundaryMessage("フォルダが見つかりません");
                return;
            }

            try
            {
                Process.Start("explorer.exe", "\"" + _currentBookmark.FolderPath + "\"");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Swaps the current bookmark with its neighbour in the given direction if one exists, then
        /// rebuilds the list, reselecting it without reopening, and saves.
        /// </summary>
        private void MoveSelectedBookmark(int direction)
        {
            if (_currentBookmark == null)
            {
                return;
            }

            int oldIndex = _bookmarkData.Bookmarks.IndexOf(_currentBookmark);
            int newIndex = oldIndex + direction;
            if (oldIndex < 0 || newIndex < 0 || newIndex >= _bookmarkData.Bookmarks.Count)
            {
                return;
            }

            _bookmarkData.Bookmarks.RemoveAt(oldIndex);
            _bookmarkData.Bookmarks.Insert(newIndex, _currentBookmark);
            RefreshBookmarkListBox();
            _bookmarkStore.Save(_bookmarkData);
        }

        /// <summary>
        /// Removes the current bookmark and clears the view. If restoring is on and bookmarks
        /// remain, the one now at the same position, or else the last one, is selected and opened
        /// through the list box; removing index 4 of 5 leaves 4 and selects index 3. Otherwise the
        /// grid is left, the drop prompt is shown, the last selection id is cleared and the data is
        /// saved.
        /// </summary>
        private void RemoveSelectedBookmark()
        {
            if (_currentBookmark == null)
            {
                return;
            }

            int removedIndex = _bookmarkData.Bookmarks.IndexOf(_currentBookmark);
            if (removedIndex < 0)
            {
                return;
            }

            _bookmarkData.Bookmarks.RemoveAt(removedIndex);
            _currentBookmark = null;

            StopAnimation();
            DisposeCurrentDocument();
            _imageFiles.Clear();

            RefreshBookmarkListBox();
            if (_bookmarkData.Bookmarks.Count > 0 && _appSettings.RestoreLastViewOnStartup)
            {
                int targetIndex = Math.Min(removedIndex, _bookmarkData.Bookmarks.Count - 1);
                _bookmarkListBox.SelectedIndex = targetIndex;
            }
            else
            {
                if (_isThumbnailMode)
                {
                    ExitThumbnailMode(null);
                }
                _bookmarkData.LastSelectedBookmarkId = string.Empty;
                _canvas.SetBitmap(null, true);
                _canvas.SetPageInfo(0, 0);
                RefreshCurrentMetadataOverlay();
                _canvas.SetEmptyMessage("フォルダをここにドラッグ＆ドロップしてください");
                _footerBar.SetAnimationVisible(false);
                _footerBar.SetPageState(0, 0);
                UpdateBookmarkMenusAndInfo();
                UpdateWindowTitle();
                _bookmarkStore.Save(_bookmarkData);
            }
        }

        /// <summary>
        /// Standalone mode only hides the bookmark menus. Otherwise the commands and sort checks
        /// follow the selection, the subfolder item is unavailable for archives, and the info panel
        /// shows the path with a summary of the subfolder setting or archive depth limit and the
        /// sort order.
        /// </summary>
        private void UpdateBookmarkMenusAndInfo()
        {
            if (_isStandaloneMode)
            {
                _openZipMenuItem.Visible = false;
                _addBookmarkMenuItem.Visible = false;
                _bookmarkRootMenuItem.Visible = false;
                return;
            }

            _openZipMenuItem.Visible = true;
            _addBookmarkMenuItem.Visible = true;
            _bookmarkRootMenuItem.Visible = true;

            bool hasSelection = _currentBookmark != null;
            bool selectedIsArchive = hasSelection && ZipArchiveService.IsArchiveFile(_currentBookmark.FolderPath);

            _addBookmarkMenuItem.Enabled = true;
            _openBookmarkFolderMenuItem.Enabled = hasSelection;
            _moveBookmarkUpMenuItem.Enabled = hasSelection;
            _moveBookmarkDownMenuItem.Enabled = hasSelection;
            _removeBookmarkMenuItem.Enabled = hasSelection;
            _includeSubfoldersMenuItem.Enabled = hasSelection && !selectedIsArchive;
            _includeSubfoldersMenuItem.Checked = hasSelection && !selectedIsArchive && _currentBookmark.IncludeSubfolders;

            foreach (KeyValuePair<ImageSortOrder, ToolStripMenuItem> pair in _sortMenuItems)
            {
                pair.Value.Enabled = hasSelection;
                pair.Value.Checked = hasSelection && _currentBookmark.SortOrder == pair.Key;
            }

            if (hasSelection)
            {
                _bookmarkPathTextBox.Text = _currentBookmark.FolderPath;
                _bookmarkSettingsTextBox.Text = string.Format("サブフォルダ: {0} / {1}",
                    selectedIsArchive ? "ZIP(最大" + _appSettings.MaxSubfolderDepth + "階層)" : (_currentBookmark.IncludeSubfolders ? "ON" : "OFF"),
                    BookmarkItem.GetSortOrderLabel(_currentBookmark.SortOrder));
            }
            else
            {
                _bookmarkPathTextBox.Text = string.Empty;
                _bookmarkSettingsTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Standalone titles show the image, its one-based position and the folder; bookmark titles
        /// show the image, position and bookmark name, or only the bookmark name when there are no
        /// pages. Example: index 2 of 40 shows as (3/40).
        /// </summary>
        private void UpdateWindowTitle()
        {
            if (_isStandaloneMode)
            {
                string folderName = string.IsNullOrEmpty(_standaloneFolderPath) ? string.Empty : Path.GetFileName(_standaloneFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (_imageFiles.Count > 0 && _currentPageIndex >= 0 && _currentPageIndex < _imageFiles.Count)
                {
                    string imageName = ZipArchiveService.GetDisplayFileName(_imageFiles[_currentPageIndex]);
                    Text = string.Format("{0} ({1}/{2}) - {3} - Miruka（みるか）", imageName, _currentPageIndex + 1, _imageFiles.Count, folderName);
                }
                else
                {
                    Text = "Miruka（みるか）";
                }
                return;
            }

            if (_currentBookmark == null)
            {
                Text = "Miruka（みるか）";
                return;
            }

            if (_imageFiles.Count > 0 && _currentPageIndex >= 0 && _currentPageIndex < _imageFiles.Count)
            {
                string imageName = ZipArchiveService.GetDisplayFileName(_imageFiles[_currentPageIndex]);
                Text = string.Format("{0} ({1}/{2}) - {3} - Miruka", imageName, _currentPageIndex + 1, _imageFiles.Count, _currentBookmark.Name);
            }
            else
            {
                Text = string.Format("{0} - Miruka（みるか）", _currentBookmark.Name);
            }
        }

        /// <summary>
        /// Escape is handled in order: leave the grid, only when there are pages to return to
        /// though the key is consumed either way, then reset zoom or pan, then leave fullscreen.
        /// The shortcuts below are skipped while a text box has focus, so typing is unaffected.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                if (_isThumbnailMode)
                {
                    if (_imageFiles.Count > 0)
                    {
                        ExitThumbnailMode(null);
                    }
                    return true;
                }

                if (_canvas.IsZoomedOrPanned)
                {
                    _canvas.ResetZoom();
                    return true;
                }

                if (_isFullscreen)
                {
                    ExitFullscreen();
                    return true;
                }
            }

            bool textInputFocused = ActiveControl is TextBoxBase;
            Keys pureKey = keyData & Keys.KeyCode;
            bool shiftHeld = (keyData & Keys.Shift) == Keys.Shift;

            if (!textInputFocused)
            {
                bool isPlus = pureKey == Keys.Add || pureKey == Keys.Oemplus;
                bool isMinus = pureKey == Keys.Subtract || pureKey == Keys.OemMinus;
                bool isBackAlt =
                    keyData == Keys.Back ||
                    keyData == (Keys.Alt | Keys.Left) ||
                    keyData == Keys.BrowserBack;

                // In the grid, plus and minus resize thumbnails by 10 pixels (1 with Shift), the
                // arrows move the selection by column or row, Enter opens the selection, and Back,
                // Alt+Left or the browser back key go up a level.
                if (_isThumbnailMode)
                {
                    if (isPlus)
                    {
                        _thumbnailGrid.AdjustThumbnailSize(shiftHeld ? 1 : 10);
                        return true;
                    }
                    if (isMinus)
                    {
                        _thumbnailGrid.AdjustThumbnailSize(shiftHeld ? -1 : -10);
                        return true;
                    }
                    if (keyData == Keys.Left)
                    {
                        _thumbnailGrid.MoveSelection(0, -1);
                        return true;
                    }
                    if (keyData == Keys.Right)
                    {
                        _thumbnailGrid.MoveSelection(0, 1);
                        return true;
                    }
                    if (keyData == Keys.Up)
                    {
                        _thumbnailGrid.MoveSelection(-1, 0);
                        return true;
                    }
                    if (keyData == Keys.Down)
                    {
                        _thumbnailGrid.MoveSelection(1, 0);
                        return true;
                    }
                    if (keyData == Keys.Enter)
                    {
                        _thumbnailGrid.OpenSelected();
                        return true;
                    }
                    if (isBackAlt)
                    {
                        NavigateUpBrowsingHierarchy();
                        return true;
                    }
                }
                else
                {
                    // On the canvas, back goes up only when below the bookmark root; plus and
                    // minus zoom by 0.10 (0.01 with Shift).
                    if (isBackAlt && !IsBrowsingAtBookmarkRoot())
                    {
                        NavigateUpBrowsingHierarchy();
                        return true;
                    }
                    if (isPlus)
                    {
                        _canvas.AdjustZoom(shiftHeld ? 0.01f : 0.10f);
                        return true;
                    }
                    if (isMinus)
                    {
                        _canvas.AdjustZoom(shiftHeld ? -0.01f : -0.10f);
                        return true;
                    }
                }
            }

            // For animated pages, plain Left and Right step frames and Space toggles playback;
            // keys not handled here go to the base handling.
            if (_currentDocument != null && _currentDocument.IsAnimated)
            {
                if (keyData == Keys.Left)
                {
                    StepAnimationFrame(-1);
                    return true;
                }
                if (keyData == Keys.Right)
                {
                    StepAnimationFrame(1);
                    return true;
                }
                if (keyData == Keys.Space && !(ActiveControl is TextBox))
                {
                    ToggleAnimationPlayPause();
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Only drops the form's reference; the document came from the page cache, which is
        /// disposed when the form closes.
        /// </summary>
        private void DisposeCurrentDocument()
        {
            _currentDocument = null;
        }

        /// <summary>
        /// Removes the message filter and single-instance handlers and writes the window bounds
        /// into the settings before those are saved. It then saves the bookmarks, in bookmark mode
        /// only, and the settings, stops both timers, releases the canvas bitmap and disposes the
        /// page cache last.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Application.RemoveMessageFilter(this);
            if (_singleInstance != null)
            {
                _singleInstance.ActivateRequested -= OnSingleInstanceActivateRequested;
                _singleInstance.OpenPathRequested -= OnSingleInstanceOpenPathRequested;
            }
            SaveWindowBounds();
            if (!_isStandaloneMode)
            {
                _bookmarkStore.Save(_bookmarkData);
            }
            _appSettingsStore.Save(_appSettings);
            _hoverPollTimer.Stop();
            StopAnimation();
            DisposeCurrentDocument();
            _canvas.SetBitmap(null, false);
            _pageCacheService.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Uses the bounds saved for the current mode, clamped to at least MinimumSize. They are
        /// applied only when they overlap some screen's working area by at least 50 by 50 pixels,
        /// so a window saved on a screen no longer present opens centered. The maximized flag is
        /// applied either way.
        /// </summary>
        private void RestoreWindowBounds()
        {
            WindowBoundsSettings bounds = _isStandaloneMode
                ? _appSettings.StandaloneWindow
                : _appSettings.NormalWindow;
            if (bounds == null || !bounds.HasBounds)
            {
                return;
            }

            Rectangle restored = new Rectangle(
                bounds.X,
                bounds.Y,
                Math.Max(MinimumSize.Width, bounds.Width),
                Math.Max(MinimumSize.Height, bounds.Height));

            bool visibleOnScreen = false;
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle intersection = Rectangle.Intersect(screen.WorkingArea, restored);
                if (intersection.Width >= 50 && intersection.Height >= 50)
                {
                    visibleOnScreen = true;
                    break;
                }
            }

            if (visibleOnScreen)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = restored;
            }

            if (bounds.Maximized)
            {
                WindowState = FormWindowState.Maximized;
            }
        }

        /// <summary>
        /// Records the bounds and maximized flag for the current mode, taking the state captured on
        /// entry while fullscreen and RestoreBounds for a window that is not Normal. Bounds smaller
        /// than MinimumSize are not saved.
        /// </summary>
        private void SaveWindowBounds()
        {
            WindowBoundsSettings target = _isStandaloneMode
                ? _appSettings.StandaloneWindow
                : _appSettings.NormalWindow;
            if (target == null)
            {
                return;
            }

            FormWindowState observedState = _isFullscreen ? _savedWindowState : WindowState;
            Rectangle observedBounds;
            if (_isFullscreen)
            {
                // Remember the normal window bounds from before fullscreen was entered.
                observedBounds = _savedBounds;
            }
            else
            {
                observedBounds = (observedState == FormWindowState.Normal) ? Bounds : RestoreBounds;
            }

            if (observedBounds.Width < MinimumSize.Width || observedBounds.Height < MinimumSize.Height)
            {
                return;
            }

            target.X = observedBounds.X;
            target.Y = observedBounds.Y;
            target.Width = observedBounds.Width;
            target.Height = observedBounds.Height;
            target.Maximized = observedState == FormWindowState.Maximized;
            target.HasBounds = true;
        }

        /// <summary>
        /// Colors the native title bar as soon as the handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            DarkThemeHelper.ApplyDarkTitleBar(Handle, Color.FromArgb(31, 31, 34));
        }

        /// <summary>
        /// Win32 WM_SIZING: lParam points to the proposed window rectangle, which may be edited in
        /// place, and wParam names the edge being dragged.
        /// </summary>
        private const int WM_SIZING = 0x0214;

        private const int WMSZ_LEFT = 1;
        private const int WMSZ_TOP = 3;
        private const int WMSZ_TOPLEFT = 4;
        private const int WMSZ_TOPRIGHT = 5;
        private const int WMSZ_BOTTOMLEFT = 7;

        /// <summary>
        /// Enforces MinimumSize during a drag by moving the edge being dragged, so the opposite
        /// edge stays put. Example: with a minimum width of 760, dragging the left edge to Left 300
        /// with Right 1000 (700 wide) sets Left to 240. Right, bottom and bottom-right drags take
        /// the else branches and move Right or Bottom.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SIZING && m.LParam != IntPtr.Zero)
            {
                int edge = m.WParam.ToInt32();
                NativeRect rect = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));

                int minWidth = MinimumSize.Width;
                int minHeight = MinimumSize.Height;

                if (minWidth > 0 && (rect.Right - rect.Left) < minWidth)
                {
                    if (edge == WMSZ_LEFT || edge == WMSZ_TOPLEFT || edge == WMSZ_BOTTOMLEFT)
                    {
                        rect.Left = rect.Right - minWidth;
                    }
                    else
                    {
                        rect.Right = rect.Left + minWidth;
                    }
                }

                if (minHeight > 0 && (rect.Bottom - rect.Top) < minHeight)
                {
                    if (edge == WMSZ_TOP || edge == WMSZ_TOPLEFT || edge == WMSZ_TOPRIGHT)
                    {
                        rect.Top = rect.Bottom - minHeight;
                    }
                    else
                    {
                        rect.Bottom = rect.Top + minHeight;
                    }
                }

                Marshal.StructureToPtr(rect, m.LParam, false);
                // Returning TRUE tells Windows the rectangle was handled, and the base handler is
                // skipped for this message.
                m.Result = new IntPtr(1);
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Matches the Win32 RECT layout so it can be marshalled from lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Menu renderer for the dark theme: all item text is white, and buttons such as the copy
        /// button get a filled, bordered background that lightens on hover and darkens when
        /// pressed.
        /// </summary>
        private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkColorTable())
            {
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = Color.White;
                base.OnRenderItemText(e);
            }

            protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
            {
                // One pixel smaller than the item, so the border rectangle stays inside it.
                Rectangle bounds = new Rectangle(0, 0, e.Item.Width - 1, e.Item.Height - 1);
                Color fillColor = Color.FromArgb(54, 54, 58);
                Color borderColor = Color.FromArgb(88, 88, 94);

                if (e.Item.Pressed)
                {
                    fillColor = Color.FromArgb(46, 46, 50);
                    borderColor = Color.FromArgb(110, 110, 118);
                }
                else if (e.Item.Selected)
                {
                    fillColor = Color.FromArgb(74, 74, 80);
                    borderColor = Color.FromArgb(120, 120, 130);
                }

                using (SolidBrush fillBrush = new SolidBrush(fillColor))
                using (Pen borderPen = new Pen(borderColor))
                {
                    e.Graphics.FillRectangle(fillBrush, bounds);
                    e.Graphics.DrawRectangle(borderPen, bounds);
                }
            }
        }

        /// <summary>
        /// Flat colors for the dark menus: equal gradient ends give solid fills, and checked items
        /// get a blue background.
        /// </summary>
        private sealed class DarkColorTable : ProfessionalColorTable
        {
            public override Color MenuStripGradientBegin
            {
                get { return Color.FromArgb(42, 42, 42); }
            }

            public override Color MenuStripGradientEnd
            {
                get { return Color.FromArgb(42, 42, 42); }
            }

            public override Color MenuItemSelected
            {
                get { return Color.FromArgb(68, 68, 72); }
            }

            public override Color MenuItemSelectedGradientBegin
            {
                get { return Color.FromArgb(68, 68, 72); }
            }

            public override Color MenuItemSelectedGradientEnd
            {
                get { return Color.FromArgb(68, 68, 72); }
            }

            public override Color MenuItemBorder
            {
                get { return Color.FromArgb(95, 95, 100); }
            }

            public override Color MenuItemPressedGradientBegin
            {
                get { return Color.FromArgb(55, 55, 58); }
            }

            public override Color MenuItemPressedGradientEnd
            {
                get { return Color.FromArgb(55, 55, 58); }
            }

            public override Color ToolStripDropDownBackground
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ImageMarginGradientBegin
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ImageMarginGradientMiddle
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color ImageMarginGradientEnd
            {
                get { return Color.FromArgb(45, 45, 48); }
            }

            public override Color MenuBorder
            {
                get { return Color.FromArgb(75, 75, 80); }
            }

            public override Color SeparatorDark
            {
                get { return Color.FromArgb(75, 75, 80); }
            }

            public override Color CheckBackground
            {
                get { return Color.FromArgb(66, 133, 244); }
            }

            public override Color CheckSelectedBackground
            {
                get { return Color.FromArgb(66, 133, 244); }
            }
        }
    }
}

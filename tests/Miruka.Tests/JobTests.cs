/*
 * Drives a shown MainForm through Viewer on the shared UI thread and checks each job by what it
 * changes. The checks cover window titles, canvas and status messages, private fields read through
 * Priv, and the settings and bookmark files read back from disk. Each test first builds its inputs
 * in fresh temp folders: generated PNGs and ZIPs, or files copied from Data. Any starting
 * bookmarks or settings are written before the Viewer is created, so the form loads them at
 * startup. Modal dialogs are answered through AnswerDialog, which must be armed before the call
 * that opens the dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Miruka.Controls;
using Miruka.Forms;
using Miruka.Models;
using Miruka.Services;
using Xunit;

namespace Miruka.Tests
{
    /// <summary>One test for each job in JOBS.md, through MainForm as the program joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so the deletion runs before
        /// each one.
        /// </summary>
        public JobTests() { Files.FreshStart(); }

        /// <summary>
        /// A new store reads the file the form has just written, so the checks see what the program
        /// saved rather than its in-memory state.
        /// </summary>
        private static BookmarkCollectionData SavedBookmarks() { return new BookmarkStore(Files.Beside("bookmarks.json"), null).Load(); }
        private static AppSettings SavedSettings() { return new AppSettingsStore(Files.Beside("settings.json"), null).Load(); }

        /// <summary>
        /// Written before a Viewer exists, so the form finds these bookmarks on startup; lastId
        /// picks the one it reopens.
        /// </summary>
        private static void SaveBookmarks(string lastId, params BookmarkItem[] items)
        {
            BookmarkCollectionData data = new BookmarkCollectionData();
            data.Bookmarks.AddRange(items);
            data.LastSelectedBookmarkId = lastId;
            new BookmarkStore(Files.Beside("bookmarks.json"), null).Save(data);
        }

        private static BookmarkItem Bookmark(string path, int lastPage = 0)
        {
            // Name comes from the last path part, so a folder from NewDir("A") gives the bookmark
            // name A.
            return new BookmarkItem { Name = Path.GetFileName(path), FolderPath = path, LastPageIndex = lastPage };
        }

        [Fact]
        public void Job01_BookmarkModeReopensLastBookmarkAtItsPage()
        {
            BookmarkItem a = Bookmark(Files.Images(Files.NewDir("A"), "a1.png", "a2.png"));
            // B starts at page index 1 and is the last selected, so the form should reopen B on
            // its second image.
            BookmarkItem b = Bookmark(Files.Images(Files.NewDir("B"), "b1.png", "b2.png"), 1);
            SaveBookmarks(b.Id, a, b);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    Assert.True(v.Get<Panel>("_rightPane").Visible);
                    Assert.Equal(b.Id, v.Get<BookmarkItem>("_currentBookmark").Id);
                    Assert.Equal(1, v.Page);
                    // Bookmark-mode title: file name, position as index + 1 of count, bookmark
                    // name, then the program name.
                    Assert.Equal("b2.png (2/2) - B - Miruka", v.Form.Text);
                }
            });
        }

        [Fact]
        public void Job02_StandaloneOpensTheFileInItsFolderAndTakesDrops()
        {
            string dir = Files.Images(Files.NewDir("pics"), "img1.png", "img2.png", "img10.png");
            string other = Files.Images(Files.NewDir("other"), "x.png");
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "img1.png")))
                {
                    Assert.False(v.Get<Panel>("_rightPane").Visible);
                    Assert.False(v.Get<ToolStripMenuItem>("_bookmarkRootMenuItem").Visible);
                    // Standalone titles end with a different suffix from bookmark-mode titles.
                    Assert.Equal("img1.png (1/3) - pics - Miruka（みるか）", v.Form.Text);
                    // The expected order img1, img2, img10 compares digits as numbers; a plain
                    // string order would put img10 second.
                    v.Call("StepPage", 1);
                    Assert.StartsWith("img2.png (2/3)", v.Form.Text);
                    v.Call("StepPage", 1);
                    Assert.StartsWith("img10.png (3/3)", v.Form.Text);
                    v.Drop(other);
                    Assert.Equal("x.png (1/1) - other - Miruka（みるか）", v.Form.Text);
                    // A folder dropped while the grid is showing is expected to open in the grid
                    // and report its three images.
                    v.Call("EnterThumbnailMode");
                    v.Drop(dir);
                    Assert.StartsWith("サムネイル一覧 (3 枚)", v.Get<TextBox>("_statusTextBox").Text);
                }
                // A path that does not exist still opens a window, with a message on the canvas
                // instead of a page.
                using (Viewer v = new Viewer("/no/such/place.png"))
                {
                    Assert.Equal("指定されたフォルダまたは画像が見つかりません: /no/such/place.png", v.Canvas("_emptyMessage"));
                }
            });
        }

        [Fact]
        public void Job03_SecondLaunchHandsItsPathToTheFirstWindow()
        {
            string dir = Files.Images(Files.NewDir("one"), "p1.png", "p2.png");
            string exe = Files.Beside("Miruka.exe");
            Gui.Run(() =>
            {
                // The form is given this primary service, so it is the window that a second launch
                // should reach.
                using (SingleInstanceService primary = new SingleInstanceService(true))
                using (Viewer v = new Viewer(Path.Combine(dir, "p1.png"), primary))
                {
                    Assert.True(primary.IsPrimary);
                    // A real second process runs the built program under mono with p2.png. It
                    // should pass the path to the first window and exit, and the first window
                    // should move to p2.png.
                    using (Process second = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Path.Combine(dir, "p2.png") + "\"") { UseShellExecute = false }))
                    {
                        Assert.True(Gui.WaitFor(() => v.Form.Text.StartsWith("p2.png (2/2)") && second.HasExited, 20000));
                    }

                    // With "prevent multiple" off the second launch opens its own window.
                    AppSettings settings = SavedSettings();
                    // Saved to settings.json before the third launch, so that launch starts with
                    // the switch off.
                    settings.PreventMultipleStandaloneInstances = false;
                    new AppSettingsStore(Files.Beside("settings.json"), null).Save(settings);
                    using (Process third = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + Path.Combine(dir, "p1.png") + "\"") { UseShellExecute = false }))
                    {
                        // A process still running after four seconds counts as having opened its
                        // own window. It is killed before the assertion so a failure leaves no
                        // process behind, and the first window must still show p2.png.
                        Gui.Pump(4000);
                        bool stayed = !third.HasExited;
                        if (stayed) third.Kill();
                        Assert.True(stayed);
                        Assert.StartsWith("p2.png (2/2)", v.Form.Text);
                    }
                }
            });
        }

        [Fact]
        public void Job04_DroppedFoldersArchivesAndImagesBecomeBookmarksOnce()
        {
            string root = Files.NewDir();
            string folder = Files.Images(Files.NewDir("F"), "f1.png");
            string zip = Files.Zip(Path.Combine(root, "book.zip"), "z1.png");
            string imageDir = Files.Images(Files.NewDir("G"), "g1.png");
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    // Three kinds of drop in one call: a folder, a ZIP and a single image. The
                    // image is expected to bookmark its containing folder, imageDir.
                    v.Drop(folder, zip, Path.Combine(imageDir, "g1.png"));
                    // The same folder again with a trailing slash must not add a second bookmark,
                    // so the list stays at three.
                    v.Drop(folder + "/");
                    Assert.Equal(new[] { folder, zip, imageDir }, SavedBookmarks().Bookmarks.Select(b => b.FolderPath));
                    Assert.Equal(folder, v.Get<BookmarkItem>("_currentBookmark").FolderPath);
                    Assert.Equal("f1.png (1/1) - F - Miruka", v.Form.Text);
                    // Armed before OnOpenZipMenuClick because the dialog that call opens is modal.
                    // The timer fires inside that dialog's message loop, types the ZIP path into
                    // the editable DropDown-style combo box and clicks AcceptButton.
                    AnswerDialog<Form>(d =>
                    {
                        d.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = zip;
                        d.AcceptButton.PerformClick();
                        return DialogResult.OK;
                    });
                    v.Call("OnOpenZipMenuClick", null, EventArgs.Empty);
                    // Opening an archive that is already bookmarked keeps the count at three and
                    // selects the existing entry.
                    Assert.Equal(3, SavedBookmarks().Bookmarks.Count);
                    Assert.Equal("book.zip", v.Get<ListBox>("_bookmarkListBox").Text);
                }
            });
        }

        [Fact]
        public void Job05_SelectMoveAndRemoveBookmarks()
        {
            BookmarkItem a = Bookmark(Files.Images(Files.NewDir("A"), "a1.png"));
            BookmarkItem b = Bookmark(Files.Images(Files.NewDir("B"), "b1.png", "b2.png", "b3.png"));
            BookmarkItem c = Bookmark(Files.Images(Files.NewDir("C"), "c1.png"));
            SaveBookmarks(a.Id, a, b, c);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    ListBox list = v.Get<ListBox>("_bookmarkListBox");
                    // Setting SelectedIndex opens bookmark B as a click would, and its image count
                    // of 3 is then saved on it.
                    list.SelectedIndex = 1;
                    Assert.StartsWith("b1.png (1/3) - B", v.Form.Text);
                    Assert.Equal(3, SavedBookmarks().Bookmarks[1].CachedImageCount);
                    // -1 moves the selection up and 1 moves it down. The first move gives B,A,C;
                    // two moves down then take B from the front to the end, giving A,C,B.
                    v.Call("MoveSelectedBookmark", -1);
                    Assert.Equal(new[] { "B", "A", "C" }, SavedBookmarks().Bookmarks.Select(x => x.Name));
                    v.Call("MoveSelectedBookmark", 1);
                    v.Call("MoveSelectedBookmark", 1);
                    Assert.Equal(new[] { "A", "C", "B" }, SavedBookmarks().Bookmarks.Select(x => x.Name));
                    // B is last when removed, so the selection is expected to pass to C, the new
                    // last item.
                    v.Call("RemoveSelectedBookmark");
                    Assert.Equal(new[] { "A", "C" }, SavedBookmarks().Bookmarks.Select(x => x.Name));
                    Assert.Equal("C", v.Get<BookmarkItem>("_currentBookmark").Name);
                }
            });
        }

        [Fact]
        public void Job06_SubfoldersAndSortOrdersRescan()
        {
            string dir = Files.Images(Files.NewDir("S"), "b.png", "a.png");
            Files.Images(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "c.png");
            // a.png gets the earlier write time, so ModifiedAsc gives a,b and ModifiedDesc gives
            // b,a. These match the two name orders while still coming from the timestamps.
            File.SetLastWriteTimeUtc(Path.Combine(dir, "a.png"), new DateTime(2020, 1, 1));
            File.SetLastWriteTimeUtc(Path.Combine(dir, "b.png"), new DateTime(2021, 1, 1));
            BookmarkItem s = Bookmark(dir);
            SaveBookmarks(s.Id, s);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    Func<string> names = () => string.Join(",", v.Get<List<string>>("_imageFiles").Select(Path.GetFileName));
                    Assert.Equal("a.png,b.png", names());
                    // Turning subfolders on adds sub's c.png after the top-level files. The second
                    // click turns it off again before the sort checks.
                    v.Call("OnToggleIncludeSubfoldersClick", null, EventArgs.Empty);
                    Assert.Equal("a.png,b.png,c.png", names());
                    v.Call("OnToggleIncludeSubfoldersClick", null, EventArgs.Empty);
                    Dictionary<ImageSortOrder, ToolStripMenuItem> sort = v.Get<Dictionary<ImageSortOrder, ToolStripMenuItem>>("_sortMenuItems");
                    sort[ImageSortOrder.NameDesc].PerformClick();
                    Assert.Equal("b.png,a.png", names());
                    sort[ImageSortOrder.ModifiedAsc].PerformClick();
                    Assert.Equal("a.png,b.png", names());
                    sort[ImageSortOrder.ModifiedDesc].PerformClick();
                    Assert.Equal("b.png,a.png", names());
                    // The last chosen order is stored on the bookmark in bookmarks.json.
                    Assert.Equal(ImageSortOrder.ModifiedDesc, SavedBookmarks().Bookmarks[0].SortOrder);
                }
            });
        }

        [Fact]
        public void Job07_OpensTheFolderOrSelectsTheArchiveInExplorer()
        {
            string bin = Files.NewDir("bin");
            string log = Path.Combine(bin, "log.txt");
            // A shell script named explorer.exe appends each set of its arguments to log.txt. With
            // its folder first on PATH, any start of explorer.exe by name runs this script.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" >> '" + log + "'\n");
            // The script needs execute permission before it can run; WaitForExit makes sure chmod
            // has finished.
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + oldPath);
            string folder = Files.Images(Files.NewDir("E"), "e.png");
            Directory.CreateDirectory(Path.Combine(folder, "inner"));
            string zip = Files.Zip(Path.Combine(Files.NewDir(), "e.zip"), "e.png");
            BookmarkItem f = Bookmark(folder), z = Bookmark(zip);
            SaveBookmarks(f.Id, f, z);
            try
            {
                Gui.Run(() =>
                {
                    using (Viewer v = new Viewer())
                    {
                        v.Get<ToolStripMenuItem>("_openBookmarkFolderMenuItem").PerformClick();
                        // A folder bookmark should pass the folder path itself.
                        Assert.True(Gui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(folder)));
                        v.Get<ListBox>("_bookmarkListBox").SelectedIndex = 1;
                        v.Get<ToolStripMenuItem>("_openBookmarkFolderMenuItem").PerformClick();
                        // An archive bookmark should pass /select, followed by the ZIP path, so
                        // the file is selected rather than opened.
                        Assert.True(Gui.WaitFor(() => File.ReadAllText(log).Contains("/select," + zip)));
                        ThumbnailGridControl grid = v.Get<ThumbnailGridControl>("_thumbnailGrid");
                        // The grid's context folder is set directly and its click handler is
                        // called, as a right-click on a folder tile would do.
                        Priv.Set(grid, "_contextFolderPath", Path.Combine(folder, "inner"));
                        Priv.Call(grid, "OnOpenContextFolderClick", null, EventArgs.Empty);
                        Assert.True(Gui.WaitFor(() => File.ReadAllText(log).Contains(Path.Combine(folder, "inner"))));
                    }
                });
            }
            finally
            {
                // PATH is restored even when an assertion fails, so later tests see the original
                // search path.
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
        }

        [Fact]
        public void Job08_PagesStepSeekPreloadAndReportFailuresAndLimits()
        {
            string dir = Files.NewDir("V");
            // Writes 101 images at 300 x 200, then overwrites p2.png with three bytes that are not
            // a valid image.
            for (int i = 1; i <= 101; i++) Files.Image(dir, "p" + i + ".png", 300, 200);
            File.WriteAllBytes(Path.Combine(dir, "p2.png"), new byte[] { 1, 2, 3 });
            string big = Files.NewDir("Big");
            // Each image is 5000 x 5000; at four bytes per pixel that is 100,000,000 bytes, so two
            // pages exceed the 128 MB cap.
            Files.Image(big, "b1.png", 5000, 5000);
            Files.Image(big, "b2.png", 5000, 5000);
            // A limit of 100 files cuts off one of the 101.
            AppSettings settings = new AppSettings { MaxImageCount = 100, PageCacheMemoryLimitMB = 128 };
            new AppSettingsStore(Files.Beside("settings.json"), null).Save(settings);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "p1.png")))
                {
                    // The limit message is already showing right after the scan, before the first
                    // page has decoded.
                    Assert.Equal("上限(100枚)で制限", v.Canvas("_boundaryMessage"));
                    Assert.True(v.WaitForPage());
                    Assert.Equal(100, v.Get<List<string>>("_imageFiles").Count);
                    PageCacheService cache = v.Get<PageCacheService>("_pageCacheService");
                    bool failed = false;
                    // Index 2, p3.png, is a neighbour of page 0, so the preloader should cache it
                    // without showing it. Index 1 is the broken p2.png.
                    Assert.True(Gui.WaitFor(() => cache.TryGetDocument(2, out failed) != null));
                    // Stepping back from the first page stays at index 0 and shows the first-page
                    // message.
                    v.Call("StepPage", -1);
                    Assert.Equal("最初のページ", v.Canvas("_boundaryMessage"));
                    // A wheel delta of -120, one notch toward the user, is expected to advance one
                    // page onto the broken p2.png.
                    v.Get<ImageCanvasControl>("_canvas").HandleWheelDelta(-120);
                    Assert.Equal(1, v.Page);
                    Assert.True(Gui.WaitFor(() => "画像を読み込めませんでした: p2.png".Equals(v.Canvas("_emptyMessage"))));
                    // Seeks to index 99, the last of the 100 pages, so a further step forward
                    // shows the last-page message.
                    v.Call("OnFooterPageSeekRequested", null, 99);
                    Assert.Equal(99, v.Page);
                    Assert.True(v.WaitForPage());
                    Assert.Equal(string.Empty, v.Canvas("_emptyMessage"));
                    v.Call("StepPage", 1);
                    Assert.Equal("最終ページ", v.Canvas("_boundaryMessage"));
                    // The page is fitted into the canvas, larger than its 300 x 200 pixels here.
                    Assert.True(v.Get<ImageCanvasControl>("_canvas").Width > 300);

                    // Two 100 MB pages do not fit under a 128 MB cap: the neighbour is decoded and
                    // dropped once, not again and again.
                    v.Drop(big);
                    Assert.True(v.WaitForPage());
                    // The counter is attached only after the big page is ready. Any PageReady in
                    // the next 1.5 s would therefore mean the neighbour was decoded again.
                    int ready = 0;
                    cache.PageReady += delegate { ready++; };
                    Gui.Pump(1500);
                    Assert.Equal(0, ready);
                }
            });
        }

        [Fact]
        public void Job09_ZoomKeysDragsAndResets()
        {
            string dir = Files.NewDir("Z");
            Files.Image(dir, "z.png", 300, 200);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "z.png")))
                {
                    Assert.True(v.WaitForPage());
                    ImageCanvasControl canvas = v.Get<ImageCanvasControl>("_canvas");
                    // Plus zooms by a tenth, from 1.00 to 1.10. Shift with minus takes off a
                    // hundredth, to 1.09, so Shift makes the step ten times finer.
                    v.Key(Keys.Add);
                    Assert.Equal(1.10f, canvas.ZoomFactor, 3);
                    v.Key(Keys.Subtract | Keys.Shift);
                    Assert.Equal(1.09f, canvas.ZoomFactor, 3);
                    v.Key(Keys.Escape);
                    Assert.False(canvas.IsZoomedOrPanned);

                    // A right-button drag from (100,100) to (200,200) is expected to zoom in past
                    // 2x.
                    Priv.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 100, 100, 0));
                    Priv.Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Right, 0, 200, 200, 0));
                    Priv.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 200, 200, 0));
                    Assert.True(canvas.ZoomFactor > 2f);
                    float panX = (float)v.Canvas("_panX");
                    // A left-button drag 40 px to the left is expected to move the pan.
                    Priv.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 340, 300, 0));
                    Priv.Call(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 300, 300, 0));
                    Priv.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 300, 300, 0));
                    Assert.NotEqual(panX, (float)v.Canvas("_panX"));
                    // A right click with no movement is expected to reset both zoom and pan.
                    Priv.Call(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 100, 100, 0));
                    Priv.Call(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 100, 100, 0));
                    Assert.False(canvas.IsZoomedOrPanned);
                }
            });
        }

        [Fact]
        public void Job10_AnimationPlaysPausesAndSteps()
        {
            string dir = Files.NewDir("G");
            // bg.gif comes from the Data folder; the modulo 4 below takes it to have four frames.
            File.Copy(Files.Data("bg.gif"), Path.Combine(dir, "bg.gif"));
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "bg.gif")))
                {
                    Assert.True(v.WaitForPage());
                    Assert.True(v.Get<bool>("_isAnimationPlaying"));
                    // Playback must advance past frame 0 within 3 s before the test pauses it.
                    Assert.True(Gui.WaitFor(() => v.Get<int>("_currentFrameIndex") > 0, 3000));
                    v.Key(Keys.Space);
                    Assert.False(v.Get<bool>("_isAnimationPlaying"));
                    int frame = v.Get<int>("_currentFrameIndex");
                    // Right steps one frame while paused, wrapping from the last frame back to 0.
                    v.Key(Keys.Right);
                    Assert.Equal((frame + 1) % 4, v.Get<int>("_currentFrameIndex"));
                    v.Call("OnFooterAnimationSeekRequested", null, 3);
                    Assert.Equal(3, v.Get<int>("_currentFrameIndex"));
                    // Seeking to frame 3 and then stepping back lands on frame 2.
                    v.Call("OnFooterPrevFrameRequested", null, EventArgs.Empty);
                    Assert.Equal(2, v.Get<int>("_currentFrameIndex"));
                    v.Call("OnFooterPlayPauseToggled", null, EventArgs.Empty);
                    Assert.True(v.Get<bool>("_isAnimationPlaying"));
                }
            });
        }

        [Fact]
        public void Job11_FullscreenShowsOverlaysOnHoverAndLeavesWithEsc()
        {
            string dir = Files.Images(Files.NewDir("FS"), "f.png");
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "f.png")))
                {
                    MenuStrip menu = v.Get<MenuStrip>("_menuStrip");
                    v.Get<ImageCanvasControl>("_canvas").Focus();
                    // A middle click on the canvas enters fullscreen: the window becomes
                    // borderless and the menu is hidden.
                    Priv.Call(v.Get<ImageCanvasControl>("_canvas"), "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, 10, 10, 0));
                    Assert.True(v.Get<bool>("_isFullscreen"));
                    Assert.Equal(FormBorderStyle.None, v.Form.FormBorderStyle);
                    Assert.False(menu.Visible);
                    // Cursor.Position moves the real pointer. A point 2 px from the top edge
                    // should bring the menu back, one 2 px from the bottom should show the footer,
                    // and a point in the middle should hide both again.
                    Cursor.Position = v.Form.PointToScreen(new Point(200, 2));
                    Assert.True(Gui.WaitFor(() => menu.Visible, 3000));
                    Control footer = v.Get<Control>("_footerBar");
                    Cursor.Position = v.Form.PointToScreen(new Point(200, v.Form.ClientSize.Height - 2));
                    Assert.True(Gui.WaitFor(() => footer.Visible, 3000));
                    Cursor.Position = v.Form.PointToScreen(new Point(200, 300));
                    Assert.True(Gui.WaitFor(() => !menu.Visible && !footer.Visible, 3000));
                    v.Key(Keys.Escape);
                    Assert.False(v.Get<bool>("_isFullscreen"));
                    Assert.True(menu.Visible);
                    Assert.Equal(FormBorderStyle.Sizable, v.Form.FormBorderStyle);
                    // After leaving fullscreen, the body panel fills exactly the space between the
                    // menu and the footer.
                    Rectangle body = v.Get<Control>("_mainBodyPanel").Bounds;
                    Assert.Equal(menu.Bottom, body.Top);
                    Assert.Equal(footer.Top, body.Bottom);
                }
            });
        }

        [Fact]
        public void Job12_GridBrowsesFoldersAndArchivesBelowTheBookmark()
        {
            string root = Files.Images(Files.NewDir("R"), "r1.png");
            string sub = Files.Images(Directory.CreateDirectory(Path.Combine(root, "sub")).FullName, "s1.png", "s2.png");
            string zip = Files.Zip(Path.Combine(root, "book.zip"), "k1.png");
            BookmarkItem r = Bookmark(root);
            SaveBookmarks(r.Id, r);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    ThumbnailGridControl grid = v.Get<ThumbnailGridControl>("_thumbnailGrid");
                    Func<string> entries = () => string.Join(",", Priv.Get<List<GridItemEntry>>(grid, "_entries").Select(e => e.Kind + ":" + e.DisplayName));
                    // Releasing the right button on the canvas without a drag opens the grid.
                    Priv.Call(v.Get<ImageCanvasControl>("_canvas"), "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
                    Assert.True(grid.Visible);
                    // The grid lists folders first, then archives, then images.
                    Assert.Equal("Folder:sub,Archive:book.zip,Image:r1.png", entries());
                    // Waits for the first thumbnail to be cached before navigating.
                    Assert.True(Gui.WaitFor(() => grid.TryGetCachedThumbnail(0) != null));
                    grid.SetSelectedIndex(0);
                    // Enter on the sub folder opens its two images.
                    v.Key(Keys.Enter);
                    Assert.False(grid.Visible);
                    Assert.StartsWith("s1.png (1/2)", v.Form.Text);
                    // Alt+Left returns to the grid with the folder still selected.
                    v.Key(Keys.Alt | Keys.Left);
                    Assert.True(grid.Visible);
                    Assert.Equal(0, Priv.Get<int>(grid, "_selectedIndex"));
                    // Right moves to index 1, book.zip, and Enter opens it; the title keeps R, the
                    // bookmark's name.
                    v.Key(Keys.Right);
                    v.Key(Keys.Enter);
                    Assert.StartsWith("k1.png (1/1) - R", v.Form.Text);
                    v.Call("EnterThumbnailMode");
                    // Inside an archive, the grid starts with an entry for going up.
                    Assert.Equal("ParentFolder:.. (上の階層へ),Image:k1.png", entries());
                    // Backspace goes up to the root, and Escape then leaves the grid and shows the
                    // root's image.
                    v.Key(Keys.Back);
                    v.Key(Keys.Escape);
                    Assert.False(grid.Visible);
                    Assert.True(v.WaitForPage());
                    Assert.StartsWith("r1.png (1/1) - R", v.Form.Text);
                }
            });
        }

        [Fact]
        public void Job13_ThumbnailSizeFromKeysAndPaneIsSaved()
        {
            string dir = Files.Images(Files.NewDir("T"), "t.png");
            BookmarkItem t = Bookmark(dir);
            SaveBookmarks(t.Id, t);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    v.Call("EnterThumbnailMode");
                    ThumbnailGridControl grid = v.Get<ThumbnailGridControl>("_thumbnailGrid");
                    v.Key(Keys.Add);
                    Assert.Equal(306, grid.ThumbnailSize);
                    // Shift with minus takes the size from 306 to 305, and the new size is saved
                    // at once.
                    v.Key(Keys.Subtract | Keys.Shift);
                    Assert.Equal(305, SavedSettings().ThumbnailSize);
                    // The pane's numeric box follows the key changes. Setting the box drives the
                    // grid and the saved value the other way.
                    Assert.Equal(305m, v.Get<NumericUpDown>("_thumbSizeNumeric").Value);
                    v.Get<NumericUpDown>("_thumbSizeNumeric").Value = 400;
                    Assert.Equal(400, grid.ThumbnailSize);
                    Assert.Equal(400, SavedSettings().ThumbnailSize);
                }
            });
        }

        [Fact]
        public void Job14_ArchivesOpenAsBooksOrSayWhyNot()
        {
            string root = Files.NewDir("Z");
            // The test expects two pages: both entries in the first folder count, while deep.png,
            // three folders down, does not.
            string good = Files.Zip(Path.Combine(root, "good.cbz"), "章/01.png", "章/02.png", "a/b/c/deep.png");
            // The only entry has a .txt name, although it holds PNG bytes.
            string empty = Files.Zip(Path.Combine(root, "empty.zip"), "readme.txt");
            string corrupt = Path.Combine(root, "corrupt.zip");
            // Eight bytes that do not form a ZIP.
            File.WriteAllBytes(corrupt, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            string enc = Path.Combine(root, "enc.zip");
            // Copied from the Data folder; the expected message is the one for encrypted archives.
            File.Copy(Files.Data("enc.zip"), enc);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    v.Drop(good);
                    Assert.Equal("01.png (1/2) - good.cbz - Miruka", v.Form.Text);
                    Assert.True(v.WaitForPage());
                    v.Drop(empty);
                    Assert.Equal("対応する画像ファイルが見つかりませんでした", v.Canvas("_emptyMessage"));
                    v.Drop(corrupt);
                    Assert.Equal("ZIPファイルを開けませんでした（破損または非対応形式）", v.Canvas("_emptyMessage"));
                    v.Drop(enc);
                    Assert.Equal("暗号化（パスワード付き）ZIPには対応していません", v.Canvas("_emptyMessage"));
                }
            });
        }

        [Fact]
        public void Job15_MetadataOverlayFollowsTheShownPage()
        {
            string dir = Files.NewDir("M");
            Files.Image(dir, "a_good.png", 300, 200);
            // 500 zero bytes under a PNG name, with no image in them.
            File.WriteAllBytes(Path.Combine(dir, "b_broken.png"), new byte[500]);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "a_good.png")))
                {
                    Func<string> lines = () => string.Join("\n", (List<string>)v.Canvas("_metadataLines") ?? new List<string>());
                    Assert.True(v.WaitForPage());
                    // Normal mode shows the file name and the pixel size; Detailed mode adds more
                    // lines.
                    v.Get<ToolStripMenuItem>("_metadataNormalMenuItem").PerformClick();
                    Assert.Contains("a_good.png", lines());
                    Assert.Contains("300 × 200", lines());
                    int normalCount = lines().Split('\n').Length;
                    v.Get<ToolStripMenuItem>("_metadataDetailedMenuItem").PerformClick();
                    Assert.True(lines().Split('\n').Length > normalCount);
                    Assert.True(SavedSettings().ShowMetadataOverlay);
                    // On a page that fails to decode, the overlay follows the new file and drops
                    // the old one.
                    v.Call("StepPage", 1);
                    Assert.True(Gui.WaitFor(() => "画像を読み込めませんでした: b_broken.png".Equals(v.Canvas("_emptyMessage"))));
                    Assert.Contains("b_broken.png", lines());
                    Assert.DoesNotContain("a_good.png", lines());
                    // An empty folder leaves no page, and the overlay is cleared.
                    v.Drop(Files.NewDir("nothing"));
                    Assert.Equal(string.Empty, lines());
                    v.Call("OpenStandalonePath", dir);
                    Assert.True(v.WaitForPage());
                    // Clicking the already chosen Detailed item again is expected to hide the
                    // overlay.
                    v.Get<ToolStripMenuItem>("_metadataDetailedMenuItem").PerformClick();
                    Assert.Equal(string.Empty, lines());
                }
            });
        }

        [Fact]
        public void Job16_CopiesTheShownImageToTheClipboard()
        {
            string dir = Files.NewDir("C");
            Files.Image(dir, "c.png", 40, 30);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "c.png")))
                {
                    Assert.True(v.WaitForPage());
                    // The copy button confirms with a canvas message.
                    v.Get<ToolStripButton>("_copyImageMenuButton").PerformClick();
                    Assert.Equal("画像をコピー", v.Canvas("_boundaryMessage"));
                    // Mono's X11 clipboard hands no image back, but a request for it must not
                    // fail on a bitmap that was already disposed.
                    Clipboard.GetDataObject();
                }
            });
        }

        [Fact]
        public void Job17_ScanSettingsOkAppliesAndCancelKeeps()
        {
            string dir = Files.NewDir("L");
            for (int i = 1; i <= 101; i++) Files.Image(dir, "l" + i + ".png");
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer(Path.Combine(dir, "l1.png")))
                {
                    // Before the change, all 101 images are listed.
                    Assert.Equal(101, v.Get<List<string>>("_imageFiles").Count);
                    AnswerDialog<ScanSettingsForm>(d =>
                    {
                        Priv.Get<NumericUpDown>(d, "_preloadNumeric").Value = 7;
                        Priv.Get<NumericUpDown>(d, "_imageCountNumeric").Value = 100;
                        // Index 1 is the second of ScanSettingsForm's interpolation choices,
                        // Medium.
                        Priv.Get<ComboBox>(d, "_interpolationComboBox").SelectedIndex = 1;
                        return DialogResult.OK;
                    });
                    // OK saves the values, rescans down to 100 files and shows the interpolation
                    // in the status bar.
                    v.Call("OnScanSettingsMenuClick", null, EventArgs.Empty);
                    AppSettings saved = SavedSettings();
                    Assert.Equal(7, saved.PagePreloadRadius);
                    Assert.Equal(100, saved.MaxImageCount);
                    Assert.Equal(ImageInterpolationMode.Medium, saved.InterpolationMode);
                    Assert.Equal(100, v.Get<List<string>>("_imageFiles").Count);
                    Assert.Contains("補間: あり", v.Get<TextBox>("_statusTextBox").Text);

                    AnswerDialog<ScanSettingsForm>(d =>
                    {
                        Priv.Get<NumericUpDown>(d, "_preloadNumeric").Value = 2;
                        return DialogResult.Cancel;
                    });
                    // Cancel must leave both the saved file and the form's in-memory settings at
                    // 7.
                    v.Call("OnScanSettingsMenuClick", null, EventArgs.Empty);
                    Assert.Equal(7, SavedSettings().PagePreloadRadius);
                    Assert.Equal(7, v.Get<AppSettings>("_appSettings").PagePreloadRadius);
                }
            });
        }

        /// <summary>Edits the dialog once it is open and closes it with the answer given.</summary>
        private static void AnswerDialog<T>(Func<T, DialogResult> answer) where T : Form
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing while the modal dialog
            // runs its own message loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // MainForm is excluded because it is also a Form, which matters when T is Form
                // itself.
                T dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => !(f is MainForm));
                // The dialog may exist before it is shown, so editing waits until it is Visible.
                if (dialog == null || !dialog.Visible) return;
                // Stopped before answering so the answer runs only once.
                timer.Stop();
                // Setting DialogResult on a modal form closes it and returns that value from
                // ShowDialog.
                dialog.DialogResult = answer(dialog);
            };
            timer.Start();
        }

        [Fact]
        public void Job18_WindowBoundsPersistPerMode()
        {
            string dir = Files.Images(Files.NewDir("W"), "w.png");
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    // Set in bookmark mode. Pump lets the move and resize register before the
                    // window closes and saves them.
                    v.Form.Bounds = new Rectangle(40, 50, 900, 600);
                    Gui.Pump();
                }
                using (Viewer v = new Viewer(Path.Combine(dir, "w.png")))
                {
                    v.Form.Bounds = new Rectangle(70, 80, 500, 400);
                    Gui.Pump();
                }
                AppSettings saved = SavedSettings();
                // NormalWindow holds the bookmark-mode bounds.
                Assert.True(saved.NormalWindow.HasBounds);
                Assert.Equal(new Rectangle(40, 50, 900, 600), new Rectangle(saved.NormalWindow.X, saved.NormalWindow.Y, saved.NormalWindow.Width, saved.NormalWindow.Height));
                // Each mode reopens at its own saved rectangle.
                using (Viewer v = new Viewer())
                {
                    Assert.Equal(new Rectangle(40, 50, 900, 600), v.Form.Bounds);
                }
                using (Viewer v = new Viewer(Path.Combine(dir, "w.png")))
                {
                    Assert.Equal(new Rectangle(70, 80, 500, 400), v.Form.Bounds);
                }
            });
        }

        [Fact]
        public void Job19_StatusBarAndTitleDescribeThePage()
        {
            string dir = Files.NewDir("Title");
            Files.Image(dir, "s.png", 64, 48);
            BookmarkItem b = Bookmark(dir);
            BookmarkItem two = Bookmark(Files.Images(Files.NewDir("Two"), "t1.png", "t2.png"));
            SaveBookmarks(b.Id, b, two);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    Assert.True(v.WaitForPage());
                    // A 64 x 48 image opens at 100% with no interpolation by default.
                    Assert.Equal("s.png (1/1) - Title - Miruka", v.Form.Text);
                    string status = v.Get<TextBox>("_statusTextBox").Text;
                    Assert.Contains("画像サイズ: 64 × 48 px", status);
                    Assert.Contains("表示倍率: 100%", status);
                    Assert.Contains("補間: なし", status);
                    // Plus raises the zoom to 110% in the status text.
                    v.Key(Keys.Add);
                    Assert.Contains("表示倍率: 110%", v.Get<TextBox>("_statusTextBox").Text);
                    v.Call("EnterThumbnailMode");
                    // Selecting the two-image bookmark while the grid is showing updates the
                    // status count to 2.
                    v.Get<ListBox>("_bookmarkListBox").SelectedIndex = 1;
                    Assert.StartsWith("サムネイル一覧 (2 枚)", v.Get<TextBox>("_statusTextBox").Text);
                }
            });
        }
    }
}

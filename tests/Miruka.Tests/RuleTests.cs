/*
 * Exercises the rules beneath the viewer's jobs: settings clamping and JSON persistence, store
 * fallback, natural name ordering, folder and archive scanning, XMP metadata lines,
 * single-instance messaging, animated GIF frame composition and one viewer flow run on the UI
 * thread. Most facts write their own inputs into new folders from Files.NewDir and assert on what
 * the services return. The Colors and PageFrame helpers reduce an image to three classified sample
 * points, so decoded pages and thumbnail frames can be compared as short strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Miruka.Controls;
using Miruka.Models;
using Miruka.Services;
using SkiaSharp;
using Xunit;

namespace Miruka.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void SettingsClampAndLoadDefaultsForMissingOrBadFiles()
        {
            // Out-of-range values go two ways: a depth of 0 or an image limit of -1 yields the
            // default, whereas an image limit of 50 or a cache of 100 MB is raised to the minimum.
            Assert.Equal(AppSettings.DefaultSubfolderDepth, AppSettings.ClampSubfolderDepth(0));
            Assert.Equal(AppSettings.MaxAllowedSubfolderDepth, AppSettings.ClampSubfolderDepth(60));
            Assert.Equal(AppSettings.DefaultImageCountLimit, AppSettings.ClampImageCountLimit(-1));
            Assert.Equal(AppSettings.MinImageCountLimit, AppSettings.ClampImageCountLimit(50));
            // Preload radius and animation concurrency floor at 0 instead of falling back to a
            // default, so 0 is a valid setting for both.
            Assert.Equal(0, AppSettings.ClampPagePreloadRadius(-1));
            Assert.Equal(AppSettings.DefaultCacheMemoryMB, AppSettings.ClampCacheMemoryMB(0));
            Assert.Equal(AppSettings.MinCacheMemoryMB, AppSettings.ClampCacheMemoryMB(100));
            Assert.Equal(0, AppSettings.ClampThumbnailAnimConcurrent(-3));
            Assert.Equal(AppSettings.MinThumbnailSize, AppSettings.ClampThumbnailSize(40));
            // An enum value outside the defined range, 7 here, resolves to Medium rather than
            // passing through the cast.
            Assert.Equal(ImageInterpolationMode.Medium, AppSettings.ClampInterpolationMode((ImageInterpolationMode)7));

            string dir = Files.NewDir();
            string primary = Path.Combine(dir, "settings.json");
            // Loaded values go through the same clamps: ThumbnailSize 50 comes back as 80,
            // MaxImageCount 0 as 15000 and InterpolationMode 5 as Medium, while keys absent from
            // the file keep their defaults.
            File.WriteAllText(primary, "{\"ThumbnailSize\": 50, \"MaxImageCount\": 0, \"InterpolationMode\": 5}");
            AppSettings loaded = new AppSettingsStore(primary, null).Load();
            Assert.Equal(80, loaded.ThumbnailSize);
            Assert.Equal(15000, loaded.MaxImageCount);
            Assert.Equal(ImageInterpolationMode.Medium, loaded.InterpolationMode);
            Assert.True(loaded.RestoreLastViewOnStartup);
            Assert.True(loaded.PreventMultipleStandaloneInstances);
            Assert.False(loaded.NormalWindow.HasBounds);

            // Malformed JSON does not throw; Load returns defaults, checked here through the
            // preload radius.
            File.WriteAllText(primary, "{ not json");
            Assert.Equal(AppSettings.DefaultPagePreloadRadius, new AppSettingsStore(primary, null).Load().PagePreloadRadius);

            // A save and reload keeps the two window records apart: only the standalone bounds
            // were set, and the normal window still has none.
            loaded.StandaloneWindow.Width = 640;
            loaded.StandaloneWindow.HasBounds = true;
            new AppSettingsStore(primary, null).Save(loaded);
            AppSettings again = new AppSettingsStore(primary, null).Load();
            Assert.Equal(640, again.StandaloneWindow.Width);
            Assert.True(again.StandaloneWindow.HasBounds);
            Assert.False(again.NormalWindow.HasBounds);
        }

        [Fact]
        public void StoresFallBackWhenThePrimaryCannotBeUsed()
        {
            string dir = Files.NewDir();
            // A plain file sits where the primary's folder would be, so the primary path cannot be
            // created and Save must write the fallback, creating its folder.
            string blocked = Path.Combine(dir, "file-not-folder");
            File.WriteAllText(blocked, "x");
            string fallback = Path.Combine(dir, "fallback", "bookmarks.json");
            BookmarkStore store = new BookmarkStore(Path.Combine(blocked, "bookmarks.json"), fallback);
            BookmarkCollectionData data = new BookmarkCollectionData();
            // The negative LastPageIndex comes back as 0 after the round trip.
            data.Bookmarks.Add(new BookmarkItem { Name = "n", FolderPath = "/p", LastPageIndex = -4 });
            store.Save(data);
            Assert.True(File.Exists(fallback));
            BookmarkCollectionData loaded = store.Load();
            Assert.Equal("/p", loaded.Bookmarks.Single().FolderPath);
            Assert.Equal(0, loaded.Bookmarks[0].LastPageIndex);

            string primary = Path.Combine(dir, "primary.json");
            // An existing primary that is empty or truncated JSON loads as an empty collection;
            // since the fallback still holds one bookmark, Load does not fall through to it in
            // this case.
            File.WriteAllText(primary, "");
            Assert.Empty(new BookmarkStore(primary, fallback).Load().Bookmarks);
            File.WriteAllText(primary, "[1,2");
            Assert.Empty(new BookmarkStore(primary, fallback).Load().Bookmarks);
        }

        [Fact]
        public void NaturalOrderComparesDigitRunsAsNumbersIgnoringCase()
        {
            NaturalStringComparer c = NaturalStringComparer.Instance;
            // Digit runs compare by value, so 2 sorts before 10 and 10 after 9, regardless of
            // letter case.
            Assert.True(c.Compare("img2.png", "img10.png") < 0);
            Assert.True(c.Compare("IMG10.png", "img9.png") > 0);
            Assert.Equal(0, c.Compare("Page.PNG", "page.png"));
            // Leading zeros do not change the value, so 007 against 8 compares 7 with 8; a shorter
            // prefix sorts first and null sorts before any string.
            Assert.True(c.Compare("a007", "a8") < 0);
            Assert.True(c.Compare("a", "ab") < 0);
            Assert.True(c.Compare(null, "a") < 0);
            // The first differing run decides: ch2 against ch10 compares 2 with 10 before 010 and
            // 001 are reached.
            Assert.True(c.Compare("ch2/010.png", "ch10/001.png") < 0);
            // Trace: x1, x1a and x01b all carry the number 1 and are then ordered by what follows
            // (nothing, a, b); X2 and x10 follow by value.
            List<string> names = new List<string> { "x10", "X2", "x1", "x01b", "x1a" };
            names.Sort(c);
            Assert.Equal(new[] { "x1", "x1a", "x01b", "X2", "x10" }, names);
        }

        [Fact]
        public void FolderScanHonoursDepthLimitAndHiddenEntries()
        {
            // The tree holds r.png beside notes.txt and z.cbz at the root, a.png in d1, b.png in
            // d1/d2 and an empty dot-named folder.
            string root = Files.Images(Files.NewDir("root"), "r.png", "notes.txt");
            string d1 = Files.Images(Directory.CreateDirectory(Path.Combine(root, "d1")).FullName, "a.png");
            Files.Images(Directory.CreateDirectory(Path.Combine(d1, "d2")).FullName, "b.png");
            Directory.CreateDirectory(Path.Combine(root, ".hidden"));
            Files.Zip(Path.Combine(root, "z.cbz"), "p.png");
            bool truncated;

            // Without recursion only r.png counts. With recursion, depth 2 reaches d1/d2 for 3
            // results and depth 1 stops at d1 for 2.
            Assert.Single(ImageFolderScanner.Scan(root, false, ImageSortOrder.NameAsc, 2, 100, out truncated));
            Assert.Equal(3, ImageFolderScanner.Scan(root, true, ImageSortOrder.NameAsc, 2, 100, out truncated).Count);
            Assert.Equal(2, ImageFolderScanner.Scan(root, true, ImageSortOrder.NameAsc, 1, 100, out truncated).Count);
            Assert.False(truncated);
            // A folder that does not exist yields an empty list rather than an exception.
            Assert.Empty(ImageFolderScanner.Scan(Path.Combine(root, "missing"), true, ImageSortOrder.NameAsc, 2, 100, out truncated));

            string many = Files.NewDir("many");
            // With 102 files against a limit of 100, the scan returns exactly 100 and raises the
            // truncated flag.
            for (int i = 0; i < 102; i++) File.WriteAllBytes(Path.Combine(many, i + ".png"), new byte[1]);
            List<string> limited = ImageFolderScanner.Scan(many, false, ImageSortOrder.NameDesc, 2, 100, out truncated);
            Assert.True(truncated);
            Assert.Equal(100, limited.Count);

            List<string> folders, archives;
            // Subfolders and archives come back separately, and the dot-named folder is left out.
            ImageFolderScanner.GetChildFoldersAndArchives(root, out folders, out archives);
            Assert.Equal(new[] { d1 }, folders);
            Assert.Equal(new[] { Path.Combine(root, "z.cbz") }, archives);
        }

        [Fact]
        public void ArchiveScanPrefersRootImagesKeepsDepthAndReportsStatus()
        {
            string dir = Files.NewDir();
            ZipScanStatus status;
            bool truncated;
            // When the archive root holds an image, only cover.png is returned, dropping
            // ch1/001.png as well as the __MACOSX entry.
            string mixed = Files.Zip(Path.Combine(dir, "mixed.zip"), "cover.png", "ch1/001.png", "__MACOSX/._x.png");
            Assert.Equal(new[] { ZipArchiveService.BuildVirtualPath(mixed, "cover.png") }, ZipArchiveService.Scan(mixed, ImageSortOrder.NameAsc, 2, 100, out truncated, out status));

            // With no root image, folders are searched: at depth 2 the pages in 巻2 come back in
            // natural order while a/b/c/deep.png, three folders down, appears only at depth 3.
            string nested = Files.Zip(Path.Combine(dir, "nested.cbz"), "巻2/p10.png", "巻2/p9.png", "a/b/c/deep.png");
            List<string> pages = ZipArchiveService.Scan(nested, ImageSortOrder.NameAsc, 2, 100, out truncated, out status);
            Assert.Equal(ZipScanStatus.Success, status);
            Assert.Equal(new[] { "p9.png", "p10.png" }, pages.Select(ZipArchiveService.GetDisplayFileName));
            // Virtual paths from the scan load directly as documents and map back to the full
            // entry name inside the archive.
            Assert.NotNull(SkiaImageDocument.Load(pages[0]));
            ZipEntryInfo info;
            Assert.True(ZipArchiveService.TryGetEntryInfo(pages[1], out info));
            Assert.Equal("巻2/p10.png", info.EntryFullName);
            Assert.Equal(3, ZipArchiveService.Scan(nested, ImageSortOrder.NameAsc, 3, 100, out truncated, out status).Count);

            // Each failure is reported through status instead of an exception: an encrypted
            // archive, a file that starts with PK but is no valid zip, and a missing file.
            ZipArchiveService.Scan(Files.Data("enc.zip"), ImageSortOrder.NameAsc, 2, 100, out truncated, out status);
            Assert.Equal(ZipScanStatus.Encrypted, status);
            string corrupt = Path.Combine(dir, "bad.zip");
            File.WriteAllBytes(corrupt, Encoding.ASCII.GetBytes("PK not really a zip"));
            ZipArchiveService.Scan(corrupt, ImageSortOrder.NameAsc, 2, 100, out truncated, out status);
            Assert.Equal(ZipScanStatus.CorruptOrUnsupported, status);
            ZipArchiveService.Scan(Path.Combine(dir, "gone.zip"), ImageSortOrder.NameAsc, 2, 100, out truncated, out status);
            Assert.Equal(ZipScanStatus.NotFound, status);
            // Reading a virtual path whose entry is not in the archive returns null.
            Assert.Null(ZipArchiveService.ReadEntryBytes(mixed + "|nothing.png"));
        }

        [Fact]
        public void XmpLinesJoinListItemsAndMatchNamesExactly()
        {
            // The packet sets a creator tool, a title inside rdf:Alt and two subjects inside
            // rdf:Bag, and carries no description.
            const string xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\"><xmp:CreatorTool>PaintTool 9</xmp:CreatorTool><dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">Sunset</rdf:li></rdf:Alt></dc:title><dc:subject><rdf:Bag><rdf:li>sky</rdf:li><rdf:li>red</rdf:li></rdf:Bag></dc:subject></rdf:Description></rdf:RDF></x:xmpmeta>";
            byte[] jpeg;
            using (SKBitmap bmp = new SKBitmap(300, 200))
            using (SKImage img = SKImage.FromBitmap(bmp))
            using (SKData data = img.Encode(SKEncodedImageFormat.Jpeg, 90))
            {
                jpeg = data.ToArray();
            }
            byte[] payload = Encoding.UTF8.GetBytes("http://ns.adobe.com/xap/1.0/\0" + xmp);
            // A JPEG APP1 segment is built by hand; its big-endian length counts its own two
            // bytes, so a payload of n bytes writes n + 2.
            byte[] segment = new byte[] { 0xFF, 0xE1, (byte)((payload.Length + 2) >> 8), (byte)(payload.Length + 2) }.Concat(payload).ToArray();
            string path = Path.Combine(Files.NewDir(), "xmp.jpg");
            // The segment goes right after the two-byte start-of-image marker, ahead of the
            // encoder's own segments.
            File.WriteAllBytes(path, jpeg.Take(2).Concat(segment).Concat(jpeg.Skip(2)).ToArray());

            // Detailed mode gives labelled lines and joins Bag items with a comma and a space;
            // Normal mode gives no XMP lines at all.
            List<string> lines = ImageMetadataReader.Read(path, null, MetadataDetailMode.Detailed).OverlayLines;
            Assert.Contains("XMP作成ツール: PaintTool 9", lines);
            Assert.Contains("XMPタイトル: Sunset", lines);
            Assert.Contains("XMPタグ: sky, red", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("XMP説明"));
            Assert.DoesNotContain(ImageMetadataReader.Read(path, null, MetadataDetailMode.Normal).OverlayLines, l => l.StartsWith("XMP"));
        }

        [Fact]
        public void SingleInstanceForwardsOpenAndActivateToThePrimary()
        {
            List<string> received = new List<string>();
            using (SingleInstanceService primary = new SingleInstanceService(false))
            using (SingleInstanceService second = new SingleInstanceService(false))
            {
                Assert.True(primary.IsPrimary);
                Assert.False(second.IsPrimary);
                primary.OpenPathRequested += (s, p) => { lock (received) received.Add("OPEN " + p); };
                primary.ActivateRequested += (s, e) => { lock (received) received.Add("ACTIVATE"); };
                primary.StartServer();
                // A path is forwarded unchanged, bar included, as an open request, while null
                // arrives as an activate request.
                Assert.True(second.NotifyPrimary("/a|b.png"));
                // The pause separates the two messages so they arrive in the order the final
                // assertion expects.
                Thread.Sleep(300);
                Assert.True(second.NotifyPrimary(null));
                // Polls up to 100 times at 50 ms, about five seconds, stopping once both messages
                // are in.
                for (int i = 0; i < 100 && received.Count < 2; i++) Thread.Sleep(50);
            }
            Assert.Equal(new[] { "OPEN /a|b.png", "ACTIVATE" }, received);
            // After both services are disposed and a short wait, a new service becomes primary
            // again.
            Thread.Sleep(300);
            using (SingleInstanceService lone = new SingleInstanceService(false))
            {
                Assert.True(lone.IsPrimary);
                Assert.False(new SingleInstanceService(true).NotifyPrimary("/x"));
            }
        }

        /// <summary>
        /// Samples x = 35, 60 and 85 on row 95: alpha under 128 gives -, then R, B, G and W are
        /// tested in that order and anything else gives ?. Opaque (250, 10, 10) gives R; (250, 250,
        /// 250) gives W.
        /// </summary>
        private static string Colors(Func<int, int, Color> pixel)
        {
            Func<Color, string> name = c => c.A < 128 ? "-" : c.R > 200 && c.G < 80 ? "R" : c.B > 200 && c.R < 80 ? "B" : c.G > 100 && c.R < 80 ? "G" : c.R > 200 && c.G > 200 ? "W" : "?";
            return name(pixel(35, 95)) + name(pixel(60, 95)) + name(pixel(85, 95));
        }

        private static string PageFrame(SkiaImageDocument doc, int index)
        {
            // The Skia pixels are turned into System.Drawing colors so pages and thumbnail bitmaps
            // share one classifier.
            SKBitmap frame = doc.GetFrame(index);
            return Colors((x, y) => { SKColor c = frame.GetPixel(x, y); return Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue); });
        }

        [Fact]
        public void AnimatedFramesApplyEachDisposal()
        {
            // Expected letters for frames 0 to 3 of each GIF; - marks a sample point that is
            // transparent.
            string[] prev = { "RWW", "RWW", "RRW", "RWR" };
            string[] bg = { "RWW", "RWW", "-BW", "--G" };
            foreach (KeyValuePair<string, string[]> gif in new Dictionary<string, string[]> { { "prev.gif", prev }, { "bg.gif", bg } })
            {
                using (SkiaImageDocument forward = SkiaImageDocument.Load(Files.Data(gif.Key)))
                {
                    Assert.Equal(gif.Value, Enumerable.Range(0, 4).Select(i => PageFrame(forward, i)));
                }
                // A fresh document asked for frame 3 first and then frame 2 must match the
                // in-order results.
                using (SkiaImageDocument seek = SkiaImageDocument.Load(Files.Data(gif.Key)))
                {
                    Assert.Equal(gif.Value[3], PageFrame(seek, 3));
                    Assert.Equal(gif.Value[2], PageFrame(seek, 2));
                }

                // The private thumbnail decoder is called by name, and its frames are sampled
                // after scaling the 200-pixel coordinates to each frame, so x = 35 maps to 17 on a
                // frame 100 pixels wide.
                object entry = Priv.Call(typeof(ThumbnailCacheService), "DecodeThumbnailEntry", Files.Data(gif.Key), 200, true, 2);
                Bitmap[] frames = Priv.Get<Bitmap[]>(entry, "Frames");
                Assert.Equal(gif.Value, frames.Select(f => Colors((x, y) => f.GetPixel(x * f.Width / 200, y * f.Height / 200))));
            }
        }

        [Fact]
        public void LeavingTheGridAfterTheListWasReloadedShowsThePage()
        {
            // Two bookmarked folders of two images each are saved with A as the last selection, so
            // the viewer opens on A.
            Files.FreshStart();
            BookmarkCollectionData data = new BookmarkCollectionData();
            data.Bookmarks.Add(new BookmarkItem { Name = "A", FolderPath = Files.Images(Files.NewDir("A"), "a1.png", "a2.png") });
            data.Bookmarks.Add(new BookmarkItem { Name = "B", FolderPath = Files.Images(Files.NewDir("B"), "b1.png", "b2.png") });
            data.LastSelectedBookmarkId = data.Bookmarks[0].Id;
            new BookmarkStore(Files.Beside("bookmarks.json"), null).Save(data);
            Gui.Run(() =>
            {
                using (Viewer v = new Viewer())
                {
                    // B is selected in the list while the grid is shown, then Escape leaves the
                    // grid; the page must then be displayed rather than left blank.
                    Assert.True(v.WaitForPage());
                    v.Call("EnterThumbnailMode");
                    v.Get<ListBox>("_bookmarkListBox").SelectedIndex = 1;
                    // B's first page decodes while the grid is still open.
                    Gui.Pump(1500);
                    v.Key(Keys.Escape);
                    Assert.False(v.Get<ThumbnailGridControl>("_thumbnailGrid").Visible);
                    Gui.Pump(300);
                    Assert.NotNull(v.Canvas("_currentBitmap"));
                    // The title shows the file name, its position among the folder's pages and the
                    // bookmark name.
                    Assert.StartsWith("b1.png (1/2) - B", v.Form.Text);
                }
            });
        }
    }
}

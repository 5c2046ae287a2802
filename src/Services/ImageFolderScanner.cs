/*
 * Lists a folder's image files, optionally including subfolders, within depth and count limits,
 * and sorts them by natural name order or by file date; a path recognised as an archive is handed
 * to ZipArchiveService instead. CollectFiles gathers FileInfo objects recursively into one shared
 * list and a shared truncated flag, and Scan sorts them before returning full paths. The class
 * also lists a folder's visible child folders and archives and supplies the extension test that
 * FolderSummaryService uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Miruka.Models;

namespace Miruka.Services
{
    /// <summary>
    /// Compares through the Windows shell function StrCmpLogicalW, which treats digit runs as
    /// numbers, so "img2" sorts before "img10"; null sorts before any string.
    /// </summary>
    public sealed class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string psz1, string psz2);

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return StrCmpLogicalW(x, y);
        }
    }

    public static class ImageFolderScanner
    {
        /// <summary>
        /// Matched ignoring case, so ".JPG" counts; entries keep the leading dot because
        /// Path.GetExtension returns it.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".ico", ".wbmp"
        };

        /// <summary>
        /// Decides by extension only; file contents are never checked.
        /// </summary>
        public static bool IsSupportedImageFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string ext = Path.GetExtension(filePath);
            return !string.IsNullOrEmpty(ext) && SupportedExtensions.Contains(ext);
        }

        /// <summary>
        /// Uses the default depth and image count limit, passed through the same clamps as explicit
        /// values, and discards the truncated flag.
        /// </summary>
        public static List<string> Scan(string folderPath, bool includeSubfolders, ImageSortOrder sortOrder)
        {
            bool truncated;
            return Scan(folderPath, includeSubfolders, sortOrder,
                AppSettings.DefaultSubfolderDepth, AppSettings.DefaultImageCountLimit, out truncated);
        }

        /// <summary>
        /// Returns full paths, or an empty list for a null, empty or missing folder. truncated is
        /// true when the count limit stopped collection; in the archive branch ZipArchiveService
        /// sets it.
        /// </summary>
        public static List<string> Scan(string folderPath, bool includeSubfolders, ImageSortOrder sortOrder,
            int maxSubfolderDepth, int maxImageCount, out bool truncated)
        {
            truncated = false;

            // Tested before the directory check, since an archive is a file and would fail it.
            if (ZipArchiveService.IsArchiveFile(folderPath))
            {
                ZipScanStatus zipStatus;
                return ZipArchiveService.Scan(folderPath, sortOrder, maxSubfolderDepth, maxImageCount, out truncated, out zipStatus);
            }

            List<FileInfo> allFiles = new List<FileInfo>();
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                return new List<string>();
            }

            int depthLimit = AppSettings.ClampSubfolderDepth(maxSubfolderDepth);
            int countLimit = AppSettings.ClampImageCountLimit(maxImageCount);
            CollectFiles(folderPath, includeSubfolders, 0, depthLimit, countLimit, allFiles, ref truncated);

            // Name orders compare bare file names without subfolders but full paths with them, so
            // files from one subfolder stay together. Date orders break ties by full path
            // ascending in both directions, and an unknown order sorts by full path.
            allFiles.Sort(delegate(FileInfo a, FileInfo b)
            {
                switch (sortOrder)
                {
                    case ImageSortOrder.NameAsc:
                        return NaturalStringComparer.Instance.Compare(GetCompareKey(a, includeSubfolders), GetCompareKey(b, includeSubfolders));
                    case ImageSortOrder.NameDesc:
                        return NaturalStringComparer.Instance.Compare(GetCompareKey(b, includeSubfolders), GetCompareKey(a, includeSubfolders));
                    case ImageSortOrder.ModifiedDesc:
                    {
                        int cmp = b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
                        return cmp != 0 ? cmp : NaturalStringComparer.Instance.Compare(a.FullName, b.FullName);
                    }
                    case ImageSortOrder.ModifiedAsc:
                    {
                        int cmp = a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
                        return cmp != 0 ? cmp : NaturalStringComparer.Instance.Compare(a.FullName, b.FullName);
                    }
                    case ImageSortOrder.CreatedDesc:
                    {
                        int cmp = b.CreationTimeUtc.CompareTo(a.CreationTimeUtc);
                        return cmp != 0 ? cmp : NaturalStringComparer.Instance.Compare(a.FullName, b.FullName);
                    }
                    case ImageSortOrder.CreatedAsc:
                    {
                        int cmp = a.CreationTimeUtc.CompareTo(b.CreationTimeUtc);
                        return cmp != 0 ? cmp : NaturalStringComparer.Instance.Compare(a.FullName, b.FullName);
                    }
                    default:
                        return NaturalStringComparer.Instance.Compare(a.FullName, b.FullName);
                }
            });

            List<string> results = new List<string>(allFiles.Count);
            for (int i = 0; i < allFiles.Count; i++)
            {
                results.Add(allFiles[i].FullName);
            }

            return results;
        }

        private static string GetCompareKey(FileInfo fi, bool includeSubfolders)
        {
            return includeSubfolders ? fi.FullName : fi.Name;
        }

        /// <summary>
        /// Adds a directory's images before descending, so when the limit is hit, files nearer the
        /// root are kept first. The root has depth 0; with maxDepth 2 the root, its children and
        /// its grandchildren are read. An exception ends only the current call, keeping what it
        /// added and letting the parent go on to its next subfolder.
        /// </summary>
        private static void CollectFiles(string dirPath, bool includeSubfolders, int currentDepth, int maxDepth, int maxCount, List<FileInfo> results, ref bool truncated)
        {
            // A call entered with the list already full reports truncation without reading the
            // directory.
            if (results.Count >= maxCount)
            {
                truncated = true;
                return;
            }

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
                FileInfo[] files = dirInfo.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    if (IsSupportedImageFile(files[i].Name))
                    {
                        if (results.Count >= maxCount)
                        {
                            truncated = true;
                            return;
                        }

                        results.Add(files[i]);
                    }
                }

                if (includeSubfolders && currentDepth < maxDepth)
                {
                    DirectoryInfo[] dirs = dirInfo.GetDirectories();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (results.Count >= maxCount)
                        {
                            truncated = true;
                            return;
                        }

                        CollectFiles(dirs[i].FullName, true, currentDepth + 1, maxDepth, maxCount, results, ref truncated);
                    }
                }
            }
            catch
            {
                // Ignore inaccessible directories.
            }
        }

        /// <summary>
        /// Returns full paths of the non-hidden, non-system child folders and archive files of one
        /// folder, without recursion, each list in natural order. Both lists are always non-null; a
        /// missing folder leaves them empty and an exception keeps whatever was added before it.
        /// </summary>
        public static void GetChildFoldersAndArchives(string folderPath, out List<string> folders, out List<string> archives)
        {
            folders = new List<string>();
            archives = new List<string>();

            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath))
            {
                return;
            }

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);

                DirectoryInfo[] dirs = dirInfo.GetDirectories();
                for (int i = 0; i < dirs.Length; i++)
                {
                    FileAttributes attr = dirs[i].Attributes;
                    if ((attr & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        continue;
                    }
                    folders.Add(dirs[i].FullName);
                }

                FileInfo[] files = dirInfo.GetFiles();
                for (int i = 0; i < files.Length; i++)
                {
                    FileAttributes fa = files[i].Attributes;
                    if ((fa & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        continue;
                    }

                    if (ZipArchiveService.IsArchiveFile(files[i].FullName))
                    {
                        archives.Add(files[i].FullName);
                    }
                }
            }
            catch
            {
                // Ignore inaccessible directories.
            }

            // Sorted even after an exception, so a partial listing is still ordered.
            folders.Sort(NaturalStringComparer.Instance);
            archives.Sort(NaturalStringComparer.Instance);
        }
    }
}

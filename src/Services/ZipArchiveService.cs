/*
 * Lists and reads images stored inside .zip and .cbz archives, addressing each one by a virtual
 * path made of the archive path, a '|' separator and the raw entry name. Scan opens the archive,
 * filters entries by name, depth and image type, sorts what is left and returns the virtual paths,
 * reporting the outcome through ZipScanStatus. ReadEntryBytes and TryGetEntryInfo split those
 * virtual paths apart again and reopen the archive on every call, so no archive handle is kept
 * between calls. Every opening decodes names with the same encoding, so entry names found during a
 * scan match later lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Miruka.Models;

namespace Miruka.Services
{
    /// <summary>
    /// Outcome of Scan: Empty means no supported image survived filtering, NotFound means the path
    /// is empty, lacks a .zip or .cbz extension or does not exist, and Encrypted is chosen when a
    /// local header has its encryption flag set.
    /// </summary>
    public enum ZipScanStatus
    {
        Success,
        Empty,
        Encrypted,
        CorruptOrUnsupported,
        NotFound
    }

    public static class ZipArchiveService
    {
        /// <summary>
        /// Separates the archive path from the entry name; any string containing it is treated as
        /// virtual, not as a file on disk.
        /// </summary>
        public const char VirtualPathSeparator = '|';

        /// <summary>
        /// Largest uncompressed entry length that ReadEntryBytes will load into memory; larger
        /// entries yield null.
        /// </summary>
        private const long MaxSingleEntryBytes = 512L * 1024L * 1024L; // 512 MiB

        public static bool IsVirtualPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.IndexOf(VirtualPathSeparator) >= 0;
        }

        /// <summary>
        /// Decides by extension alone and rejects virtual paths, so "book.cbz|a.cbz" is not an
        /// archive even though it ends in .cbz.
        /// </summary>
        public static bool IsArchiveFile(string path)
        {
            if (string.IsNullOrEmpty(path) || IsVirtualPath(path)) return false;
            var ext = Path.GetExtension(path);
            return string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(ext, ".cbz", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for an existing directory or an existing .zip or .cbz file; any other existing file
        /// gives false.
        /// </summary>
        public static bool SourceExists(string path)
        {
            if (string.IsNullOrEmpty(path) || IsVirtualPath(path)) return false;
            if (Directory.Exists(path)) return true;
            return IsArchiveFile(path) && File.Exists(path);
        }

        /// <summary>
        /// Joins without checking either part; nulls become empty strings. Example: "C:\b.cbz" and
        /// "img/01.png" give "C:\b.cbz|img/01.png".
        /// </summary>
        public static string BuildVirtualPath(string archivePath, string entryFullName)
        {
            return (archivePath ?? string.Empty) + VirtualPathSeparator + (entryFullName ?? string.Empty);
        }

        public static bool TryParseVirtualPath(string virtualPath, out string archivePath, out string entryFullName)
        {
            archivePath = null;
            entryFullName = null;
            if (string.IsNullOrEmpty(virtualPath)) return false;
            // Splits at the first separator, so any later '|' stays inside the entry name.
            int idx = virtualPath.IndexOf(VirtualPathSeparator);
            // Rejects a separator at the start (no archive path) or at the very end (no entry
            // name).
            if (idx <= 0 || idx >= virtualPath.Length - 1) return false;
            archivePath = virtualPath.Substring(0, idx);
            entryFullName = virtualPath.Substring(idx + 1);
            // A well-formed split still fails unless the archive part has a .zip or .cbz
            // extension; the out values stay set in that case.
            return IsArchiveFile(archivePath) && !string.IsNullOrEmpty(entryFullName);
        }

        public static string GetDisplayFileName(string path)
        {
            string archivePath, entryFullName;
            if (TryParseVirtualPath(path, out archivePath, out entryFullName))
            {
                // Entry names may use backslashes, so the name is normalized before taking the
                // part after the last slash; "x.zip|dir\p.jpg" yields "p.jpg".
                string normalized = NormalizeEntryPath(entryFullName);
                int slash = normalized.LastIndexOf('/');
                return slash < 0 ? normalized : normalized.Substring(slash + 1);
            }
            return Path.GetFileName(path ?? string.Empty);
        }

        public static string GetDisplayExtension(string path)
        {
            string fn = GetDisplayFileName(path);
            if (string.IsNullOrEmpty(fn)) return string.Empty;
            // The extension keeps its dot, as in ".jpg"; a name without a dot gives an empty
            // string.
            int dot = fn.LastIndexOf('.');
            return dot < 0 ? string.Empty : fn.Substring(dot);
        }

        private static Encoding GetArchiveEncoding()
        {
            // Names are decoded with code page 932 when the runtime provides it, otherwise UTF-8;
            // Scan, ReadEntryBytes and TryGetEntryInfo all call this, so their decoded names
            // agree.
            try { return Encoding.GetEncoding(932); }
            catch { return Encoding.UTF8; }
        }

        private static string NormalizeEntryPath(string rawFullName)
        {
            if (string.IsNullOrEmpty(rawFullName)) return string.Empty;
            // Turns backslashes into slashes and strips every leading slash, so "\img\1.png"
            // becomes "img/1.png".
            string s = rawFullName.Replace('\\', '/');
            while (s.StartsWith("/", StringComparison.Ordinal)) s = s.Substring(1);
            return s;
        }

        /// <summary>
        /// Returns true for entries to skip: empty names, directory entries ending in '/', anything
        /// under a __MACOSX folder and names starting with "._". For kept entries depth is the
        /// slash count, so "a/b/c.jpg" has depth 2 and a root file depth 0; skipped entries leave
        /// depth at -1.
        /// </summary>
        private static bool ShouldIgnoreEntry(string normalizedPath, out string fileName, out int depth)
        {
            fileName = string.Empty;
            depth = -1;
            if (string.IsNullOrEmpty(normalizedPath)) return true;
            if (normalizedPath.EndsWith("/", StringComparison.Ordinal)) return true;
            if (normalizedPath.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.IndexOf("/__MACOSX/", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            int slashCount = 0;
            int lastSlash = -1;
            for (int i = 0; i < normalizedPath.Length; i++)
            {
                if (normalizedPath[i] == '/') { slashCount++; lastSlash = i; }
            }
            string name = lastSlash >= 0 ? normalizedPath.Substring(lastSlash + 1) : normalizedPath;
            fileName = name;
            if (string.IsNullOrEmpty(name)) return true;
            if (name.StartsWith("._", StringComparison.Ordinal)) return true;
            depth = slashCount;
            return false;
        }

        public static List<string> Scan(string archivePath, ImageSortOrder sortOrder, int maxImageCount, out bool truncated, out ZipScanStatus status)
        {
            // Uses a subfolder depth of 2.
            return Scan(archivePath, sortOrder, 2, maxImageCount, out truncated, out status);
        }

        public static List<string> Scan(string archivePath, ImageSortOrder sortOrder, int maxSubfolderDepth, int maxImageCount, out bool truncated, out ZipScanStatus status)
        {
            truncated = false;
            status = ZipScanStatus.Empty;
            // A missing or non-archive path reports NotFound without opening anything.
            if (string.IsNullOrEmpty(archivePath) || !IsArchiveFile(archivePath) || !File.Exists(archivePath))
            {
                status = ZipScanStatus.NotFound;
                return new List<string>();
            }

            // Both limits pass through the AppSettings clamps, so the caller's raw values are not
            // applied directly.
            int depthLimit = AppSettings.ClampSubfolderDepth(maxSubfolderDepth);
            int imageLimit = AppSettings.ClampImageCountLimit(maxImageCount);

            var rootCandidates = new List<CandidateEntry>();
            var nestedCandidates = new List<CandidateEntry>();

            try
            {
                using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, false, GetArchiveEncoding()))
                {
                    int count = zip.Entries.Count;
                    for (int i = 0; i < count; i++)
                    {
                        ZipArchiveEntry entry = zip.Entries[i];
                        string normalized = NormalizeEntryPath(entry.FullName);
                        string fileName;
                        int depth;
                        if (ShouldIgnoreEntry(normalized, out fileName, out depth)) continue;
                        // Entries deeper than the limit are dropped before the type check; with a
                        // limit of 1, "a/b/c.jpg" at depth 2 is skipped.
                        if (depth > depthLimit) continue;
                        if (!ImageFolderScanner.IsSupportedImageFile(fileName)) continue;

                        // Times are kept in UTC for sorting.
                        DateTime modified = entry.LastWriteTime.UtcDateTime;
                        var candidate = new CandidateEntry
                        {
                            RawFullName = entry.FullName,
                            NormalizedPath = normalized,
                            FileName = fileName,
                            LastWriteUtc = modified
                        };
                        // Root and nested images are collected apart so the root set can take
                        // precedence.
                        if (depth == 0)
                        {
                            rootCandidates.Add(candidate);
                        }
                        else
                        {
                            nestedCandidates.Add(candidate);
                        }
                    }

                    // When any image sits at the root, nested images are dropped entirely: an
                    // archive with cover.jpg at the root and ch1/001.jpg lists only cover.jpg.
                    // Otherwise all nested images within the depth limit are used.
                    bool useRootOnly = rootCandidates.Count > 0;
                    List<CandidateEntry> sortedSource = useRootOnly ? rootCandidates : nestedCandidates;
                    if (sortedSource.Count == 0)
                    {
                        status = ZipScanStatus.Empty;
                        return new List<string>();
                    }

                    // Reading an encrypted entry need not fail, so its header flag is checked
                    // first.
                    if (HasEncryptedZipHeader(archivePath))
                    {
                        status = ZipScanStatus.Encrypted;
                        return new List<string>();
                    }

                    // Force a stream open up-front so corrupt entries fail fast during scan.
                    ZipArchiveEntry probe = zip.GetEntry(sortedSource[0].RawFullName);
                    // The probe runs on the first candidate before sorting; if reading it throws,
                    // the catch blocks below turn the failure into Encrypted or
                    // CorruptOrUnsupported and no list is returned.
                    if (probe != null)
                    {
                        using (var st = probe.Open())
                        {
                            st.ReadByte();
                        }
                    }

                    // Root images are compared by file name and nested ones by the full normalized
                    // path, so the folder name is part of the sort key.
                    sortedSource.Sort((a, b) =>
                    {
                        string an = useRootOnly ? a.FileName : a.NormalizedPath;
                        string bn = useRootOnly ? b.FileName : b.NormalizedPath;
                        switch (sortOrder)
                        {
                            case ImageSortOrder.NameAsc:
                                return NaturalStringComparer.Instance.Compare(an, bn);
                            case ImageSortOrder.NameDesc:
                                return NaturalStringComparer.Instance.Compare(bn, an);
                            // Date orders compare last-write time and fall back to the name
                            // comparison on equal times, so entries with identical stamps still
                            // get a fixed order.
                            case ImageSortOrder.ModifiedDesc:
                                int modifiedDescCmp = b.LastWriteUtc.CompareTo(a.LastWriteUtc);
                                if (modifiedDescCmp == 0)
                                {
                                    modifiedDescCmp = NaturalStringComparer.Instance.Compare(an, bn);
                                }
                                return modifiedDescCmp;
                            case ImageSortOrder.ModifiedAsc:
                                int modifiedAscCmp = a.LastWriteUtc.CompareTo(b.LastWriteUtc);
                                if (modifiedAscCmp == 0)
                                {
                                    modifiedAscCmp = NaturalStringComparer.Instance.Compare(an, bn);
                                }
                                return modifiedAscCmp;
                            // The Created orders use the same last-write time as the Modified
                            // orders, so CreatedDesc sorts like ModifiedDesc and CreatedAsc like
                            // ModifiedAsc.
                            case ImageSortOrder.CreatedDesc:
                                int createdDescCmp = b.LastWriteUtc.CompareTo(a.LastWriteUtc);
                                if (createdDescCmp == 0)
                                {
                                    createdDescCmp = NaturalStringComparer.Instance.Compare(an, bn);
                                }
                                return createdDescCmp;
                            case ImageSortOrder.CreatedAsc:
                                int createdAscCmp = a.LastWriteUtc.CompareTo(b.LastWriteUtc);
                                if (createdAscCmp == 0)
                                {
                                    createdAscCmp = NaturalStringComparer.Instance.Compare(an, bn);
                                }
                                return createdAscCmp;
                            // Any other value falls back to ascending name order.
                            default:
                                return NaturalStringComparer.Instance.Compare(an, bn);
                        }
                    });

                    int take = sortedSource.Count;
                    // Truncation keeps the head of the sorted list: with a limit of 500 and 800
                    // candidates, the first 500 are returned and truncated is set.
                    if (take > imageLimit)
                    {
                        take = imageLimit;
                        truncated = true;
                    }

                    var paths = new List<string>(take);
                    for (int i = 0; i < take; i++)
                    {
                        // Paths carry the raw entry name, not the normalized one, so
                        // ReadEntryBytes and TryGetEntryInfo can pass it straight to GetEntry.
                        paths.Add(BuildVirtualPath(archivePath, sortedSource[i].RawFullName));
                    }
                    status = ZipScanStatus.Success;
                    return paths;
                }
            }
            catch (InvalidDataException)
            {
                // Corrupt or unsupported archive; check whether it is encrypted.
                status = HasEncryptedZipHeader(archivePath) ? ZipScanStatus.Encrypted : ZipScanStatus.CorruptOrUnsupported;
                return new List<string>();
            }
            catch (NotSupportedException)
            {
                // The same encryption check applies when the reader rejects the archive as
                // unsupported.
                status = HasEncryptedZipHeader(archivePath) ? ZipScanStatus.Encrypted : ZipScanStatus.CorruptOrUnsupported;
                return new List<string>();
            }
            catch
            {
                // Any other failure, such as an IO or access error, is reported as
                // CorruptOrUnsupported without checking for encryption.
                status = ZipScanStatus.CorruptOrUnsupported;
                return new List<string>();
            }
        }

        public static string TryGetFirstImageVirtualPath(string archivePath, ImageSortOrder sortOrder, int maxSubfolderDepth)
        {
            bool truncated;
            ZipScanStatus status;
            // Asks for the largest allowed image count, sorts them all and keeps only the first;
            // any status other than Success gives null.
            List<string> paths = Scan(archivePath, sortOrder, maxSubfolderDepth, AppSettings.MaxAllowedImageCountLimit, out truncated, out status);
            return status == ZipScanStatus.Success && paths.Count > 0 ? paths[0] : null;
        }

        private static bool HasEncryptedZipHeader(string archivePath)
        {
            try
            {
                using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var br = new BinaryReader(fs))
                {
                    // Reads at most the first 1 MiB of the file and tests every byte offset for a
                    // local header signature.
                    long scanBytes = Math.Min(fs.Length, 1024L * 1024L);
                    byte[] head = br.ReadBytes((int)scanBytes);
                    // The bound i + 8 keeps the two flag bytes at offsets 6 and 7 inside the
                    // buffer.
                    for (int i = 0; i + 8 <= head.Length; i++)
                    {
                        // Local file header signature 0x04034b50
                        if (head[i] == 0x50 && head[i + 1] == 0x4B && head[i + 2] == 0x03 && head[i + 3] == 0x04)
                        {
                            // Flags are little-endian: byte 6 is the low half and byte 7 the high
                            // half.
                            ushort flags = (ushort)(head[i + 6] | (head[i + 7] << 8));
                            if ((flags & 0x1) != 0) // encrypted bit
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Read errors are swallowed, so an unreadable file counts as not encrypted and Scan
            // reports CorruptOrUnsupported.
            return false;
        }

        public static byte[] ReadEntryBytes(string virtualPath)
        {
            string archivePath, entryFullName;
            if (!TryParseVirtualPath(virtualPath, out archivePath, out entryFullName)) return null;
            if (!File.Exists(archivePath)) return null;

            try
            {
                using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, false, GetArchiveEncoding()))
                {
                    ZipArchiveEntry entry = zip.GetEntry(entryFullName);
                    if (entry == null) return null;
                    // Length is the uncompressed size; entries over 512 MiB or with a negative
                    // length return null instead of being buffered.
                    if (entry.Length < 0 || entry.Length > MaxSingleEntryBytes) return null;
                    // The buffer is presized to the entry length, or 4096 for a zero-length entry;
                    // the copy still grows it if the stream yields more.
                    using (Stream input = entry.Open())
                    using (var ms = new MemoryStream(entry.Length > 0 && entry.Length <= int.MaxValue ? (int)entry.Length : 4096))
                    {
                        input.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                // Every failure, including a corrupt or encrypted entry, returns null, so callers
                // cannot tell the causes apart.
                return null;
            }
        }

        public static bool TryGetEntryInfo(string virtualPath, out ZipEntryInfo info)
        {
            info = null;
            string archivePath, entryFullName;
            if (!TryParseVirtualPath(virtualPath, out archivePath, out entryFullName)) return false;
            if (!File.Exists(archivePath)) return false;

            try
            {
                using (var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read, false, GetArchiveEncoding()))
                {
                    ZipArchiveEntry entry = zip.GetEntry(entryFullName);
                    if (entry == null) return false;
                    // The display name comes from the virtual path, while the stored name is the
                    // entry's own FullName.
                    string displayName = GetDisplayFileName(virtualPath);
                    // The time here is converted to local time, unlike the UTC values Scan sorts
                    // on.
                    info = new ZipEntryInfo(
                        archivePath,
                        entry.FullName,
                        displayName,
                        entry.Length,
                        entry.CompressedLength,
                        entry.LastWriteTime.LocalDateTime);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds one accepted entry during a scan: the raw name for later lookups, the normalized
        /// path and file name as sort keys, and the last-write time in UTC.
        /// </summary>
        private sealed class CandidateEntry
        {
            public string RawFullName;
            public string NormalizedPath;
            public string FileName;
            public DateTime LastWriteUtc;
        }
    }
}

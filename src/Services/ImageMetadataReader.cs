/*
 * Builds the metadata text for one image, either a plain file or an archive entry addressed by a
 * virtual path. Read gathers file-level facts such as name, size and timestamps, then size and
 * animation facts from the already-decoded document. It then picks a format-specific reader by the
 * displayed extension. Every line goes through AddLine into two collections at once: a list of
 * overlay lines and one multi-line text for the full view. Normal mode keeps the output short and
 * truncates long overlay lines, while Detailed mode adds paths, camera settings, format internals
 * and embedded XMP. Every reader swallows its own exceptions, so a damaged file yields fewer lines
 * instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Miruka.Models;

namespace Miruka.Services
{
    /// <summary>
    /// 画像ファイルから、一般向けの基本情報を簡潔に読み取るサービス。
    /// </summary>
    public static class ImageMetadataReader
    {
        /// <summary>
        /// Shorthand for the Normal (short) mode; see the three-argument overload for how the lines
        /// are built.
        /// </summary>
        public static ImageMetadataResult Read(string filePath, SkiaImageDocument doc)
        {
            return Read(filePath, doc, MetadataDetailMode.Normal);
        }

        /// <summary>
        /// Returns an empty result when the path is empty or names a missing plain file. Otherwise
        /// it appends lines in a fixed order: file facts, resolution, animation, then
        /// format-specific metadata. doc may be null, in which case the resolution and animation
        /// lines are left out.
        /// </summary>
        public static ImageMetadataResult Read(string filePath, SkiaImageDocument doc, MetadataDetailMode mode)
        {
            bool detailed = mode == MetadataDetailMode.Detailed;
            List<string> overlay = new List<string>();
            StringBuilder full = new StringBuilder();

            // A null or empty path yields an empty overlay list and empty full text, not null.
            if (string.IsNullOrEmpty(filePath))
                return new ImageMetadataResult(overlay, string.Empty);

            bool isZipEntry = ZipArchiveService.IsVirtualPath(filePath);
            // Virtual archive paths skip File.Exists because they do not exist on disk; their
            // existence is checked through TryGetEntryInfo below.
            if (!isZipEntry && !File.Exists(filePath))
                return new ImageMetadataResult(overlay, string.Empty);

            // Any exception from here on is swallowed, and the lines added before the failure are
            // still returned.
            try
            {
                if (isZipEntry)
                {
                    ZipEntryInfo entryInfo;
                    // An archive entry that cannot be resolved ends the read with no lines at all,
                    // even when doc holds a decoded image.
                    if (ZipArchiveService.TryGetEntryInfo(filePath, out entryInfo))
                    {
                        AddLine(overlay, full, "ファイル: " + entryInfo.FileName, detailed);
                        if (detailed)
                        {
                            // Detailed mode shows the archive path and the entry name joined by "
                            // > ", and both the stored and the compressed sizes.
                            AddLine(overlay, full, "パス: " + entryInfo.ArchivePath + " > " + entryInfo.EntryFullName, detailed);
                            AddLine(overlay, full, string.Format("サイズ: {0} (圧縮後: {1})",
                                FormatFileSize(entryInfo.Length),
                                FormatFileSize(entryInfo.CompressedLength)), detailed);
                        }
                        else
                        {
                            AddLine(overlay, full, "サイズ: " + FormatFileSize(entryInfo.Length), detailed);
                        }
                        AddLine(overlay, full, "更新日時: " + entryInfo.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss"), detailed);
                    }
                    else
                    {
                        return new ImageMetadataResult(overlay, string.Empty);
                    }
                }
                else
                {
                    // For a plain file, the creation time and full path appear only in Detailed
                    // mode; name, size and last-write time appear in both modes.
                    FileInfo info = new FileInfo(filePath);
                    AddLine(overlay, full, "ファイル: " + info.Name, detailed);
                    if (detailed)
                    {
                        AddLine(overlay, full, "パス: " + info.FullName, detailed);
                    }
                    AddLine(overlay, full, "サイズ: " + FormatFileSize(info.Length), detailed);
                    if (detailed)
                    {
                        AddLine(overlay, full, "作成日時: " + info.CreationTime.ToString("yyyy/MM/dd HH:mm:ss"), detailed);
                    }
                    AddLine(overlay, full, "更新日時: " + info.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss"), detailed);
                }

                if (doc != null)
                {
                    // Reduces the size to its smallest ratio, for example 1920 × 1080 becomes
                    // "16:9".
                    string ratio = FormatAspectRatio(doc.Width, doc.Height);
                    if (detailed)
                    {
                        // For example, 4000 × 3000 gives 12 MP. The width is cast to double first
                        // so the product cannot overflow int.
                        double megapixels = (double)doc.Width * doc.Height / 1000000.0;
                        AddLine(overlay, full, string.Format(CultureInfo.InvariantCulture, "解像度: {0} × {1} px ({2:0.##} MP / {3})",
                            doc.Width, doc.Height, megapixels, ratio), detailed);
                    }
                    else
                    {
                        AddLine(overlay, full, string.Format("解像度: {0} × {1} px ({2})",
                            doc.Width, doc.Height, ratio), detailed);
                    }

                    if (doc.IsAnimated)
                    {
                        if (detailed)
                        {
                            // Total play time is the sum of every frame's duration. For example,
                            // 10 frames of 100 ms each give 1 second and therefore 10 fps. When
                            // all durations are 0, fps is reported as 0 rather than dividing by
                            // zero.
                            long totalMs = 0;
                            for (int i = 0; i < doc.FrameCount; i++)
                                totalMs += doc.GetFrameDurationMs(i);
                            double totalSec = totalMs / 1000.0;
                            double fps = totalSec > 0 ? doc.FrameCount / totalSec : 0;
                            AddLine(overlay, full, string.Format(CultureInfo.InvariantCulture, "アニメ: {0} コマ / {1:0.##} 秒 ({2:0.#} fps)",
                                doc.FrameCount, totalSec, fps), detailed);
                        }
                        else
                        {
                            AddLine(overlay, full, string.Format("アニメ: {0} コマ", doc.FrameCount), detailed);
                        }
                    }
                }

                // The reader is chosen by the displayed extension, compared without regard to
                // case, not by the file's content. Extensions not listed here get only GDI+
                // resolution and pixel format, and only in Detailed mode.
                string ext = ZipArchiveService.GetDisplayExtension(filePath);
                if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    ReadJpegMetadata(filePath, overlay, full, detailed);
                }
                else if (string.Equals(ext, ".png", StringComparison.OrdinalIgnoreCase))
                {
                    ReadPngMetadata(filePath, overlay, full, detailed);
                }
                else if (string.Equals(ext, ".webp", StringComparison.OrdinalIgnoreCase))
                {
                    ReadWebpMetadata(filePath, overlay, full, detailed);
                }
                else if (string.Equals(ext, ".gif", StringComparison.OrdinalIgnoreCase))
                {
                    ReadGifMetadata(filePath, overlay, full, detailed);
                }
                else if (detailed)
                {
                    ReadBasicGdiProps(filePath, overlay, full, detailed);
                }
            }
            catch
            {
            }

            // overlay and full always hold the same lines in the same order; only the overlay
            // copies may be shortened.
            return new ImageMetadataResult(overlay, full.ToString());
        }

        /// <summary>
        /// Opens the image bytes for the format readers, and the caller owns and disposes the
        /// stream. An archive entry is read fully into memory, and an empty or missing entry gives
        /// Stream.Null, so reads simply return no data. A plain file is opened read-only with
        /// FileShare.ReadWrite, so other processes may keep it open for writing.
        /// </summary>
        private static Stream OpenImageStream(string filePath)
        {
            if (ZipArchiveService.IsVirtualPath(filePath))
            {
                byte[] bytes = ZipArchiveService.ReadEntryBytes(filePath);
                if (bytes == null || bytes.Length == 0) return Stream.Null;
                return new MemoryStream(bytes);
            }
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Appends one line to both outputs and ignores null or empty lines. The full text always
        /// gets the line unchanged.
        /// </summary>
        private static void AddLine(List<string> overlay, StringBuilder full, string line, bool detailed)
        {
            if (string.IsNullOrEmpty(line))
                return;

            full.AppendLine(line);

            // In Normal mode, overlay lines longer than 84 characters are cut to the first 81
            // characters plus "...", so the result is exactly 84 characters long. Detailed mode
            // never truncates.
            if (!detailed && line.Length > 84)
                overlay.Add(line.Substring(0, 81) + "...");
            else
                overlay.Add(line);
        }

        /// <summary>
        /// Sizes under 1024 bytes are shown as plain bytes. Below 1 MiB the size is shown in KB
        /// with one decimal, and above that in MB with two decimals; both also show the exact byte
        /// count with thousands separators. For example, 1536 gives "1.5 KB (1,536 B)" and
        /// 2,621,440 gives "2.50 MB (2,621,440 B)".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return string.Format("{0} B", bytes);
            if (bytes < 1024 * 1024)
                return string.Format("{0:F1} KB ({1:N0} B)", bytes / 1024.0, bytes);
            return string.Format("{0:F2} MB ({1:N0} B)", bytes / (1024.0 * 1024.0), bytes);
        }

        /// <summary>
        /// Returns "-" when either side is zero or negative. Otherwise both sides are divided by
        /// their greatest common divisor.
        /// </summary>
        private static string FormatAspectRatio(int w, int h)
        {
            if (w <= 0 || h <= 0)
                return "-";
            int gcd = Gcd(w, h);
            return string.Format("{0}:{1}", w / gcd, h / gcd);
        }

        /// <summary>
        /// Euclid's algorithm. For 1920 and 1080 the remainders run 840, 240, 120, 0, so the result
        /// is 120.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int t = a % b;
                a = b;
                b = t;
            }
            // Returns 1 instead of 0 so a caller dividing by the result cannot divide by zero.
            return a == 0 ? 1 : a;
        }

        /// <summary>
        /// Fallback for formats without a dedicated reader. GDI+ loads the image without embedded
        /// colour management and without validating image data, and only resolution and pixel
        /// format are read.
        /// </summary>
        private static void ReadBasicGdiProps(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                using (Image img = Image.FromStream(stream, false, false))
                {
                    AddLine(overlay, full, string.Format(CultureInfo.InvariantCulture, "DPI / 形式: {0:0.#} × {1:0.#} dpi / {2}",
                        img.HorizontalResolution, img.VerticalResolution, img.PixelFormat), detailed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the EXIF properties that GDI+ exposes for a JPEG. Camera, lens, capture date and
        /// the exposure summary appear in both modes; everything from exposure bias onward, and the
        /// XMP pass, appear only in Detailed mode.
        /// </summary>
        private static void ReadJpegMetadata(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                using (Image img = Image.FromStream(stream, false, false))
                {
                    if (detailed)
                    {
                        AddLine(overlay, full, string.Format(CultureInfo.InvariantCulture, "DPI / 色形式: {0:0.#} × {1:0.#} dpi / {2}",
                            img.HorizontalResolution, img.VerticalResolution, img.PixelFormat), detailed);
                    }

                    // GDI+ returns all tags, including the GPS ones, as a flat array. It is turned
                    // into a map by tag id, and if an id repeats, the last item wins.
                    PropertyItem[] items = img.PropertyItems;
                    if (items != null && items.Length > 0)
                    {
                        Dictionary<int, PropertyItem> map = new Dictionary<int, PropertyItem>();
                        for (int i = 0; i < items.Length; i++)
                            map[items[i].Id] = items[i];

                        string make = GetAsciiProp(map, 0x10F);
                        string model = GetAsciiProp(map, 0x110);
                        // Make and model are joined with a space and trimmed, so a missing half
                        // leaves no stray space.
                        if (!string.IsNullOrEmpty(make) || !string.IsNullOrEmpty(model))
                            AddLine(overlay, full, "カメラ: " + (make + " " + model).Trim(), detailed);

                        string lens = GetAsciiProp(map, 0xA434);
                        if (!string.IsNullOrEmpty(lens))
                            AddLine(overlay, full, "レンズ: " + lens, detailed);

                        string date = GetAsciiProp(map, 0x9003);
                        if (!string.IsNullOrEmpty(date))
                            AddLine(overlay, full, "撮影日時: " + date, detailed);

                        // Collects the available aperture, shutter, ISO and focal-length values
                        // into one line joined by " / ". Values that are missing are simply left
                        // out, and no line is written if none are present.
                        List<string> shootingParams = new List<string>();
                        string fnum = GetRationalText(map, 0x829D, "F{0:0.#}");
                        if (!string.IsNullOrEmpty(fnum)) shootingParams.Add(fnum);

                        string shutter = GetExposureTimeText(map, 0x829A);
                        if (!string.IsNullOrEmpty(shutter)) shootingParams.Add(shutter);

                        string iso = GetShortText(map, 0x8827, "ISO {0}");
                        if (!string.IsNullOrEmpty(iso)) shootingParams.Add(iso);

                        string focal = GetRationalText(map, 0x920A, "{0:0.#}mm");
                        if (!string.IsNullOrEmpty(focal)) shootingParams.Add(focal);

                        if (shootingParams.Count > 0)
                            AddLine(overlay, full, "撮影条件: " + string.Join(" / ", shootingParams.ToArray()), detailed);

                        if (detailed)
                        {
                            string bias = GetSignedRationalText(map, 0x9204, "露出補正: {0:+0.#;-0.#;0} EV");
                            if (!string.IsNullOrEmpty(bias)) AddLine(overlay, full, bias, detailed);

                            string wb = GetWhiteBalanceText(map);
                            if (!string.IsNullOrEmpty(wb)) AddLine(overlay, full, "ホワイトバランス: " + wb, detailed);

                            string metering = GetMeteringModeText(map);
                            if (!string.IsNullOrEmpty(metering)) AddLine(overlay, full, "測光モード: " + metering, detailed);

                            string flash = GetFlashText(map);
                            if (!string.IsNullOrEmpty(flash)) AddLine(overlay, full, "フラッシュ: " + flash, detailed);

                            string color = GetColorSpaceText(map);
                            if (!string.IsNullOrEmpty(color)) AddLine(overlay, full, "色空間: " + color, detailed);

                            string software = GetAsciiProp(map, 0x131);
                            if (!string.IsNullOrEmpty(software)) AddLine(overlay, full, "ソフト: " + software, detailed);

                            string artist = GetAsciiProp(map, 0x13B);
                            if (!string.IsNullOrEmpty(artist)) AddLine(overlay, full, "作成者: " + artist, detailed);

                            string copyright = GetAsciiProp(map, 0x8298);
                            if (!string.IsNullOrEmpty(copyright)) AddLine(overlay, full, "著作権: " + copyright, detailed);

                            string gps = GetGpsText(map);
                            if (!string.IsNullOrEmpty(gps)) AddLine(overlay, full, "GPS: " + gps, detailed);
                        }
                    }
                }

                if (detailed)
                {
                    // The XMP pass reopens the stream separately, after the GDI+ image has been
                    // disposed.
                    ReadJpegXmp(filePath, overlay, full, detailed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads at most the first 256 KiB of the file as UTF-8 text and searches it for an XMP
        /// packet. A packet that lies beyond that range is not found.
        /// </summary>
        private static void ReadJpegXmp(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                {
                    int readLimit = (int)Math.Min(stream.Length, 262144);
                    byte[] buf = new byte[readLimit];
                    int read = stream.Read(buf, 0, readLimit);
                    // Invalid UTF-8 bytes in the binary image data become replacement characters,
                    // while the ASCII XMP markup survives intact.
                    string str = Encoding.UTF8.GetString(buf, 0, read);

                    ExtractXmpFields(str, overlay, full, detailed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cuts the XMP packet out of arbitrary text and parses it as XML. The packet runs from
        /// "&lt;x:xmpmeta" to its closing tag, or, when there is no x:xmpmeta start tag, from
        /// "&lt;rdf:RDF". It then adds one line each for creator tool, title, description, tags and
        /// rights when they are present. Malformed XML adds nothing.
        /// </summary>
        private static void ExtractXmpFields(string xmlSnippet, List<string> overlay, StringBuilder full, bool detailed)
        {
            int startIdx = xmlSnippet.IndexOf("<x:xmpmeta", StringComparison.OrdinalIgnoreCase);
            if (startIdx < 0)
            {
                startIdx = xmlSnippet.IndexOf("<rdf:RDF", StringComparison.OrdinalIgnoreCase);
            }

            if (startIdx < 0) return;

            // The closing tag is searched only after the start. Whichever closing tag is found,
            // the end index is moved past it so that the substring includes the tag.
            int endIdx = xmlSnippet.IndexOf("</x:xmpmeta>", startIdx, StringComparison.OrdinalIgnoreCase);
            if (endIdx < 0)
            {
                endIdx = xmlSnippet.IndexOf("</rdf:RDF>", startIdx, StringComparison.OrdinalIgnoreCase);
                if (endIdx >= 0)
                    endIdx += "</rdf:RDF>".Length;
            }
            else
            {
                endIdx += "</x:xmpmeta>".Length;
            }

            // Also covers the case where no closing tag was found (end index −1).
            if (endIdx <= startIdx) return;

            string xmpData = xmlSnippet.Substring(startIdx, endIdx - startIdx);

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the parser does not fetch external resources such as DTDs
                // named in the data.
                doc.XmlResolver = null;
                doc.LoadXml(xmpData);

                AddXmpNodeIfPresent(doc, "CreatorTool", "XMP作成ツール", overlay, full, detailed);
                AddXmpNodeIfPresent(doc, "title", "XMPタイトル", overlay, full, detailed);
                AddXmpNodeIfPresent(doc, "description", "XMP説明", overlay, full, detailed);
                AddXmpNodeIfPresent(doc, "subject", "XMPタグ", overlay, full, detailed);
                AddXmpNodeIfPresent(doc, "rights", "XMP権利", overlay, full, detailed);
            }
            catch
            {
            }
        }

        /// <summary>
        /// First tries elements whose qualified name is exactly localName. A prefixed element name
        /// does not match, so in that case it falls back to a search by local name. In both paths,
        /// empty and duplicate values are dropped and the rest are joined with ", " into a single
        /// line.
        /// </summary>
        private static void AddXmpNodeIfPresent(XmlDocument doc, string localName, string label, List<string> overlay, StringBuilder full, bool detailed)
        {
            XmlNodeList nodes = doc.GetElementsByTagName(localName);
            if (nodes == null || nodes.Count == 0)
            {
                List<string> values = new List<string>();
                CollectByLocalName(doc.DocumentElement, localName, values);
                if (values.Count > 0)
                    AddLine(overlay, full, label + ": " + string.Join(", ", values.ToArray()), detailed);
                return;
            }

            List<string> foundValues = new List<string>();
            for (int i = 0; i < nodes.Count; i++)
            {
                CollectByLocalName(nodes[i], localName, foundValues);
            }

            if (foundValues.Count > 0)
                AddLine(overlay, full, label + ": " + string.Join(", ", foundValues.ToArray()), detailed);
        }

        /// <summary>
        /// Depth-first walk from node. At the first match on a branch, compared with case as XML
        /// names are, it takes each rdf:li item of a Bag, Seq or Alt as one value, or else the
        /// element's combined InnerText, trimmed, and does not descend further. Otherwise it
        /// recurses into every child node.
        /// </summary>
        private static void CollectByLocalName(XmlNode node, string localName, List<string> results)
        {
            if (node == null) return;
            if (string.Equals(node.LocalName, localName, StringComparison.Ordinal))
            {
                XmlNodeList items = node.SelectNodes(".//*[local-name()='li']");
                for (int i = 0; i < Math.Max(1, items.Count); i++)
                {
                    string val = ((items.Count > 0 ? items[i] : node).InnerText ?? string.Empty).Trim();
                    if (!string.IsNullOrEmpty(val) && !results.Contains(val))
                        results.Add(val);
                }
                return;
            }
            XmlNodeList children = node.ChildNodes;
            for (int i = 0; i < children.Count; i++)
            {
                CollectByLocalName(children[i], localName, results);
            }
        }

        /// <summary>
        /// Walks PNG chunks in file order after checking the signature. It reports IHDR format
        /// details and pHYs DPI (detailed only), and text from tEXt and iTXt (both modes) and zTXt
        /// (detailed only). At most 256 chunks are examined.
        /// </summary>
        private static void ReadPngMetadata(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // Only the first four of the eight signature bytes are compared.
                    byte[] sig = reader.ReadBytes(8);
                    if (sig.Length < 8 ||
                        sig[0] != 137 || sig[1] != 80 || sig[2] != 78 || sig[3] != 71)
                    {
                        return;
                    }

                    // Each pass needs at least 8 bytes left for the chunk length and type.
                    int loops = 0;
                    while (stream.Position + 8 <= stream.Length && loops < 256)
                    {
                        loops++;
                        byte[] lenBytes = reader.ReadBytes(4);
                        if (lenBytes.Length < 4) break;
                        // Chunk lengths are big-endian. When the top bit is set the value becomes
                        // negative and is rejected below.
                        int length = (lenBytes[0] << 24) | (lenBytes[1] << 16) | (lenBytes[2] << 8) | lenBytes[3];
                        string chunkType = Encoding.ASCII.GetString(reader.ReadBytes(4));

                        // Stops when the length is negative, above 16 MiB, or when the data plus
                        // its 4-byte CRC would run past the end of the stream.
                        if (length < 0 || length > 16777216 || (stream.Position + length + 4) > stream.Length)
                            break;

                        if (chunkType == "IHDR" && length >= 13)
                        {
                            byte[] data = reader.ReadBytes(length);
                            // Each handled chunk reads its data and then discards the 4 CRC bytes,
                            // so the stream sits at the next chunk header. The CRC is not checked.
                            reader.ReadBytes(4);

                            if (detailed)
                            {
                                // Byte offsets follow the IHDR layout: 4 bytes width, 4 bytes
                                // height, then bit depth, colour type, compression, filter and
                                // interlace.
                                byte bitDepth = data[8];
                                byte colorType = data[9];
                                byte interlace = data[12];
                                AddLine(overlay, full, string.Format("PNG形式: {0} / {1}bit{2}",
                                    GetPngColorTypeName(colorType),
                                    bitDepth,
                                    interlace != 0 ? " / インタレース" : string.Empty), detailed);
                            }
                        }
                        else if (chunkType == "pHYs" && length >= 9)
                        {
                            byte[] data = reader.ReadBytes(length);
                            reader.ReadBytes(4);

                            if (detailed)
                            {
                                // pHYs holds big-endian pixels-per-unit for X and Y, then a unit
                                // byte. Only unit 1 (metres) is converted: for example, 2835 ×
                                // 0.0254 gives 72 dpi.
                                int unitX = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                                int unitY = (data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7];
                                byte unit = data[8];
                                if (unit == 1 && unitX > 0 && unitY > 0)
                                {
                                    double dpiX = unitX * 0.0254;
                                    double dpiY = unitY * 0.0254;
                                    AddLine(overlay, full, string.Format(CultureInfo.InvariantCulture, "解像度(DPI): {0:0.#} × {1:0.#} dpi", dpiX, dpiY), detailed);
                                }
                            }
                        }
                        else if (chunkType == "tEXt" && length > 0)
                        {
                            byte[] data = reader.ReadBytes(length);
                            reader.ReadBytes(4);

                            // tEXt data is keyword, a zero byte, then the text. A line is added
                            // only when the keyword is non-empty and at least one text byte
                            // follows. Newlines are replaced with spaces so each entry stays on
                            // one line.
                            int sepIdx = Array.IndexOf(data, (byte)0);
                            if (sepIdx > 0 && sepIdx + 1 < data.Length)
                            {
                                string key = Encoding.ASCII.GetString(data, 0, sepIdx);
                                string val = Encoding.UTF8.GetString(data, sepIdx + 1, data.Length - sepIdx - 1).Replace("\r\n", " ").Replace("\n", " ");
                                AddLine(overlay, full, key + ": " + val, detailed);
                            }
                        }
                        else if (chunkType == "zTXt" && length > 0 && detailed)
                        {
                            // Reached only in Detailed mode. In Normal mode a zTXt chunk falls
                            // through to the final branch and is skipped. The layout is keyword,
                            // zero byte, compression-method byte, then zlib data.
                            byte[] data = reader.ReadBytes(length);
                            reader.ReadBytes(4);

                            int sepIdx = Array.IndexOf(data, (byte)0);
                            if (sepIdx > 0 && sepIdx + 2 < data.Length)
                            {
                                string key = Encoding.ASCII.GetString(data, 0, sepIdx);
                                byte compMethod = data[sepIdx + 1];
                                if (compMethod == 0)
                                {
                                    string decompressed = DecompressZlibUtf8(data, sepIdx + 2, data.Length - (sepIdx + 2));
                                    if (!string.IsNullOrEmpty(decompressed))
                                    {
                                        AddLine(overlay, full, key + ": " + decompressed.Replace("\r\n", " ").Replace("\n", " "), detailed);
                                    }
                                }
                            }
                        }
                        else if (chunkType == "iTXt" && length > 0)
                        {
                            byte[] data = reader.ReadBytes(length);
                            reader.ReadBytes(4);

                            int sepIdx = Array.IndexOf(data, (byte)0);
                            // iTXt data is keyword, a zero byte, compression flag, compression
                            // method, language tag and a zero byte, translated keyword and a zero
                            // byte, then the text.
                            if (sepIdx > 0 && sepIdx + 5 < data.Length)
                            {
                                string key = Encoding.ASCII.GetString(data, 0, sepIdx);
                                byte compFlag = data[sepIdx + 1];
                                byte compMethod = data[sepIdx + 2];
                                int offset = sepIdx + 3;

                                int langSep = Array.IndexOf(data, (byte)0, offset);
                                if (langSep >= 0 && langSep + 1 < data.Length)
                                {
                                    int transSep = Array.IndexOf(data, (byte)0, langSep + 1);
                                    if (transSep >= 0 && transSep + 1 < data.Length)
                                    {
                                        int valOffset = transSep + 1;
                                        int valCount = data.Length - valOffset;

                                        string val = string.Empty;
                                        // Uncompressed text is shown in both modes. Compressed
                                        // text is inflated only in Detailed mode, so in Normal
                                        // mode it stays empty and no line is added.
                                        if (compFlag == 0)
                                        {
                                            val = Encoding.UTF8.GetString(data, valOffset, valCount);
                                        }
                                        else if (compFlag == 1 && compMethod == 0)
                                        {
                                            if (detailed)
                                                val = DecompressZlibUtf8(data, valOffset, valCount);
                                        }

                                        if (!string.IsNullOrEmpty(val))
                                        {
                                            AddLine(overlay, full, key + ": " + val.Replace("\r\n", " ").Replace("\n", " "), detailed);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // IEND ends the walk. In Normal mode so does the first IDAT, which
                            // means text chunks placed after the image data appear only in
                            // Detailed mode.
                            if (chunkType == "IEND" || (!detailed && chunkType == "IDAT"))
                                break;
                            stream.Seek(length + 4, SeekOrigin.Current);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Colour types not listed below are shown as "Type " followed by their number.
        /// </summary>
        private static string GetPngColorTypeName(byte colorType)
        {
            switch (colorType)
            {
                case 0: return "グレースケール";
                case 2: return "RGB";
                case 3: return "インデックスカラー";
                case 4: return "グレースケール+Alpha";
                case 6: return "RGBA";
                default: return "Type " + colorType;
            }
        }

        /// <summary>
        /// Inflates a zlib-wrapped buffer as UTF-8 text. It returns an empty string when there are
        /// 2 bytes or fewer, when the range exceeds the array, or when decompression fails.
        /// </summary>
        private static string DecompressZlibUtf8(byte[] data, int offset, int count)
        {
            if (data == null || count <= 2 || offset + count > data.Length) return string.Empty;
            try
            {
                // Skips the 2-byte zlib header because DeflateStream expects raw deflate data; the
                // trailing checksum is not read.
                using (MemoryStream ms = new MemoryStream(data, offset + 2, count - 2))
                using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                using (StreamReader sr = new StreamReader(ds, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Detailed mode only. After checking the 12-byte RIFF/WEBP header, it walks up to 64
        /// chunks and reports the codec type, VP8X feature flags and XMP fields.
        /// </summary>
        private static void ReadWebpMetadata(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            if (!detailed) return;
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    byte[] head = reader.ReadBytes(12);
                    if (head.Length < 12 || Encoding.ASCII.GetString(head, 0, 4) != "RIFF" ||
                        Encoding.ASCII.GetString(head, 8, 4) != "WEBP")
                        return;

                    int loops = 0;
                    while (stream.Position + 8 <= stream.Length && loops < 64)
                    {
                        loops++;
                        string tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
                        // RIFF chunk sizes are little-endian, which matches
                        // BinaryReader.ReadInt32.
                        int size = reader.ReadInt32();
                        if (size < 0 || stream.Position + size > stream.Length)
                            break;

                        if (tag == "VP8 ")
                        {
                            AddLine(overlay, full, "WebP形式: 非可逆 (Lossy VP8)", detailed);
                            // Chunks are padded to an even length, so an odd size skips one extra
                            // byte: a size of 13 advances 14.
                            stream.Seek(size + (size & 1), SeekOrigin.Current);
                        }
                        else if (tag == "VP8L")
                        {
                            AddLine(overlay, full, "WebP形式: 可逆 (Lossless VP8L)", detailed);
                            stream.Seek(size + (size & 1), SeekOrigin.Current);
                        }
                        else if (tag == "VP8X" && size >= 1)
                        {
                            // The first byte of VP8X holds the feature flags. After reading it,
                            // the seek below skips the remaining size − 1 bytes plus any pad byte.
                            byte flags = reader.ReadByte();
                            List<string> funcs = new List<string>();
                            if ((flags & 0x10) != 0) funcs.Add("透過");
                            if ((flags & 0x02) != 0) funcs.Add("アニメ");
                            if ((flags & 0x08) != 0) funcs.Add("EXIF");
                            if ((flags & 0x04) != 0) funcs.Add("XMP");
                            if ((flags & 0x20) != 0) funcs.Add("ICC");
                            if (funcs.Count > 0)
                                AddLine(overlay, full, "WebP機能: " + string.Join(" / ", funcs.ToArray()), detailed);

                            stream.Seek(size - 1 + (size & 1), SeekOrigin.Current);
                        }
                        else if (tag == "XMP " && size > 0 && size <= 524288)
                        {
                            // XMP chunks larger than 512 KiB fall through to the final branch and
                            // are skipped without parsing.
                            byte[] xmlBytes = reader.ReadBytes(size);
                            if ((size & 1) == 1 && stream.Position < stream.Length)
                                reader.ReadByte();

                            string str = Encoding.UTF8.GetString(xmlBytes);
                            ExtractXmpFields(str, overlay, full, detailed);
                        }
                        else
                        {
                            stream.Seek(size + (size & 1), SeekOrigin.Current);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Detailed mode only. It reports the GIF version signature, then skips the global colour
        /// table and scans up to 512 KiB of the remaining bytes as text for an XMP packet.
        /// </summary>
        private static void ReadGifMetadata(string filePath, List<string> overlay, StringBuilder full, bool detailed)
        {
            if (!detailed) return;
            try
            {
                using (Stream stream = OpenImageStream(filePath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The 13-byte header is the 6-byte signature followed by the logical screen
                    // descriptor, whose packed field is at offset 10.
                    byte[] head = reader.ReadBytes(13);
                    if (head.Length < 13) return;

                    string sig = Encoding.ASCII.GetString(head, 0, 6);
                    if (sig != "GIF87a" && sig != "GIF89a") return;

                    AddLine(overlay, full, "GIF仕様: " + sig, detailed);

                    byte packed = head[10];
                    if ((packed & 0x80) != 0)
                    {
                        // When the top bit of the packed field is set, the table holds 2^(N+1) RGB
                        // entries, where N is its low three bits. For example, N = 7 gives 3 × 256
                        // = 768 bytes.
                        int gctSize = 3 * (1 << ((packed & 0x07) + 1));
                        stream.Seek(gctSize, SeekOrigin.Current);
                    }

                    long readLimit = Math.Min(stream.Length - stream.Position, 524288);
                    if (readLimit > 0)
                    {
                        byte[] buf = reader.ReadBytes((int)readLimit);
                        string str = Encoding.UTF8.GetString(buf);
                        ExtractXmpFields(str, overlay, full, detailed);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decodes a text tag as UTF-8 and strips trailing zero bytes and surrounding whitespace. A
        /// missing tag gives an empty string.
        /// </summary>
        private static string GetAsciiProp(Dictionary<int, PropertyItem> map, int id)
        {
            PropertyItem pi;
            if (!map.TryGetValue(id, out pi) || pi.Value == null)
                return string.Empty;

            string text = Encoding.UTF8.GetString(pi.Value);
            return text.TrimEnd('\0').Trim();
        }

        /// <summary>
        /// Formats the first two bytes as an unsigned 16-bit value with BitConverter, so the byte
        /// order follows the machine's. A tag shorter than two bytes gives an empty string.
        /// </summary>
        private static string GetShortText(Dictionary<int, PropertyItem> map, int id, string format)
        {
            PropertyItem pi;
            if (!map.TryGetValue(id, out pi) || pi.Value == null || pi.Value.Length < 2)
                return string.Empty;

            ushort val = BitConverter.ToUInt16(pi.Value, 0);
            return string.Format(CultureInfo.InvariantCulture, format, val);
        }

        /// <summary>
        /// Reads an unsigned numerator and denominator from the first 8 bytes. A zero denominator
        /// gives an empty string. For example, 28/10 with "F{0:0.#}" gives "F2.8".
        /// </summary>
        private static string GetRationalText(Dictionary<int, PropertyItem> map, int id, string format)
        {
            PropertyItem pi;
            if (!map.TryGetValue(id, out pi) || pi.Value == null || pi.Value.Length < 8)
                return string.Empty;

            uint num = BitConverter.ToUInt32(pi.Value, 0);
            uint den = BitConverter.ToUInt32(pi.Value, 4);
            if (den == 0)
                return string.Empty;

            double val = (double)num / den;
            return string.Format(CultureInfo.InvariantCulture, format, val);
        }

        /// <summary>
        /// Same as GetRationalText but signed. The three-part format gives an explicit sign: −2/3
        /// shows as "-0.7", and exactly zero as "0".
        /// </summary>
        private static string GetSignedRationalText(Dictionary<int, PropertyItem> map, int id, string format)
        {
            PropertyItem pi;
            if (!map.TryGetValue(id, out pi) || pi.Value == null || pi.Value.Length < 8)
                return string.Empty;

            int num = BitConverter.ToInt32(pi.Value, 0);
            int den = BitConverter.ToInt32(pi.Value, 4);
            if (den == 0)
                return string.Empty;

            double val = (double)num / den;
            return string.Format(CultureInfo.InvariantCulture, format, val);
        }

        /// <summary>
        /// Times shorter than a second are shown as a reciprocal: 1/250 gives "1/250s" and 2/3
        /// gives "1/1.5s". Longer times are shown in seconds: 10/4 gives "2.5s". A zero numerator
        /// or denominator gives an empty string.
        /// </summary>
        private static string GetExposureTimeText(Dictionary<int, PropertyItem> map, int id)
        {
            PropertyItem pi;
            if (!map.TryGetValue(id, out pi) || pi.Value == null || pi.Value.Length < 8)
                return string.Empty;

            uint num = BitConverter.ToUInt32(pi.Value, 0);
            uint den = BitConverter.ToUInt32(pi.Value, 4);
            if (den == 0 || num == 0)
                return string.Empty;

            if (num < den)
            {
                double denominator = (double)den / num;
                return string.Format(CultureInfo.InvariantCulture, "1/{0:0.#}s", denominator);
            }
            else
            {
                double val = (double)num / den;
                return string.Format(CultureInfo.InvariantCulture, "{0:0.##}s", val);
            }
        }

        /// <summary>
        /// A value of 0 is shown as automatic, and any other value as manual.
        /// </summary>
        private static string GetWhiteBalanceText(Dictionary<int, PropertyItem> map)
        {
            PropertyItem pi;
            if (!map.TryGetValue(0xA403, out pi) || pi.Value == null || pi.Value.Length < 2)
                return string.Empty;

            ushort val = BitConverter.ToUInt16(pi.Value, 0);
            if (val == 0) return "自動";
            return "マニュアル";
        }

        /// <summary>
        /// Only values 1 to 6 are named. Any other value returns an empty string, so no line is
        /// shown.
        /// </summary>
        private static string GetMeteringModeText(Dictionary<int, PropertyItem> map)
        {
            PropertyItem pi;
            if (!map.TryGetValue(0x9207, out pi) || pi.Value == null || pi.Value.Length < 2)
                return string.Empty;

            ushort val = BitConverter.ToUInt16(pi.Value, 0);
            switch (val)
            {
                case 1: return "平均";
                case 2: return "中央部重点";
                case 3: return "スポット";
                case 4: return "マルチスポット";
                case 5: return "分割測光";
                case 6: return "部分測光";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Only the lowest bit is tested: 0 means the flash did not fire, and 1 means it fired.
        /// </summary>
        private static string GetFlashText(Dictionary<int, PropertyItem> map)
        {
            PropertyItem pi;
            if (!map.TryGetValue(0x9209, out pi) || pi.Value == null || pi.Value.Length < 2)
                return string.Empty;

            ushort val = BitConverter.ToUInt16(pi.Value, 0);
            if ((val & 0x01) == 0) return "発光なし";
            return "発光";
        }

        /// <summary>
        /// Only 1 and 0xFFFF are named. Other values give an empty string.
        /// </summary>
        private static string GetColorSpaceText(Dictionary<int, PropertyItem> map)
        {
            PropertyItem pi;
            if (!map.TryGetValue(0xA001, out pi) || pi.Value == null || pi.Value.Length < 2)
                return string.Empty;

            ushort val = BitConverter.ToUInt16(pi.Value, 0);
            if (val == 1) return "sRGB";
            if (val == 0xFFFF) return "Uncalibrated";
            return string.Empty;
        }

        /// <summary>
        /// Both latitude and longitude must be readable, or no GPS line is produced. They are
        /// printed with six decimals, separated by ", ".
        /// </summary>
        private static string GetGpsText(Dictionary<int, PropertyItem> map)
        {
            double lat, lon;
            if (!TryReadGpsCoord(map, 0x01, 0x02, "S", out lat)) return string.Empty;
            if (!TryReadGpsCoord(map, 0x03, 0x04, "W", out lon)) return string.Empty;

            return string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", lat, lon);
        }

        /// <summary>
        /// Needs the reference tag and a value of at least 24 bytes holding three unsigned
        /// rationals: degrees, minutes and seconds. The result is negated when the reference text
        /// equals negRef, ignoring case.
        /// </summary>
        private static bool TryReadGpsCoord(Dictionary<int, PropertyItem> map, int refId, int valId, string negRef, out double coord)
        {
            coord = 0;
            PropertyItem refItem, valItem;
            if (!map.TryGetValue(refId, out refItem) || !map.TryGetValue(valId, out valItem) ||
                refItem.Value == null || valItem.Value == null || valItem.Value.Length < 24)
                return false;

            double deg = ReadRationalAt(valItem.Value, 0);
            double min = ReadRationalAt(valItem.Value, 8);
            double sec = ReadRationalAt(valItem.Value, 16);

            // For example, 35°, 30′ and 36″ give 35 + 0.5 + 0.01 = 35.51.
            coord = deg + (min / 60.0) + (sec / 3600.0);
            string refStr = Encoding.ASCII.GetString(refItem.Value).TrimEnd('\0').Trim();
            if (string.Equals(refStr, negRef, StringComparison.OrdinalIgnoreCase))
                coord = -coord;

            return true;
        }

        /// <summary>
        /// A zero denominator gives 0 for that component instead of failing.
        /// </summary>
        private static double ReadRationalAt(byte[] buf, int offset)
        {
            uint num = BitConverter.ToUInt32(buf, offset);
            uint den = BitConverter.ToUInt32(buf, offset + 4);
            return den == 0 ? 0 : (double)num / den;
        }
    }
}

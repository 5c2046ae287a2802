/*
 * Saves BookmarkCollectionData as indented UTF-8 JSON, using the same two locations as the
 * settings store: bookmarks.json beside the executable, then the Miruka folder under
 * ApplicationData. Load prefers an existing primary file, then the fallback. It answers a missing,
 * empty or corrupt file with an empty collection. Save builds the bytes once, writes them to the
 * primary path, and moves to the fallback only if that write throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using Miruka.Models;

namespace Miruka.Services
{
    /// <summary>ブックマークの読み書きを行うストア。</summary>
    public class BookmarkStore
    {
        private const string FileName = "bookmarks.json";

        private readonly string _primaryPath;
        private readonly string _fallbackPath;

        /// <summary>
        /// The default paths use the same two folders as AppSettingsStore.
        /// </summary>
        public BookmarkStore()
            : this(
                  Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName),
                  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miruka", FileName))
        {
        }

        public BookmarkStore(string primaryPath, string fallbackPath)
        {
            _primaryPath = primaryPath;
            _fallbackPath = fallbackPath;
        }

        public BookmarkCollectionData Load()
        {
            string loadPath = ResolveLoadPath();
            if (string.IsNullOrEmpty(loadPath) || !File.Exists(loadPath))
                return new BookmarkCollectionData();

            try
            {
                byte[] bytes = File.ReadAllBytes(loadPath);
                // A zero-length file is treated as having no bookmarks rather than being passed to
                // the serializer.
                if (bytes.Length == 0) return new BookmarkCollectionData();
                var serializer = new DataContractJsonSerializer(typeof(BookmarkCollectionData));
                using (var ms = new MemoryStream(bytes))
                {
                    var loaded = serializer.ReadObject(ms) as BookmarkCollectionData;
                    if (loaded != null)
                    {
                        // Ensures that callers always receive a non-null list from a successful
                        // load.
                        if (loaded.Bookmarks == null)
                            loaded.Bookmarks = new List<BookmarkItem>();
                        return loaded;
                    }
                }
            }
            catch { }

            // Reached when the file could not be read or parsed, or held something other than the
            // collection; any such error gives an empty collection and is not reported.
            return new BookmarkCollectionData();
        }

        public void Save(BookmarkCollectionData data)
        {
            if (data == null) return;

            var serializer = new DataContractJsonSerializer(typeof(BookmarkCollectionData));
            byte[] formattedBytes;
            using (var ms = new MemoryStream())
            {
                // Two-space indentation keeps the file readable. The writer closes the
                // MemoryStream, yet ToArray below still works on a closed MemoryStream.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
                {
                    serializer.WriteObject(writer, data);
                    writer.Flush();
                }
                formattedBytes = ms.ToArray();
            }

            // A false result from the fallback write is dropped, so a Save where both paths fail
            // leaves no trace.
            if (TryWriteAllBytes(_primaryPath, formattedBytes)) return;
            TryWriteAllBytes(_fallbackPath, formattedBytes);
        }

        private string ResolveLoadPath()
        {
            if (!string.IsNullOrEmpty(_primaryPath) && File.Exists(_primaryPath)) return _primaryPath;
            if (!string.IsNullOrEmpty(_fallbackPath) && File.Exists(_fallbackPath)) return _fallbackPath;
            // Returning the primary path when neither file exists lets Load take its missing-file
            // branch and return an empty collection.
            return _primaryPath;
        }

        private static bool TryWriteAllBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrEmpty(path)) return false;

            try
            {
                string directory = Path.GetDirectoryName(path);
                // Missing parent folders are created before writing. Any exception, such as access
                // being denied, turns into false, so Save can try the other path.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                File.WriteAllBytes(path, bytes);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

/*
 * Reads and writes AppSettings as indented UTF-8 JSON. It tries a file beside the executable first
 * and a per-user copy under the ApplicationData folder second. Load uses whichever of the two
 * exists, preferring the primary, and returns fresh defaults for a missing, empty or unreadable
 * file. Save serializes once and writes to the primary path, and it uses the second path only when
 * that write fails. No exception ever escapes either method.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using Miruka.Models;

namespace Miruka.Services
{
    /// <summary>
    /// アプリケーション設定を JSON 形式で読み書きします。
    /// </summary>
    public class AppSettingsStore
    {
        private const string FileName = "settings.json";

        private readonly string _primaryPath;
        private readonly string _fallbackPath;

        public AppSettingsStore()
            : this(
                  Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName),
                  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miruka", FileName))
        {
        }

        /// <summary>
        /// Either path may be null or empty, because ResolveLoadPath and TryWriteAllBytes both skip
        /// such a path.
        /// </summary>
        public AppSettingsStore(string primaryPath, string fallbackPath)
        {
            _primaryPath = primaryPath;
            _fallbackPath = fallbackPath;
        }

        public AppSettings Load()
        {
            string loadPath = ResolveLoadPath();
            if (string.IsNullOrEmpty(loadPath) || !File.Exists(loadPath))
                return new AppSettings();

            try
            {
                byte[] bytes = File.ReadAllBytes(loadPath);
                // A zero-length file is answered with defaults instead of being handed to the
                // serializer.
                if (bytes.Length == 0) return new AppSettings();
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                using (var ms = new MemoryStream(bytes))
                {
                    var loaded = serializer.ReadObject(ms) as AppSettings;
                    if (loaded != null) return loaded;
                }
            }
            catch { }

            // Reached after any read or parse error, or when the data is not an AppSettings; the
            // failure is not reported.
            return new AppSettings();
        }

        public void Save(AppSettings settings)
        {
            if (settings == null) return;

            var serializer = new DataContractJsonSerializer(typeof(AppSettings));
            byte[] formattedBytes;
            using (var ms = new MemoryStream())
            {
                // The writer owns the stream and closes it, but MemoryStream.ToArray still returns
                // the written bytes after the stream is closed. The Flush before disposal makes
                // sure the indented output is complete.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
                {
                    serializer.WriteObject(writer, settings);
                    writer.Flush();
                }
                formattedBytes = ms.ToArray();
            }

            // The fallback is written only when the primary write fails, e.g. when the program
            // folder cannot be written; the result of the fallback write is ignored.
            if (TryWriteAllBytes(_primaryPath, formattedBytes)) return;
            TryWriteAllBytes(_fallbackPath, formattedBytes);
        }

        private string ResolveLoadPath()
        {
            if (!string.IsNullOrEmpty(_primaryPath) && File.Exists(_primaryPath)) return _primaryPath;
            if (!string.IsNullOrEmpty(_fallbackPath) && File.Exists(_fallbackPath)) return _fallbackPath;
            // When neither file exists the primary path is returned, and Load then finds it
            // missing and returns defaults.
            return _primaryPath;
        }

        private static bool TryWriteAllBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrEmpty(path)) return false;

            try
            {
                string directory = Path.GetDirectoryName(path);
                // Creates any missing parent folder first, so the first save under ApplicationData
                // can succeed.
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

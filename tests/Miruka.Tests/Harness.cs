/*
 * Gives the job tests their shared support. Gui queues every test body onto one background STA
 * thread and rethrows any failure on the calling thread. Priv reaches private fields, properties
 * and methods by reflection, and Viewer wraps a shown MainForm with shortcuts built on Priv. Files
 * makes temporary folders, PNG images and ZIP archives, and removes the saved files beside the
 * test assembly. Gui.Pump, Gui.WaitFor and Viewer's members process messages on the current
 * thread, so they belong inside a Gui.Run action. The assembly attribute turns off parallel runs,
 * so tests never use that thread or those files at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Miruka.Forms;
using SkiaSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Miruka.Tests
{
    /// <summary>Runs every window of the tests on one STA thread, as the program has one UI thread.</summary>
    internal static class Gui
    {
        /// <summary>
        /// Queue of pending actions. Only the thread started in the static constructor takes from
        /// it, so actions run one at a time in the order they were added.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Gui()
        {
            // GetConsumingEnumerable blocks while the queue is empty, and nothing completes the
            // collection, so the loop lasts for the whole run. IsBackground lets the process exit
            // anyway.
            Thread thread = new Thread(() => { foreach (Action a in Work.GetConsumingEnumerable()) a(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Blocks the caller until the action has finished on the UI thread. Calling Run from
        /// inside an action would wait on the very thread that has to run the inner action, so
        /// actions must not nest.
        /// </summary>
        public static void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                // The catch keeps an exception from ending the UI thread. The finally block sets
                // the event even when the action throws, so the wait below returns.
                Work.Add(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            // Priv.Call invokes by reflection, which wraps the called method's exception in
            // TargetInvocationException. One layer is removed so the method's own exception
            // reaches the test runner.
            if (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
            // Capture keeps the original stack trace when rethrowing on the test thread.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Pump(int ms = 200)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); }
        }

        /// <summary>
        /// Checks the condition before each pump, so it returns true at once when the condition
        /// already holds. After ms milliseconds it returns false instead of throwing, and the tests
        /// assert on that result.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }

    /// <summary>Reads and calls private members, as the program's own events would.</summary>
    internal static class Priv
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so one lookup finds any of
        /// them.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// The target can be a Type for static members, in which case null is passed as the
        /// instance. The loop climbs base types because GetField on a derived type does not return
        /// a private field declared on its base. At each level a field wins over a property of the
        /// same name.
        /// </summary>
        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Flags);
                if (field != null) return (T)field.GetValue(target is Type ? null : target);
                PropertyInfo prop = type.GetProperty(name, Flags);
                if (prop != null) return (T)prop.GetValue(target is Type ? null : target);
            }
            throw new MissingMemberException(name);
        }

        /// <summary>
        /// Looks only at the runtime type, with no base-class walk. A missing field gives null and
        /// then a NullReferenceException.
        /// </summary>
        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Flags).SetValue(target, value);
        }

        /// <summary>
        /// Picks the first method with the given name and parameter count, without comparing
        /// parameter types, and climbs base types the same way as Get.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            for (; type != null; type = type.BaseType)
            {
                foreach (MethodInfo m in type.GetMethods(Flags))
                {
                    if (m.Name == name && m.GetParameters().Length == args.Length)
                        return m.Invoke(target is Type ? null : target, args);
                }
            }
            throw new MissingMethodException(name);
        }
    }

    /// <summary>A MainForm shown as the program shows it, with settings and bookmarks kept beside the test assembly.</summary>
    internal sealed class Viewer : IDisposable
    {
        public readonly MainForm Form;

        public Viewer(string startupPath = null, Miruka.Services.SingleInstanceService instance = null)
        {
            // The tests pass no path for bookmark mode and a file or folder path for standalone
            // mode. The instance argument is the single-instance service that a second launch
            // talks to.
            Form = new MainForm(startupPath, instance);
            Form.Show();
            // Gives the form 100 ms of message processing so its startup handling has run before a
            // test looks at it.
            Gui.Pump(100);
        }

        public T Get<T>(string name) { return Priv.Get<T>(Form, name); }
        public object Call(string name, params object[] args) { return Priv.Call(Form, name, args); }
        /// <summary>
        /// Reads a member of the form's private _canvas object, one level below the form.
        /// </summary>
        public object Canvas(string name) { return Priv.Get<object>(Get<object>("_canvas"), name); }
        /// <summary>
        /// Zero-based, so page 2 of 2 reads 1.
        /// </summary>
        public int Page { get { return Get<int>("_currentPageIndex"); } }

        /// <summary>Waits until the shown page has decoded.</summary>
        public bool WaitForPage() { return Gui.WaitFor(() => Get<object>("_currentDocument") != null); }

        public bool Key(Keys keys)
        {
            // Calls the form's ProcessCmdKey with an empty Message, so only the key data carries
            // the keystroke.
            return (bool)Call("ProcessCmdKey", new Message(), keys);
        }

        public void Drop(params string[] paths)
        {
            DataObject data = new DataObject(DataFormats.FileDrop, paths);
            // Calls OnDragDrop directly with a FileDrop payload at point 0,0, which skips any
            // drag-enter handling.
            Call("OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        public void Dispose()
        {
            Form.Close();
            // A shown form disposes itself on Close. The wait allows up to 2 s for that, and the
            // Dispose call after it covers a form that has not finished.
            Gui.WaitFor(() => Form.IsDisposed, 2000);
            Form.Dispose();
        }
    }

    internal static class Files
    {
        public static string Beside(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }

        /// <summary>Removes settings.json and bookmarks.json so each test starts as a first launch.</summary>
        public static void FreshStart()
        {
            // File.Delete does not throw for an absent file, so the first run needs no existence
            // check.
            File.Delete(Beside("settings.json"));
            File.Delete(Beside("bookmarks.json"));
        }

        public static string NewDir(params string[] parts)
        {
            // A fresh GUID folder under the temp path keeps tests apart, and the parts become
            // nested subfolders. For example, NewDir("A") ends in <guid>\A, so titles and
            // bookmarks show A as the folder name.
            string dir = Path.Combine(Path.GetTempPath(), "miruka-tests", Guid.NewGuid().ToString("N"));
            foreach (string p in parts) dir = Path.Combine(dir, p);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static byte[] Png(int width, int height, SKColor color)
        {
            // Fills the whole bitmap with one colour and encodes it as PNG bytes.
            using (SKBitmap bmp = new SKBitmap(width, height))
            {
                bmp.Erase(color);
                using (SKImage img = SKImage.FromBitmap(bmp))
                using (SKData data = img.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return data.ToArray();
                }
            }
        }

        public static string Image(string dir, string name, int width = 30, int height = 20)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, Png(width, height, SKColors.Orange));
            return path;
        }

        /// <summary>
        /// Returns the folder rather than the files, so the result can go straight into Bookmark or
        /// a drop.
        /// </summary>
        public static string Images(string dir, params string[] names)
        {
            foreach (string n in names) Image(dir, n);
            return dir;
        }

        public static string Zip(string path, params string[] entries)
        {
            using (FileStream fs = File.Create(path))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create, false, Encoding.GetEncoding(932)))
            {
                foreach (string e in entries)
                {
                    using (Stream s = zip.CreateEntry(e).Open())
                    {
                        // Every entry gets the same teal PNG bytes whatever its name, so only an
                        // entry's extension tells it apart.
                        byte[] png = Png(30, 20, SKColors.Teal);
                        s.Write(png, 0, png.Length);
                    }
                }
            }
            return path;
        }

        public static string Data(string name) { return Beside(Path.Combine("Data", name)); }
    }
}

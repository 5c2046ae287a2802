/*
 * Lets the application run as one copy per mode. The first process to create the named mutex
 * becomes primary and runs a named-pipe server, while later launches send it a short UTF-8
 * message. Normal and standalone modes use separate mutex and pipe names, so one mode does not
 * block the other. A message is either ACTIVATE or OPEN| followed by a path. The server reads
 * until the client closes the pipe, then raises the matching event on its own background thread.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.IO.Pipes;

namespace Miruka.Services
{
    public sealed class SingleInstanceService : IDisposable
    {
        /// <summary>
        /// The Local\ prefix limits the mutex to the current Windows session.
        /// </summary>
        private const string NormalMutexName   = @"Local\Miruka_Normal_SingleInstance_Mutex";
        private const string StandaloneMutexName = @"Local\Miruka_Standalone_SingleInstance_Mutex";
        private const string NormalPipeName    = "Miruka_Normal_SingleInstance_Pipe";
        private const string StandalonePipeName  = "Miruka_Standalone_SingleInstance_Pipe";

        private readonly string _pipeName;
        private readonly Mutex _mutex;
        private readonly bool _isPrimary;
        private Thread _serverThread;
        private volatile bool _disposed;

        public event EventHandler ActivateRequested;
        public event EventHandler<string> OpenPathRequested;

        public SingleInstanceService(bool isStandaloneMode)
        {
            string mutexName = isStandaloneMode ? StandaloneMutexName : NormalMutexName;
            _pipeName  = isStandaloneMode ? StandalonePipeName  : NormalPipeName;
            bool createdNew;
            // The mutex is created or opened but never taken; createdNew alone decides who is
            // primary. Holding the handle keeps the name alive for later launches.
            _mutex = new Mutex(false, mutexName, out createdNew);
            // Under Mono a named mutex is seen only inside its own process, so a primary already
            // listening on the pipe makes this launch secondary too.
            _isPrimary = createdNew && !PrimaryIsListening();
        }

        private bool PrimaryIsListening()
        {
            try
            {
                using (NamedPipeClientStream probe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    probe.Connect(100);
                }
                // The primary opens a fresh pipe after each connection; waiting for it keeps the
                // message that follows from reaching the pipe it is closing.
                Thread.Sleep(200);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool IsPrimary { get { return _isPrimary; } }

        public void StartServer()
        {
            // Starts at most once, and only in the primary.
            if (!_isPrimary || _disposed || _serverThread != null) return;
            _serverThread = new Thread(ServerLoop);
            _serverThread.IsBackground = true;
            _serverThread.Name = "MirukaSingleInstancePipeServer";
            _serverThread.Start();
        }

        public bool NotifyPrimary(string openPath)
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    // Waits up to 1500 ms for the primary's server. Any failure, including no
                    // primary listening, returns false.
                    client.Connect(1500);
                    // No terminator is sent: disposing the client closes the pipe, and that ends
                    // the server's read loop.
                    string message = string.IsNullOrEmpty(openPath) ? "ACTIVATE" : ("OPEN|" + openPath);
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    client.Write(data, 0, data.Length);
                    client.Flush();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private void ServerLoop()
        {
            while (!_disposed)
            {
                try
                {
                    // A limit of one server instance means connections are handled one after
                    // another, with a fresh pipe for each.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        server.WaitForConnection();
                        if (_disposed) break;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            byte[] buffer = new byte[1024];
                            int n;
                            // Read returns 0 once the client has closed its end.
                            while ((n = server.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                ms.Write(buffer, 0, n);
                            }
                            string msg = Encoding.UTF8.GetString(ms.ToArray()).Trim();
                            if (!string.IsNullOrEmpty(msg))
                            {
                                DispatchMessage(msg);
                            }
                        }
                    }
                }
                catch
                {
                    if (_disposed) break;
                    // After an error such as a broken pipe, the loop waits briefly and then
                    // creates a new pipe.
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Unknown messages are ignored. Handlers run on the pipe server thread, so UI code must
        /// marshal back to its own thread.
        /// </summary>
        private void DispatchMessage(string msg)
        {
            if (msg.StartsWith("OPEN|", StringComparison.Ordinal))
            {
                // 5 is the length of "OPEN|", so the rest of the message is the path.
                string path = msg.Substring(5);
                EventHandler<string> handler = OpenPathRequested;
                if (handler != null) handler(this, path);
                return;
            }

            if (string.Equals(msg, "ACTIVATE", StringComparison.Ordinal))
            {
                EventHandler handler = ActivateRequested;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The server thread is usually blocked in WaitForConnection. Connecting a throwaway client
        /// with a 50 ms timeout wakes it, so it sees _disposed and leaves the loop.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_serverThread != null)
            {
                try
                {
                    using (NamedPipeClientStream c = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                    {
                        c.Connect(50);
                    }
                }
                catch { }
            }

            if (_mutex != null)
            {
                // Closing the handle lets the name go away once no process holds it, so a later
                // launch can become primary.
                try { _mutex.Close(); } catch { }
            }
        }
    }
}

/*
 * Keeps one send window per Windows user and session. The first process started with paths opens
 * SendForm and listens on a named pipe; later processes write their paths to that pipe, one per
 * line, and exit. A named mutex created in Run decides which role a process takes and is held
 * while the window runs. The listener starts from the form's Shown event and is disposed when
 * Application.Run returns. It hands received paths to SendForm.AppendFiles on the UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileRelay.Client.Forms;

namespace FileRelay.Client.Services
{
    public static class SendInstance
    {
        // Nom unique par utilisateur Windows (namespace Local\ → session, pas machine).
        private static readonly string MutexName = @"Local\FileRelay.Sender." + Environment.UserName;
        /// <summary>
        /// Built from the same user name as the mutex, so a second process reaches the pipe of its
        /// own user's first instance.
        /// </summary>
        private static readonly string PipeName = "FileRelay.Sender." + Environment.UserName;

        public static int Run(string[] initialFiles)
        {
            bool firstInstance;

            // firstInstance is true only for the process that created the mutex. Keeping the mutex
            // in a using for the whole method holds the name until the window closes.
            using (var mutex = new Mutex(false, MutexName, out firstInstance))
            {
                // If handing the paths over fails, this process opens its own window with them
                // instead of dropping them.
                if (!firstInstance && TrySendToExisting(initialFiles))
                {
                    return 0;
                }

                var form = new SendForm(initialFiles);
                using (var listener = new IncomingFilesListener(form))
                {
                    // The pipe opens once the window is shown, so no path arrives before its handle.
                    form.Shown += (s, e) => listener.Start();
                    Application.Run(form);
                }

                return 0;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to send or all paths were written. A connection not
        /// made within 5000 ms, or any pipe error, returns false.
        /// </summary>
        private static bool TrySendToExisting(string[] files)
        {
            if (files == null || files.Length == 0)
            {
                return true;
            }

            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client) { AutoFlush = true })
                    {
                        foreach (var path in files)
                        {
                            writer.WriteLine(path);
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the pipe server loop on a pool thread and ties its lifetime to Dispose through a
        /// cancellation token.
        /// </summary>
        private sealed class IncomingFilesListener : IDisposable
        {
            private readonly SendForm _form;
            private Task _loopTask;
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();

            public IncomingFilesListener(SendForm form)
            {
                _form = form;
            }

            public void Start()
            {
                _loopTask = Task.Run(() => RunLoopAsync(_cts.Token));
            }

            private async Task RunLoopAsync(CancellationToken ct)
            {
                while (!ct.IsCancellationRequested)
                {
                    NamedPipeServerStream server = null;
                    try
                    {
                        // The pipe allows one server instance at a time, and a new one is created
                        // for each connection after the previous one closes. A sender that arrives
                        // meanwhile waits inside its 5-second connect.
                        server = new NamedPipeServerStream(
                            PipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);

                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                        var paths = new System.Collections.Generic.List<string>();
                        using (var reader = new StreamReader(server))
                        {
                            string line;
                            // Reads until the client closes its end. Blank lines are skipped and
                            // the rest are trimmed, so "  C:\a.txt " arrives as "C:\a.txt".
                            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                            {
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    paths.Add(line.Trim());
                                }
                            }
                        }
                        // The reader has already disposed the pipe stream.
                        server = null;

                        if (paths.Count == 0)
                        {
                            continue;
                        }

                        // Paths arriving after the window closes are dropped.
                        if (_form.IsHandleCreated && !_form.IsDisposed)
                        {
                            try
                            {
                                // BeginInvoke runs AppendFiles on the UI thread without blocking
                                // the listener. The two catches cover the form being torn down
                                // between the check and the call.
                                _form.BeginInvoke(new Action(() => _form.AppendFiles(paths.ToArray())));
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from Dispose ends the loop; any other exception goes round
                        // to create a new pipe.
                        break;
                    }
                    catch (Exception)
                    {
                        // retry loop without adding files
                    }
                    finally
                    {
                        if (server != null)
                        {
                            server.Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Cancels the loop and waits up to 200 ms for it to stop. Errors from waiting are
            /// ignored, so the loop's exceptions are not rethrown here.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    _cts.Cancel();
                }
                catch
                {
                }

                try
                {
                    if (_loopTask != null)
                    {
                        _loopTask.Wait(200);
                    }
                }
                catch
                {
                }

                _cts.Dispose();
            }
        }
    }
}

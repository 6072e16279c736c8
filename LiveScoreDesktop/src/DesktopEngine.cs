/*
 * Runs a bundled Node.js script as a child process and hands out the loopback HTTP address it
 * announces. AddressAsync starts a process under the lock when there is none, it has exited, or
 * its readiness task faulted. It then waits up to eight seconds for a stdout line "DESKTOP_READY
 * <port>". The process receives a random token, a data directory and port 0 through environment
 * variables. StopProcess cancels the pending readiness task, closes stdin, waits briefly and kills
 * if needed. Dispose stops it for good, and later AddressAsync calls throw
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LiveScoreDesktop
{
    internal sealed class DesktopEngine : IDisposable
    {
        private readonly string directory;
        private readonly string store;
        /// <summary>
        /// Guards process, ready and disposed; StartProcess and StopProcess expect the caller to
        /// hold it.
        /// </summary>
        private readonly object gate = new object();
        private Process process;
        private TaskCompletionSource<Uri> ready;
        private bool disposed;
        /// <summary>
        /// 32 random bytes from the cryptographic generator, base64 encoded to 44 characters, fixed
        /// for the life of this object and passed to every process it starts.
        /// </summary>
        public readonly string Token;

        public DesktopEngine(string dataPath)
        {
            directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
            store = Path.Combine(dataPath, "engine");
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] secret = new byte[32];
                random.GetBytes(secret);
                Token = Convert.ToBase64String(secret);
            }
        }

        public async Task<Uri> AddressAsync(CancellationToken cancellation)
        {
            Task<Uri> pending;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("DesktopEngine");
                // ready is only read when process is set, because both are assigned together after
                // a successful start.
                if (process == null || process.HasExited || ready.Task.IsFaulted)
                {
                    StopProcess();
                    StartProcess();
                }
                pending = ready.Task;
            }
            // The delay also observes the token, so cancellation ends the wait early.
            Task winner = await Task.WhenAny(pending, Task.Delay(
                TimeSpan.FromSeconds(8), cancellation)).ConfigureAwait(false);
            if (winner != pending)
            {
                // A cancelled wait surfaces as OperationCanceledException; only a real timeout
                // goes on to stop the process.
                cancellation.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // Stops the process only if no other caller has restarted it meanwhile, that
                    // is, the same readiness task is still pending.
                    if (ready != null && ready.Task == pending && !ready.Task.IsCompleted)
                        StopProcess();
                }
                throw new TimeoutException("Локальный модуль не запустился.");
            }
            return await pending.ConfigureAwait(false);
        }

        private void StartProcess()
        {
            Directory.CreateDirectory(store);
            string node = Path.Combine(directory, "node.exe");
            string cli = Path.Combine(directory, "work", "live-score-reserve.mjs");
            if (!File.Exists(node) || !File.Exists(cli))
                throw new FileNotFoundException("Локальный модуль отсутствует. Установите приложение из установщика.");
            ProcessStartInfo start = new ProcessStartInfo(node, "\"" + cli + "\"");
            start.WorkingDirectory = directory;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.EnvironmentVariables.Remove("NODE_OPTIONS");
            start.EnvironmentVariables.Remove("NODE_PATH");
            start.EnvironmentVariables["LIVE_SCORE_DESKTOP"] = "1";
            start.EnvironmentVariables["LIVE_SCORE_DESKTOP_TOKEN"] = Token;
            start.EnvironmentVariables["LIVE_SCORE_DATA_DIR"] = store;
            start.EnvironmentVariables["LIVE_SCORE_PORT"] = "0";
            // RunContinuationsAsynchronously keeps awaiting code off the process event threads
            // that complete this task.
            TaskCompletionSource<Uri> result = new TaskCompletionSource<Uri>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Process created = new Process();
            created.StartInfo = start;
            created.EnableRaisingEvents = true;
            created.OutputDataReceived += delegate (object sender, DataReceivedEventArgs args)
            {
                if (args.Data == null || !args.Data.StartsWith("DESKTOP_READY ", StringComparison.Ordinal)) return;
                int port;
                if (int.TryParse(args.Data.Substring("DESKTOP_READY ".Length),
                        NumberStyles.None, CultureInfo.InvariantCulture, out port)
                    && port > 0 && port <= 65535)
                    result.TrySetResult(new Uri("http://127.0.0.1:" + port + "/"));
            };
            created.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs args)
            {
                if (string.IsNullOrWhiteSpace(args.Data)) return;
            };
            created.Exited += delegate (object sender, EventArgs args)
            {
                // An exit before a port is announced faults the task, which makes the next
                // AddressAsync start a new process. After a result it changes nothing.
                result.TrySetException(new IOException("Локальный модуль остановился."));
            };
            try
            {
                if (!created.Start()) throw new IOException("Не удалось запустить локальный модуль.");
                created.BeginOutputReadLine();
                created.BeginErrorReadLine();
                // Fields are set only after a successful start, so a failure leaves no process and
                // the next call tries again.
                ready = result;
                process = created;
            }
            catch
            {
                created.Dispose();
                throw;
            }
        }

        private void StopProcess()
        {
            Process old = process;
            if (old == null) return;
            process = null;
            // Awaiters of the old readiness task see cancellation instead of waiting out the
            // timeout.
            ready.TrySetCanceled();
            try
            {
                if (!old.HasExited)
                {
                    // Closing stdin comes first; the process then gets 1400 ms to exit on its own
                    // before Kill.
                    old.StandardInput.Close();
                    if (!old.WaitForExit(1400)) old.Kill();
                }
            }
            catch (IOException) {}
            catch (InvalidOperationException) {}
            finally { old.Dispose(); }
        }

        public void Dispose()
        {
            lock (gate) { disposed = true; StopProcess(); }
        }
    }
}

/*
 * Runs forecast notifications in a separate background copy of the executable. EnsureStarted
 * launches that copy with --alerts-worker unless the named mutex already exists. Run claims the
 * mutex, so one worker runs per session, and keeps a message loop alive for the notification cards
 * while Listen polls the feed. Listen rereads the shared preference file, requests events after a
 * persisted cursor, shows qualifying forecast events, and saves the cursor after each one so a
 * restart resumes where it stopped. Target turns an event's relative link into an EventTarget or
 * rejects it.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LiveScoreDesktop
{
    internal static class ForecastAlertWorker
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current session.
        /// </summary>
        private const string MutexName = "Local\\LiveScoreDesktop.ForecastAlerts";
        // LIVE_SCORE_ALERTS_FEED points the worker at another feed.
        private static readonly string Endpoint =
            Environment.GetEnvironmentVariable("LIVE_SCORE_ALERTS_FEED") ??
            "https://forecasts.example/api/notifications/feed";
        internal static void EnsureStarted()
        {
            Mutex current;
            // Finding the mutex means another process already created it, so no second worker is
            // launched.
            if (Mutex.TryOpenExisting(MutexName, out current))
            {
                current.Dispose();
                return;
            }
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(
                    Application.ExecutablePath, "--alerts-worker");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                // The new process is not awaited; the using only releases its handle.
                using (Process.Start(start)) {}
            }
            catch (Win32Exception) {}
        }

        internal static void Run(string directory)
        {
            bool owner;
            // owner is false when another process already holds the name, and this one then exits
            // at once.
            using (Mutex gate = new Mutex(true, MutexName, out owner))
            {
                if (!owner) return;
                WindowsEvents.Initialize();
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls12;
                Directory.CreateDirectory(directory);
                Application.EnableVisualStyles();
                using (NotificationCards cards = new NotificationCards(directory))
                {
                    Task listener = Listen(directory, cards);
                    // The message loop keeps this thread alive while Listen, after its first
                    // await, continues on pool threads because of ConfigureAwait(false).
                    Application.Run();
                    GC.KeepAlive(listener);
                }
            }
        }

        private static async Task Listen(string directory, NotificationCards cards)
        {
            string cursorPath = Path.Combine(directory, "forecast-alert.cursor");
            // -1 means no cursor, so the request has no after parameter; unparsable file content
            // also leaves -1.
            long cursor = -1, loaded;
            if (File.Exists(cursorPath) && long.TryParse(File.ReadAllText(cursorPath), out loaded))
                cursor = loaded;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            int delay = 1000;
            using (HttpClientHandler handler = new HttpClientHandler())
            {
                // Redirects are not followed, so a redirect response fails GetStringAsync and
                // takes the backoff path.
                handler.AllowAutoRedirect = false;
                using (HttpClient client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(29);
                    // A response over 2 MiB fails the request.
                    client.MaxResponseContentBufferSize = 2 * 1024 * 1024;
                    while (true)
                    {
                        try
                        {
                            bool[] preferences = DesktopAlerts.ReadPreferences(directory);
                            // With alerts off, or both Tests and Analysis off, the cursor is reset
                            // to -1 and saved. Re-enabling then starts from a request without
                            // after instead of replaying old events.
                            if (!preferences[0] || (!preferences[1] && !preferences[2]))
                            {
                                if (cursor >= 0)
                                    DesktopAlerts.WriteAtomic(cursorPath, "-1");
                                cursor = -1;
                                await Task.Delay(2500).ConfigureAwait(false);
                                continue;
                            }
                            string query = cursor < 0 ? "" : "?after=" +
                                cursor.ToString(CultureInfo.InvariantCulture);
                            string json = await client.GetStringAsync(
                                Endpoint + query).ConfigureAwait(false);
                            Batch batch = serializer.Deserialize<Batch>(json);
                            foreach (Alert item in batch.events)
                            {
                                // Events at or below the cursor are skipped, so a repeated batch
                                // shows nothing twice.
                                if (item.seq <= cursor) continue;
                                // Reread per event, so a change made in the main app applies
                                // within the same batch.
                                preferences = DesktopAlerts.ReadPreferences(directory);
                                EventTarget target = Target(item.url);
                                // Requires category "forecasts", a valid target, and a kind
                                // matching its flag ("new" uses index 3, "results" index 4). When
                                // Present returns false, the exception skips the cursor update,
                                // and the same event is retried after the backoff delay.
                                if (item.category == "forecasts" && target != null &&
                                    preferences[0] && (preferences[1] || preferences[2]) &&
                                    ((item.kind == "new" && preferences[3]) ||
                                    (item.kind == "results" && preferences[4])) &&
                                    !cards.Present(item.title, item.body, target,
                                        preferences[5], false))
                                    throw new InvalidOperationException(
                                        "Windows forecast notification unavailable.");
                                // The cursor advances for filtered and shown events alike.
                                cursor = item.seq;
                                DesktopAlerts.WriteAtomic(cursorPath,
                                    cursor.ToString(CultureInfo.InvariantCulture));
                            }
                            // The server's cursor is adopted at the end, even if it is lower than
                            // the last seq seen.
                            if (batch.cursor != cursor)
                            {
                                cursor = batch.cursor;
                                DesktopAlerts.WriteAtomic(cursorPath,
                                    cursor.ToString(CultureInfo.InvariantCulture));
                            }
                            delay = 1000;
                            continue;
                        }
                        catch (Exception) {}
                        // Any failure, including network, JSON, a null events array or an unshown
                        // card, waits and doubles the delay: 1000, 2000, 4000, 8000, then capped
                        // at 15000 ms. A successful batch resets it to 1000 and polls again at
                        // once.
                        await Task.Delay(delay).ConfigureAwait(false);
                        delay = Math.Min(delay * 2, 15000);
                    }
                }
            }
        }
        internal static EventTarget Target(string path)
        {
            // Only links starting exactly with "/broadcasts?" are accepted; the remainder is
            // parsed as a query string with decoded values.
            if (string.IsNullOrEmpty(path) ||
                !path.StartsWith("/broadcasts?", StringComparison.Ordinal)) return null;
            NameValueCollection values = HttpUtility
                .ParseQueryString(path.Substring("/broadcasts?".Length));
            // Besides a valid match id, section must be exactly "forecasts".
            if (!EventTarget.ValidId(values["match"]) ||
                values["section"] != "forecasts") return null;
            long start, matchStart;
            // A missing or malformed value becomes 0, since TryParse sets 0 on failure.
            long.TryParse(values["start"], out start);
            long.TryParse(values["matchStart"], out matchStart);
            int index;
            // A missing index parses to 0 and is accepted; any value outside 0..2 rejects the
            // link.
            int.TryParse(values["index"], out index);
            if (index < 0 || index > 2) return null;
            double odds;
            // Odds parse with the invariant culture, so "1.85" gives 1.85 and a missing or bad
            // value gives null. Every target built here has Analysis set to true.
            return new EventTarget {
                Match = values["title"], League = values["league"],
                Label = values["label"], Outcome = values["outcome"],
                Game = values["game"], GameTitle = values["gameTitle"],
                Number = values["number"], SelectionTarget = values["target"],
                ForecastId = values["forecastId"], LegStart = matchStart,
                Odds = double.TryParse(values["odds"], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out odds) ? (double?)odds : null,
                MatchId = values["match"], FirstId = values["entry"],
                Strategy = values["strategy"], Start = start, Index = index,
                Analysis = true
            };
        }

        /// <summary>
        /// Shape of one feed response: the next cursor and the events after the requested one.
        /// </summary>
        public sealed class Batch
        {
            public long cursor { get; set; }
            public Alert[] events { get; set; }
        }

        public sealed class Alert
        {
            /// <summary>
            /// Ordering key compared against the cursor and saved after each event.
            /// </summary>
            public long seq { get; set; }
            public string category { get; set; }
            public string kind { get; set; }
            public string title { get; set; }
            public string body { get; set; }
            public string url { get; set; }
        }
    }
}

/*
 * Tests the desktop alert side in four parts: the six on/off switches kept in
 * notifications.settings, the parsing of an alert URL into an EventTarget, the background alert
 * worker, and the queue of toast links. The worker test runs real processes. A node script serves
 * a notifications feed from a JSON file on a free loopback port, and LiveScore.exe runs under mono
 * with --alerts-worker. The test then rewrites that file and polls the worker's cursor and toast
 * log. The toast-link test fills and drains the link queue through WindowsEvents inside one
 * temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LiveScoreDesktop;
using Xunit;

namespace LiveScore.Tests
{
    public class AlertTests
    {
        static string Temporary()
        {
            string directory = Path.Combine(Path.GetTempPath(), "ttlive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Polls up to 200 times with 100 ms pauses, about 20 seconds in all, then checks once more
        /// and returns that result, so a condition that turns true during the last pause still
        /// passes.
        /// </summary>
        static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Gives "" while the file is missing or cannot be read (FileNotFoundException is an
        /// IOException), so a poll simply sees "not yet written" instead of failing.
        /// </summary>
        static string Read(string file) { try { return File.ReadAllText(file); } catch (IOException) { return ""; } }

        [Fact]
        public void SwitchSetThroughDesktopAlertsIsReadBackWithTheLineRules()
        {
            string directory = Temporary();
            // Without a settings file every one of the six switches reads as on.
            Assert.Equal(new[] { true, true, true, true, true, true }, DesktopAlerts.ReadPreferences(directory));
            // Disposing the DesktopAlerts writes the change; the read-back shows that NewForecasts
            // is the fourth switch.
            using (var alerts = new DesktopAlerts(directory, null)) alerts.NewForecasts = false;
            Assert.Equal(new[] { true, true, true, false, true, true }, DesktopAlerts.ReadPreferences(directory));
            // Only three lines are given: "0" turns a switch off, the word nein leaves the second
            // on, and the missing fourth to sixth lines keep their default of on.
            File.WriteAllText(Path.Combine(directory, "notifications.settings"), "0\nnein\n0");
            Assert.Equal(new[] { false, true, false, true, true, true }, DesktopAlerts.ReadPreferences(directory));
        }

        [Fact]
        public void AlertTargetNeedsAForecastBroadcastPathAMatchAndALegIndex()
        {
            EventTarget target = ForecastAlertWorker.Target("/broadcasts?section=forecasts&match=100001&index=2&odds=1.85&start=17&entry=100000&strategy=Альфа&title=А");
            // The expected values show entry landing in FirstId and title in Match, with Analysis
            // true for this URL.
            Assert.Equal(new object[] { "100001", 2, 1.85, 17L, "100000", "Альфа", "А", true }, new object[] { target.MatchId, target.Index, target.Odds, target.Start, target.FirstId, target.Strategy, target.Match, target.Analysis });
            // An odds value that will not parse leaves Odds null but still yields a target.
            Assert.Null(ForecastAlertWorker.Target("/broadcasts?section=forecasts&match=100001&odds=x").Odds);
            // Each of these breaks one requirement: the /broadcasts path, section=forecasts, a
            // match id longer than four digits, and an index the parser accepts (2 passes, 3 does
            // not).
            Assert.Null(ForecastAlertWorker.Target("/matches?section=forecasts&match=100001"));
            Assert.Null(ForecastAlertWorker.Target("/broadcasts?section=tests&match=100001"));
            Assert.Null(ForecastAlertWorker.Target("/broadcasts?section=forecasts&match=1234"));
            Assert.Null(ForecastAlertWorker.Target("/broadcasts?section=forecasts&match=100001&index=3"));
        }

        [Fact]
        public void WorkerShowsAQualifyingAlertAndOnlyMovesTheCursorPastOthers()
        {
            // home becomes XDG_DATA_HOME for the worker, so the worker keeps its settings, cursor
            // and toast log in the LiveScoreDesktop folder below it.
            string home = Temporary(), data = Path.Combine(home, "LiveScoreDesktop"), events = Path.Combine(home, "events.json");
            Directory.CreateDirectory(data);
            // New forecasts and sound off.
            File.WriteAllText(Path.Combine(data, "notifications.settings"), "1\n1\n1\n0\n1\n0");
            File.WriteAllText(events, "[]");
            // Binding port 0 lets the system pick a free port; the listener is stopped so the node
            // feed can bind that port number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string output = AppDomain.CurrentDomain.BaseDirectory;
            var feed = new ProcessStartInfo("node", "notifications-feed.mjs " + port + " \"" + events + "\"") { WorkingDirectory = output, UseShellExecute = false, RedirectStandardOutput = true };
            var worker = new ProcessStartInfo("mono", "\"" + Path.Combine(output, "LiveScore.exe") + "\" --alerts-worker") { UseShellExecute = false };
            worker.EnvironmentVariables["XDG_DATA_HOME"] = home;
            worker.EnvironmentVariables["LIVE_SCORE_ALERTS_FEED"] = "http://127.0.0.1:" + port + "/api/notifications/feed";
            using (Process server = Process.Start(feed))
            {
                // The first line the feed script prints is used as its ready signal before the
                // worker starts.
                server.StandardOutput.ReadLine();
                using (Process alerts = Process.Start(worker))
                    try
                    {
                        string cursor = Path.Combine(data, "forecast-alert.cursor"), log = Path.Combine(data, "toasts.log");
                        // Cursor "0" shows that the worker has read the empty feed and saved its
                        // position.
                        Assert.True(Until(() => Read(cursor) == "0"));
                        // Seq 1 is a new forecast, which the settings switch off, and seq 2 is a
                        // result. The cursor must reach 2 while the log gets exactly one line, for
                        // seq 2 only.
                        File.WriteAllText(events, Engine.Json("[{'seq':1,'category':'forecasts','kind':'new','title':'Новый','url':'/broadcasts?section=forecasts&match=100001'}," +
                            "{'seq':2,'category':'forecasts','kind':'results','title':'Итог','body':'Альфа','url':'/broadcasts?section=forecasts&match=100002'}]"));
                        Assert.True(Until(() => Read(cursor) == "2" && Read(log).Length > 0));
                        string line = Assert.Single(File.ReadAllLines(log));
                        // Tab-separated fields: the app id, a livescore-event link with a
                        // 32-hex-digit id, the title, the body, and history as the last field.
                        Assert.Matches("^LiveScore.Desktop\tlivescore-event://event/[0-9a-f]{32}\tИтог\tАльфа\thistory$", line);
                    }
                    finally { alerts.Kill(); server.Kill(); }
            }
        }

        [Fact]
        public void ToastLinkQueuedByAClickComesBackOnceAsTheSameTarget()
        {
            string directory = Temporary();
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // TryShow is given the folder through XDG_DATA_HOME, so the variable is set only
            // around the call and then restored.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", directory);
            try { Assert.True(WindowsEvents.TryShow(directory, "Итог", "Альфа", new EventTarget { MatchId = "100001", Strategy = "Альфа", Odds = 1.85, Index = 1 })); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
            // The link id is the name of the single file that TryShow left in notification-links.
            string link = "livescore-event://event/" + Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(directory, "notification-links")).Single());
            // Queue refuses an id that has no stored file and a link with another scheme, and
            // accepts the real link.
            Assert.False(WindowsEvents.Queue(directory, "livescore-event://event/" + Guid.NewGuid().ToString("N")));
            Assert.False(WindowsEvents.Queue(directory, link.Replace("livescore-event", "https")));
            Assert.True(WindowsEvents.Queue(directory, link));
            EventTarget target = WindowsEvents.Take(directory).Single();
            Assert.Equal(new object[] { "100001", "Альфа", 1.85, 1 }, new object[] { target.MatchId, target.Strategy, target.Odds, target.Index });
            // Take empties the queue, so a second call returns nothing.
            Assert.Empty(WindowsEvents.Take(directory));
        }
    }
}

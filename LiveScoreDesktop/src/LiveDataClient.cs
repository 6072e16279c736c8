/*
 * Fetches tennis match data, forecast history and match details as JSON over HTTP from an address
 * that the local engine supplies, and turns the loosely typed output of JavaScriptSerializer into
 * the app's row and snapshot objects. Every request goes through DownloadAsync, which asks the
 * engine for the base address, enforces a JSON content type and turns an HTTP client timeout into
 * TimeoutException. FetchAsync parses the feed before writing it to a cache file, so LoadCached
 * only ever reads text that parsed once. The parsing helpers never fail on missing or wrongly
 * typed members: they fall back to null, empty strings, zero or DateTimeOffset.MinValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LiveScoreDesktop {
    /// <summary>
    /// Owns both the HttpClient and the engine it creates, and disposes both. cacheGate serialises
    /// cache reads and writes made from different threads.
    /// </summary>
    public sealed class LiveDataClient : IDisposable {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Caps the buffered response size, the JSON length the serializer accepts and the size of
        /// a cache file that LoadCached will read.
        /// </summary>
        const int MaxDataBytes = 16 * 1024 * 1024;
        static readonly DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        readonly HttpClient http;
        readonly DesktopEngine engine;
        readonly string cacheFile;
        readonly object cacheGate = new object();

        public LiveDataClient(string cacheDirectory) {
            engine = new DesktopEngine(cacheDirectory);
            // Redirects, cookies and proxies are off and only TLS 1.2 is offered, so each request
            // goes straight to the address the engine reports.
            HttpClientHandler handler = new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                SslProtocols = SslProtocols.Tls12,
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            // When the 15 second Timeout expires, HttpClient raises OperationCanceledException.
            // DownloadAsync turns that into TimeoutException when the caller's token was not
            // cancelled.
            http = new HttpClient(handler) {
                Timeout = TimeSpan.FromSeconds(15),
                MaxResponseContentBufferSize = MaxDataBytes
            };
            // Headers set on DefaultRequestHeaders go with every GET and POST this client sends.
            // The bearer token is read from the engine once, here.
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LiveScoreDesktop/2.2.86");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", engine.Token);
            cacheFile = Path.Combine(cacheDirectory, "feed.json");
        }

        /// <summary>
        /// Both members pass through to the engine, so other code can reach the same endpoint with
        /// the same credentials.
        /// </summary>
        internal string LocalToken { get { return engine.Token; } }
        internal Task<Uri> LocalAddressAsync(CancellationToken token) { return engine.AddressAsync(token); }

        public async Task<FeedSnapshot> FetchAsync(CancellationToken cancellationToken) {
            // The feed is parsed before it is cached. Text that fails ParseFeed throws here and
            // never replaces the last good cache file.
            string text = await DownloadAsync("/api/events", cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            FeedSnapshot snapshot = ParseFeed(text);
            // A cancellation that arrives after parsing skips the cache write, because WriteCache
            // checks the token inside the lock.
            WriteCache(text, cancellationToken);
            return snapshot;
        }

        public FeedSnapshot LoadCached() {
            lock (cacheGate) {
                try {
                    FileInfo info = new FileInfo(cacheFile);
                    // Missing or oversized files give null rather than an exception.
                    if (!info.Exists || info.Length > MaxDataBytes) return null;
                    FeedSnapshot snapshot = ParseFeed(File.ReadAllText(cacheFile, Encoding.UTF8));
                    // Cached data is always shown as not current: both status flags are cleared
                    // and a fixed warning replaces the warnings built by ParseFeed.
                    snapshot.TestsOk = false;
                    snapshot.SourceOk = false;
                    snapshot.SourceWarning = "Показаны сохранённые данные. Локальный модуль запускается.";
                    return snapshot;
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                } catch (ArgumentException) {
                } catch (InvalidOperationException) {
                }
                // Reached only after one of the caught exception types. The caller gets null, as
                // if no cache existed.
                return null;
            }
        }

        /// <summary>
        /// Posts {"id":…,"url":…} to the engine's address. Any non-success status becomes
        /// IOException.
        /// </summary>
        internal async Task SaveStreamAsync(string id, string url, CancellationToken token) { Uri address = await engine.AddressAsync(token).ConfigureAwait(false); string body = new JavaScriptSerializer().Serialize(new { id, url }); using (StringContent content = new StringContent(body, Encoding.UTF8, "application/json")) using (HttpResponseMessage response = await http.PostAsync(new Uri(address, "/api/desktop/stream"), content, token).ConfigureAwait(false)) if (!response.IsSuccessStatusCode) throw new IOException("Локальный модуль не смог сохранить трансляцию."); }

        /// <summary>
        /// A null strategy is sent as an empty value, and the strategy is URL-escaped. Rows that
        /// ReadForecast rejects are left out, while Total is copied from the server unchanged.
        /// </summary>
        internal async Task<ForecastHistory> ReadHistoryAsync(int page, string strategy, CancellationToken token) { string text = await DownloadAsync("/api/history?kind=forecasts&page=" + page.ToString(Invariant) + "&strategy=" + Uri.EscapeDataString(strategy ?? ""), token).ConfigureAwait(false); IDictionary<string, object> data = ParseObject(text); ForecastHistory result = new ForecastHistory { Total = Integer(Get(data, "total")) }; foreach (object row in Items(Get(data, "rows"))) { ForecastRow forecast = ReadForecast(Object(row)); if (forecast != null) result.Rows.Add(forecast); } return result; }

        /// <summary>
        /// The date goes out as invariant yyyy-MM-dd, and the reply must carry that same day
        /// string, or the call throws InvalidDataException.
        /// </summary>
        internal async Task<ForecastDay> ReadForecastDayAsync(DateTime date, CancellationToken token) { string day=date.ToString("yyyy-MM-dd", Invariant); string text=await DownloadAsync("/api/history?kind=forecast-day&day="+day, token).ConfigureAwait(false); ForecastDay value=ReadForecastDay(ParseObject(text)); if(value==null || value.Day!=day) throw new InvalidDataException("Сервер не вернул архив за выбранную дату."); return value; }

        /// <summary>
        /// Rows without a valid MatchId are skipped. The title joins the non-empty opponent names,
        /// falling back to "Матч № id". Status is "done" only when isFinished is a true boolean,
        /// and otherwise "stale". A period needs both scores, for example 6 and 4 give "6:4".
        /// </summary>
        internal async Task<MatchHistory> ReadMatchHistoryAsync(int page,CancellationToken token){ string text=await DownloadAsync("/api/history?kind=matches&page="+page.ToString(Invariant),token).ConfigureAwait(false); IDictionary<string,object> data=ParseObject(text); MatchHistory result=new MatchHistory{Total=Integer(Get(data,"total"))}; foreach(var row in Items(Get(data,"rows")).Select(Object)){IDictionary<string,object>game=Object(Get(row,"game"));string id=MatchId(Get(game,"id"));if(id.Length==0)continue;IDictionary<string,object>scores=Object(Get(game,"scores"));IEnumerable<string> title=new[]{"opponent1","opponent2"}.Select(side=>Text(Get(Object(Get(game,side)),"fullName"))).Where(s=>s.Length>0); IEnumerable<string> periods=Items(Get(scores,"periodScores")).Select(Object).Select(set=>Period(new[]{Get(set,"scoreOpp1"),Get(set,"scoreOpp2")})).Where(value=>value.Length>0);result.Rows.Add(new MatchRow{Id=id,Title=Title(string.Join(" — ",title),id),League=Text(Get(row,"league")),Score=Score(Text(Get(scores,"fullScore"))),Status=Flag(Get(game,"isFinished"))?"done":"stale",Periods=string.Join(" · ",periods),SourceUrl=SafeLink(Get(game,"sourceUrl")),Starts=Timestamp(Get(game,"startTs"))});}return result;}

        internal async Task<MatchDetails> ReadMatchDetailsAsync(string id, CancellationToken token) {
            // Only IDs of 5 to 15 ASCII digits reach the URLs. Anything else returns null without
            // a request.
            if (string.IsNullOrEmpty(id) || id.Length < 5 || id.Length > 15 || !id.All(c => c >= '0' && c <= '9')) return null;
            // The score and match requests run at once. Either result may be null after a network
            // error or timeout, and the Get helpers then give empty values, so one missing half
            // still yields partial details.
            IDictionary<string, object>[] data = await Task.WhenAll(OptionalDetailsAsync("/api/score/" + id, token), OptionalDetailsAsync("/api/match/" + id, token)).ConfigureAwait(false);
            MatchDetails details = new MatchDetails { Score = Text(Get(data[0], "detail")), Done = Text(Get(data[0], "status")) == "done", Periods = string.Join(" · ", Items(Get(data[0], "periods")).Select(row => Period(Items(row).ToArray())).Where(row => row.Length != 0)), Phase = Text(Get(data[1], "status")) };
            foreach (object entry in Items(Get(data[1], "stats"))) {
                // Only the first three values of a statistics entry are used. Entries with fewer
                // than three are dropped.
                string[] values = Items(entry).Select(Text).Take(3).ToArray();
                if (values.Length == 3) details.Statistics.Add(string.Join("   ·   ", values));
            }
            foreach (IDictionary<string, object> part in Items(Get(data[1], "parts")).Select(Object)) {
                MatchMarket market = new MatchMarket { Name = Text(Get(part, "name")) };
                foreach (IDictionary<string, object> group in Items(Get(part, "groups")).Select(Object))
                    foreach (IDictionary<string, object> option in Items(Get(group, "values")).Select(Object)) {
                        // An option is kept only with a non-empty name and positive finite odds.
                        string name = Text(Get(option, "name")); double? odds = Odds(Get(option, "odds"));
                        if (!odds.HasValue || name.Length == 0) continue;
                        string line = Text(Get(option, "line"));
                        // Odds are formatted with the ru-RU culture, so 1.5 shows as "1,50" and
                        // 2.125 as "2,125". Closed options get a suffix.
                        market.Options.Add(Text(Get(group, "name")) + " · " + name + (line.Length == 0 ? "" : " " + line) + " · " + odds.Value.ToString("0.00#", CultureInfo.GetCultureInfo("ru-RU")) + (Flag(Get(option, "closed")) ? " (закрыт)" : ""));
                    }
                // Markets with no usable options are left out.
                if (market.Options.Count > 0) details.Markets.Add(market);
            }
            return details;
        }

        /// <summary>
        /// Network failures and timeouts become null so one endpoint can fail alone.
        /// InvalidDataException from a wrong content type, parse errors and cancellation still
        /// propagate.
        /// </summary>
        async Task<IDictionary<string, object>> OptionalDetailsAsync(string path, CancellationToken token) {
            try { return ParseObject(await DownloadAsync(path, token).ConfigureAwait(false)); }
            catch (HttpRequestException) { return null; }
            catch (TimeoutException) { return null; }
        }

        async Task<string> DownloadAsync(string path, CancellationToken token) {
            try {
                Uri address = await engine.AddressAsync(token).ConfigureAwait(false);
                // ResponseContentRead buffers the whole body, subject to
                // MaxResponseContentBufferSize, before the status is checked.
                using (HttpResponseMessage response = await http.GetAsync(new Uri(address, path), HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("Сервер вернул HTTP " + ((int)response.StatusCode).ToString(Invariant) + ".");
                    MediaTypeHeaderValue type = response.Content.Headers.ContentType;
                    // Only application/json is accepted, compared case-insensitively. Charset
                    // parameters are ignored.
                    if (type == null || !string.Equals(type.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Сервер вернул ответ неизвестного формата.");
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            } catch (OperationCanceledException ex) {
                // A cancellation requested by the caller is rethrown as is. Any other
                // OperationCanceledException is taken to be the HttpClient timeout.
                if (token.IsCancellationRequested) throw;
                throw new TimeoutException("Сервер не ответил за 15 секунд.", ex);
            }
        }

        void WriteCache(string json, CancellationToken token) {
            lock (cacheGate) {
                token.ThrowIfCancellationRequested();
                // The cache is written to a temporary file first and then swapped in, so a failed
                // write leaves the previous feed.json in place.
                string temp = cacheFile + ".tmp";
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
                    File.WriteAllText(temp, json, new UTF8Encoding(false));
                    // File.Replace needs an existing target, so the first write uses Move instead.
                    if (File.Exists(cacheFile)) File.Replace(temp, cacheFile, null);
                    else File.Move(temp, cacheFile);
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                } finally {
                    // Removes a leftover temporary file when the swap failed. After a successful
                    // swap the file no longer exists, so the delete finds nothing. I/O and access
                    // errors in cache writing are ignored, so caching never fails a fetch.
                    try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        internal static FeedSnapshot ParseFeed(string json) {
            IDictionary<string, object> root = ParseObject(json);
            // The feed must contain an events list and a usable updated time. Other sections are
            // optional.
            if (!ListValue(Get(root, "events"))) throw new InvalidDataException("В ответе сервера нет списка матчей.");
            FeedSnapshot result = new FeedSnapshot { Updated = Timestamp(Get(root, "updated")) };
            if (result.Updated == DateTimeOffset.MinValue)
                throw new InvalidDataException("Сервер не указал время обновления.");
            result.ActiveSource = Text(Get(root, "activeSource"));
            List<string> unavailable = Items(Get(root, "unavailable")).Select(Text).ToList();
            List<string> warnings = new List<string>();
            // Match data counts as current only when "tennis" is not listed as unavailable and
            // updated is at most 2 minutes old, or no more than 5 minutes in the future.
            result.SourceOk = !unavailable.Contains("tennis") && Recent(result.Updated, TimeSpan.FromMinutes(2));
            IDictionary<string, object> streams = Object(Get(root, "streams"));
            if (streams != null) foreach (KeyValuePair<string, object> item in streams) {
                // Only streams whose url passes SafeLink are kept, keyed by the stream object's
                // key.
                string streamUrl = SafeLink(Get(Object(item.Value), "url"));
                if (streamUrl.Length > 0) result.Streams[item.Key] = streamUrl;
            }
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object row in Items(Get(root, "events"))) {
                IDictionary<string, object> match = Object(row);
                // Only events whose type is "tennis" are kept. Duplicate IDs keep the first
                // occurrence, and rows without a valid ID are dropped.
                if (Text(Get(match, "type")) != "tennis") continue;
                MatchRow parsed = FeedMatch(match);
                if (parsed.Id.Length > 0 && ids.Add(parsed.Id)) result.Matches.Add(parsed);
            }
            // Broadcast rows are not filtered by type or de-duplicated, only by a valid ID.
            foreach (object row in Items(Get(root, "forecastBroadcasts"))) { MatchRow broadcast = FeedMatch(Object(row)); if (broadcast.Id.Length > 0) result.ForecastBroadcasts.Add(broadcast); }
            IDictionary<string, object> tests = Object(Get(root, "tests"));
            result.Day = Text(Get(tests, "day"));
            result.TestsUpdated = Timestamp(Get(tests, "updated"));
            // Tests count as current only when ok is a true boolean, "tests" is not unavailable
            // and the tests timestamp is at most 3 minutes old.
            result.TestsOk = Flag(Get(tests, "ok")) && !unavailable.Contains("tests") && Recent(result.TestsUpdated, TimeSpan.FromMinutes(3));
            if (!result.TestsOk) warnings.Add("Сервер пока не обновил тесты и анализ.");
            // Only one match warning is added: stale data takes precedence, and the
            // missing-leagues notice appears only when match data is current.
            if (unavailable.Contains("tennis") || !Recent(result.Updated, TimeSpan.FromMinutes(2)))
                warnings.Add("Показаны последние доступные данные матчей.");
            else if (Integer(Get(root, "missingLeagues")) > 0)
                warnings.Add("Данные некоторых лиг временно недоступны.");

            HashSet<string> forecastIds = new HashSet<string>(StringComparer.Ordinal);
            // recentResults are read before activeTests, so when both contain the same forecast
            // Id, the recentResults row wins.
            foreach (string key in new[] { "recentResults", "activeTests" })
                foreach (object row in Items(Get(tests, key))) {
                    ForecastRow forecast = ReadForecast(Object(row));
                    if (forecast != null && forecastIds.Add(forecast.Id)) result.Forecasts.Add(forecast);
                }
            IDictionary<string, object> history = Object(Get(tests, "chartHistory"));
            if (history != null) foreach (KeyValuePair<string, object> item in history) {
                // Each chart entry needs at least three numeric values. Only the first three are
                // stored.
                int[] counts = Items(item.Value).Select(Integer).Take(3).ToArray();
                if (counts.Length == 3 && counts.All(count => count >= 0)) result.ChartHistory.Add(item.Key, counts);
            }
            IDictionary<string, object> byStrategy = Object(Get(tests, "byStrategy"));
            IDictionary<string, object> daily = Object(Get(tests, "daily"));
            IDictionary<string, object> today = Object(Get(root, "today"));
            result.ForecastDay = ReadForecastDay(today);
            IDictionary<string, object> todayStrategies = Object(Get(today, "strategies"));
            // Strategy rows come from tests.byStrategy. Names missing there produce no row, even
            // if they appear under today or daily.
            if (byStrategy != null) foreach (KeyValuePair<string, object> item in byStrategy) {
                IDictionary<string, object> value = Object(item.Value); IDictionary<string, object> latest=Object(Get(daily,item.Key));
                // Today's counts come from today.strategies and fall back to the daily entry when
                // the strategy is missing there. TodayFirst and TodayRetry always come from daily,
                // for example retry1 2 and retry2 1 give TodayRetry 3.
                IDictionary<string, object> todayValue=Object(Get(todayStrategies,item.Key))??latest, recent = Object(Get(value, "recentSample"));
                result.Strategies.Add(new StrategyRow { Name = item.Key, Range = Text(Get(value, "range")),
                    Wins = Integer(Get(value, "wins")), Losses = Integer(Get(value, "losses")), Skipped = Integer(Get(value, "skipped")),
                    First = Integer(Get(value, "first")), Retry1 = Integer(Get(value, "retry1")), Retry2 = Integer(Get(value, "retry2")), Progress = Integer(Get(value, "progress")),
                    RecentWins = Integer(Get(recent, "wins")), RecentPlayed = Integer(Get(recent, "played")), TodayBest = Integer(Get(value, "todayBest")),
                    TodayWins=Integer(Get(todayValue,"wins")), TodayLosses=Integer(Get(todayValue,"losses")), TodaySkipped=Integer(Get(todayValue,"skipped")), TodayTotal=Integer(Get(todayValue,"total")), TodayWaiting=Integer(Get(todayValue,"waiting")), TodayFirst=Integer(Get(latest,"first")), TodayRetry=Integer(Get(latest,"retry1"))+Integer(Get(latest,"retry2")),
                    Open = Flag(Get(value, "open")), Qualified = Flag(Get(value, "qualified")) });
            }
            IDictionary<string, object> testToday = Object(Get(today, "test"));
            foreach (object row in Items(Get(testToday, "forecasts"))) {
                ForecastRow forecast = ReadForecast(Object(row));
                if (forecast != null) result.TrialForecasts.Add(forecast);
            }
            IDictionary<string, object> trialStrategies = Object(Get(testToday, "strategies"));
            if (trialStrategies != null) foreach (KeyValuePair<string, object> item in trialStrategies) {
                IDictionary<string, object> value = Object(item.Value);
                // RecentPlayed is the sum of qualification wins and losses, for example 3 and 2
                // give 5.
                int recentWins = Integer(Get(value, "qualificationWins")), recentLosses = Integer(Get(value, "qualificationLosses"));
                result.TrialStrategies.Add(new StrategyRow { Name = item.Key,
                    TodayWins = Integer(Get(value, "wins")), TodayLosses = Integer(Get(value, "losses")), TodayTotal = Integer(Get(value, "total")), TodayWaiting = Integer(Get(value, "waiting")), TodaySkipped = Integer(Get(value, "skipped")),
                    RecentWins = recentWins, RecentPlayed = recentWins + recentLosses, Qualified = Flag(Get(value, "qualified")) });
            }
            // An empty string here means no warning applies.
            result.SourceWarning = string.Join(" ", warnings);
            return result;
        }
        /// <summary>
        /// Returns null without a day or a forecasts list. Test history rows are kept only if their
        /// own testHistory flag is true, and strategy rows carry only the Today counters.
        /// </summary>
        static ForecastDay ReadForecastDay(IDictionary<string,object>value){string day=Text(Get(value,"day"));if(day.Length==0 || !ListValue(Get(value,"forecasts")))return null;ForecastDay result=new ForecastDay{Day=day};foreach(object row in Items(Get(value,"forecasts"))){ForecastRow item=ReadForecast(Object(row));if(item!=null)result.Published.Add(item);}foreach(object row in Items(Get(value,"testHistory"))){ForecastRow item=ReadForecast(Object(row));if(item!=null && item.TestHistory)result.TestHistory.Add(item);}IDictionary<string,object>strategies=Object(Get(value,"strategies"));if(strategies!=null)foreach(KeyValuePair<string,object>strategy in strategies){IDictionary<string,object>values=Object(strategy.Value);result.Strategies.Add(new StrategyRow{Name=strategy.Key,TodayWins=Integer(Get(values,"wins")),TodayLosses=Integer(Get(values,"losses")),TodayTotal=Integer(Get(values,"total")),TodayWaiting=Integer(Get(values,"waiting")),TodaySkipped=Integer(Get(values,"skipped"))});}return result;}
        static MatchRow FeedMatch(IDictionary<string, object> value) {
            string status = Text(Get(value, "status"));
            // Because && binds tighter than ||, any status other than live, upcoming or done
            // becomes stale, and so does live or upcoming with stale set to true. Done is never
            // overridden.
            if (status != "live" && status != "upcoming" && status != "done" || status != "done" && Flag(Get(value, "stale")))
                status = "stale";
            string id = MatchId(Get(value, "id"));
            return new MatchRow { Id = id, Title = Title(Text(Get(value, "title")), id), League = Text(Get(value, "league")), Score = Score(Text(Get(value, "detail"))), Status = status, Phase = Text(Get(value, "current")), Periods = string.Join(" · ", Items(Get(value, "periods")).Select(x => Period(Items(x).ToArray())).Where(x => x.Length > 0)), SourceUrl = SafeLink(Get(value, "sourceUrl")), Starts = Timestamp(Get(value, "ts")) };
        }

        static ForecastRow ReadForecast(IDictionary<string, object> value) {
            // Waiting is true when either waiting or retry is a true boolean.
            ForecastRow result = new ForecastRow { ForecastId = Text(Get(value, "forecastId")), Strategy = Text(Get(value, "name")), Outcome = Text(Get(value, "outcome")), Analysis = Flag(Get(value, "analysis")), TestHistory = Flag(Get(value, "testHistory")), StakeLosses = Integer(Get(value, "stakeLosses")), Waiting = Flag(Get(value, "waiting")) || Flag(Get(value, "retry")), ResultAt = Timestamp(Get(value, "ts")) };
            foreach (object row in Items(Get(value, "legs"))) {
                IDictionary<string, object> leg = Object(row);
                string legId = MatchId(Get(leg, "id"));
                if (legId.Length == 0) continue;
                // State is read from "state" and falls back to "matchState" when "state" is
                // missing or null.
                result.Legs.Add(new ForecastLeg { Id = legId, Match = Title(Text(Get(leg, "match")), legId), League = Text(Get(leg, "league")), Label = Text(Get(leg, "label")), Odds = Odds(Get(leg, "odds")), State = Text(Get(leg, "state") ?? Get(leg, "matchState")), Starts = Timestamp(Get(leg, "start")) });
            }
            // A forecast needs a strategy name and at least one leg with a valid ID, or it is
            // dropped.
            if (result.Strategy.Length == 0 || result.Legs.Count == 0) return null;
            // The key is the lower-cased strategy, the first leg's ID and its start ticks, for
            // example "Alpha" with leg 12345 and no start gives "alpha|12345|0". Lists
            // de-duplicate forecasts by this key.
            result.Id = result.Strategy.ToLowerInvariant() + "|" + result.Legs[0].Id + "|" + result.Legs[0].Starts.UtcTicks.ToString(Invariant);
            return result;
        }

        static IDictionary<string, object> ParseObject(string json) {
            // The length limit matches the download cap. The recursion limit bounds nesting depth.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxDataBytes, RecursionLimit = 96 };
            IDictionary<string, object> result = Object(serializer.DeserializeObject(json));
            // Arrays, scalars and JSON null at the root are rejected.
            if (result == null) throw new InvalidDataException("Ответ сервера не является объектом JSON.");
            return result;
        }

        static IDictionary<string, object> Object(object value) { return value as IDictionary<string, object>; }
        /// <summary>
        /// Works on a null dictionary, so lookups can be chained through missing sections and end
        /// in null.
        /// </summary>
        static object Get(IDictionary<string, object> value, string key) { object result; return value != null && value.TryGetValue(key, out result) ? result : null; }
        static bool ListValue(object value) { return value is object[] || value is IList; }
        /// <summary>
        /// Non-list values, including null, give an empty sequence, so loops over absent arrays run
        /// zero times.
        /// </summary>
        static IEnumerable<object> Items(object value) { if (!ListValue(value)) yield break; foreach (object item in (IEnumerable)value) yield return item; }
        /// <summary>
        /// Null becomes an empty string, and booleans become "True" or "False".
        /// </summary>
        static string Text(object value) { return Convert.ToString(value, Invariant).Trim(); }
        /// <summary>
        /// Unparseable, fractional or negative values all give 0.
        /// </summary>
        static int Integer(object value) { int result; return int.TryParse(Text(value), NumberStyles.Integer, Invariant, out result) && result >= 0 ? result : 0; }
        static bool Flag(object value) { return value is bool && (bool)value; }

        static DateTimeOffset Timestamp(object value) {
            string text = Text(value);
            double seconds;
            if (double.TryParse(text, NumberStyles.Float, Invariant, out seconds)) {
                // Values of 1e11 or more are taken as milliseconds, for example 1700000000000
                // becomes 1700000000 seconds. Zero, negative and too-large values give MinValue.
                if (seconds >= 100000000000.0) seconds /= 1000.0;
                return seconds > 0 && seconds < 253402300799.0 ? UnixEpoch.AddSeconds(seconds) : DateTimeOffset.MinValue;
            }
            DateTimeOffset parsed;
            // Text without an offset is read as UTC, and the result is always converted to UTC.
            return DateTimeOffset.TryParse(text, Invariant, DateTimeStyles.AssumeUniversal, out parsed) ? parsed.ToUniversalTime() : DateTimeOffset.MinValue;
        }

        static bool Recent(DateTimeOffset time, TimeSpan limit) {
            TimeSpan age = DateTimeOffset.UtcNow - time;
            // Allows up to 5 minutes of clock skew in the future, beyond which a time counts as
            // not recent.
            return age <= limit && age >= TimeSpan.FromMinutes(-5);
        }

        static string MatchId(object value) {
            string id = Text(value);
            // The "tennis-" prefix is removed, so "tennis-12345" gives "12345". Anything but 1 to
            // 18 ASCII digits gives an empty string, which callers treat as invalid.
            if (id.StartsWith("tennis-", StringComparison.Ordinal)) id = id.Substring(7);
            return id.Length > 0 && id.Length <= 18 && id.All(c => c >= '0' && c <= '9') ? id : "";
        }

        static string Title(string headline, string id) { return headline.Length > 0 ? headline : "Матч № " + id; }

        static string Score(string score) { return score.Length > 0 ? score : "—"; }

        static string Period(object[] values) {
            // Exactly two non-null values are required, for example [6,4] gives "6:4". Anything
            // else gives an empty string, which callers filter out.
            if (values.Length != 2 || values.Any(v => v == null)) return "";
            return Text(values[0]) + ":" + Text(values[1]);
        }

        static double? Odds(object value) {
            double result;
            // NaN, zero, negative and infinite values give null.
            return double.TryParse(Text(value), NumberStyles.Float, Invariant, out result) && result > 0 && !double.IsInfinity(result) ? (double?)result : null;
        }

        static string SafeLink(object value) {
            Uri uri;
            // Only absolute https URLs without user info are kept, returned in normalised form.
            // Anything else becomes an empty string.
            return Uri.TryCreate(Text(value), UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) ? uri.AbsoluteUri : "";
        }

        public void Dispose() { http.Dispose(); engine.Dispose(); }
    }
}

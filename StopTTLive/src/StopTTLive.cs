/*
 * Stops LiveScore.exe and engine\node.exe running from the folder given as the only argument,
 * along with any msedgewebview2.exe processes descended from them. Main makes up to five passes;
 * each pass takes a WMI snapshot, matches roots by full executable path, collects their webview
 * descendants and kills them. The exit code is 2 for a bad argument count, 0 once nothing matching
 * remains, and 1 if a match survives or anything throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Threading;

internal static class StopTTLive
{
    private sealed class Entry
    {
        public int Id;
        public int Parent;
        public string Name;
        public string Path;
        /// <summary>
        /// The raw WMI CreationDate string, compared against a later snapshot to tell a reused
        /// process id from the original process.
        /// </summary>
        public string Created;
        public bool IsApp { get { return String.Equals(Name, "LiveScore.exe", StringComparison.OrdinalIgnoreCase); } }
        public bool IsWebView { get { return String.Equals(Name, "msedgewebview2.exe", StringComparison.OrdinalIgnoreCase); } }
    }

    private static int Main(string[] args)
    {
        if (args.Length != 1) return 2;
        string folder = Path.GetFullPath(args[0]);
        HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        paths.Add(Path.Combine(folder, "LiveScore.exe"));
        paths.Add(Path.Combine(folder, "engine", "node.exe"));

        try
        {
            for (int pass = 0; pass < 5; pass++)
            {
                List<Entry> all = Snapshot();
                // Matching is by full path, case-insensitive, so copies run from other folders are
                // left alone.
                var rootList = all.Where(delegate(Entry p) { return paths.Contains(p.Path); }).ToList();
                if (rootList.Count == 0) return 0;
                HashSet<int> selected = new HashSet<int>(rootList.Select(delegate(Entry p) { return p.Id; }));
                List<Entry> children = new List<Entry>();
                while (true)
                {
                    // Each round adds one more generation, so a webview whose parent is itself a
                    // collected webview is found on the next round; the loop ends when a round
                    // adds nothing.
                    var more = all.Where(delegate(Entry p) { return p.IsWebView && selected.Contains(p.Parent) && !selected.Contains(p.Id); }).ToArray();
                    if (more.Length == 0) break;
                    foreach (var item in more)
                    {
                        selected.Add(item.Id);
                        children.Add(item);
                    }
                }
                // False sorts before true, so LiveScore.exe is killed first, then node.exe, then
                // the webviews in discovery order.
                foreach (var item in rootList.OrderBy(delegate(Entry p) { return !p.IsApp; }).Concat(children))
                {
                    var current = Snapshot().FirstOrDefault(delegate(Entry p) { return p.Id == item.Id; });
                    // A missing entry or a changed creation date means the id now belongs to
                    // another process, so it is skipped.
                    if (current == null || current.Created != item.Created) continue;
                    try { using (var proc = Process.GetProcessById(item.Id)) proc.Kill(); }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }
                // Gives killed processes time to exit before the next pass re-checks.
                Thread.Sleep(350);
            }
            return Snapshot().Any(delegate(Entry p) { return paths.Contains(p.Path); }) ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }

    private static List<Entry> Snapshot()
    {
        var entries = new List<Entry>();
        // The query filters only by name; path matching is left to Main.
        using (var searcher = new ManagementObjectSearcher("SELECT ProcessId,ParentProcessId,Name,ExecutablePath,CreationDate FROM Win32_Process WHERE Name='LiveScore.exe' OR Name='node.exe' OR Name='msedgewebview2.exe'"))
        using (var rows = searcher.Get())
        {
            foreach (ManagementObject row in rows)
            using (row)
            {
                entries.Add(new Entry {
                    Id = Convert.ToInt32(row["ProcessId"]),
                    Parent = Convert.ToInt32(row["ParentProcessId"]),
                    Name = row["Name"] as string,
                    Path = row["ExecutablePath"] as string,
                    Created = row["CreationDate"] as string
                });
            }
        }
        return entries;
    }
}

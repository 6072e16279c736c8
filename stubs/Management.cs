// Stand-in for WMI (System.Management), which Mono leaves unimplemented. Only the members StopTTLive calls. It answers
// a Win32_Process query from /proc: ProcessId, ParentProcessId, Name, ExecutablePath (for a process run by mono, the
// .exe it runs; else the path its command line starts with) and CreationDate (the start time), for the Names the
// query's WHERE lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public sealed class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> values;
        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }
        public object this[string name] { get { return values[name]; } }
        public void Dispose() { }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);
        readonly HashSet<string> names;

        public ManagementObjectSearcher(string query)
        {
            // Only the Name='…' terms are read from the query, compared without case. Its class
            // and any other condition are ignored, and a query with no such term finds no process.
            // WMI, unlike this stub, evaluates the whole WQL query.
            names = new HashSet<string>(Regex.Matches(query, "Name='([^']*)'").Cast<Match>().Select(match => match.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementObject>();
            DateTime boot = DateTimeOffset.FromUnixTimeSeconds(long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ")).Substring(6), CultureInfo.InvariantCulture)).UtcDateTime;
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int id;
                if (!int.TryParse(Path.GetFileName(folder), NumberStyles.None, CultureInfo.InvariantCulture, out id)) continue;
                try
                {
                    string[] args = File.ReadAllText(Path.Combine(folder, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    string image = Link(Path.Combine(folder, "exe"));
                    // A process whose command line or executable link cannot be read is left out
                    // here, while WMI still lists a matching process and gives it a null
                    // ExecutablePath.
                    if (args.Length == 0 || image == null) continue;
                    if (Path.GetFileName(image).StartsWith("mono", StringComparison.Ordinal)) image = args.Skip(1).FirstOrDefault(arg => !arg.StartsWith("-", StringComparison.Ordinal));
                    else if (args[0].Contains("/")) image = args[0];
                    if (image == null || !names.Contains(Path.GetFileName(image))) continue;
                    image = Path.GetFullPath(Path.Combine(Link(Path.Combine(folder, "cwd")) ?? "/", image));
                    // Fields 4 (parent) and 22 (start, in clock ticks of 1/100 s since boot) follow the command name in parentheses.
                    string[] stat = File.ReadAllText(Path.Combine(folder, "stat")).Split(')').Last().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    DateTime created = boot.AddSeconds(long.Parse(stat[19], CultureInfo.InvariantCulture) / 100.0);
                    rows.Add(new ManagementObject(new Dictionary<string, object> {
                        { "ProcessId", (uint)id },
                        { "ParentProcessId", uint.Parse(stat[1], CultureInfo.InvariantCulture) },
                        { "Name", Path.GetFileName(image) },
                        { "ExecutablePath", image },
                        { "CreationDate", created.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000" }
                    }));
                }
                // The process ended while it was read.
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return new ManagementObjectCollection(rows);
        }

        static string Link(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        public void Dispose() { }
    }
}

/*
 * Keeps six on/off notification preferences in memory and in a settings file under the given
 * directory, one "1" or "0" line per flag. Each property setter updates the array and rewrites the
 * whole file through WriteAtomic. ReadPreferences is static so the alert worker process can reread
 * the same file without an instance. Test creates the card presenter lazily and falls back to a
 * tray balloon when the card is not shown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Security.Principal;
using System.Windows.Forms;

namespace LiveScoreDesktop
{
    internal sealed class DesktopAlerts : IDisposable
    {
        private readonly string directory;
        private readonly NotifyIcon tray;
        /// <summary>
        /// Indexed 0 to 5 in the order of the properties below, and the file lines use the same
        /// order.
        /// </summary>
        private readonly bool[] preferences;
        /// <summary>
        /// Created on the first Test call and disposed with this object.
        /// </summary>
        private NotificationCards cards;

        public DesktopAlerts(string directory, NotifyIcon tray)
        {
            this.directory = directory;
            this.tray = tray;
            this.preferences = ReadPreferences(directory);
        }

        public bool Enabled { get { return preferences[0]; } set { Set(0, value); } }
        public bool Tests { get { return preferences[1]; } set { Set(1, value); } }
        public bool Analysis { get { return preferences[2]; } set { Set(2, value); } }
        public bool NewForecasts { get { return preferences[3]; } set { Set(3, value); } }
        public bool Results { get { return preferences[4]; } set { Set(4, value); } }
        public bool Sound { get { return preferences[5]; } set { Set(5, value); } }

        public void Test()
        {
            if (cards == null) cards = new NotificationCards(directory);
            if (!cards.Present("TT Live · Проверка уведомлений",
                "Уведомления о прогнозах работают.", null, Sound, true))
            {
                // Shown for 8000 ms only when Present returns false.
                tray.ShowBalloonTip(8000, "TT Live · Проверка уведомлений",
                    "Уведомления о прогнозах работают.", ToolTipIcon.Info);
            }
        }

        private static string SettingsPath(string directory)
        { return Path.Combine(directory, "notifications.settings"); }

        internal static bool[] ReadPreferences(string directory)
        {
            // A missing, unreadable or short file leaves the remaining flags true. Only a line
            // that is exactly "0" turns a flag off, so blank or any other text counts as on, and
            // lines past the sixth are ignored. For example, a file "1\n0" gives Enabled true,
            // Tests false and the rest true.
            bool[] values = new bool[] { true, true, true, true, true, true };
            string file = SettingsPath(directory);
            try
            {
                if (!File.Exists(file)) return values;
                string[] source = File.ReadAllLines(file);
                for (int index = 0; index < Math.Min(values.Length, source.Length); index++)
                    values[index] = source[index] != "0";
            }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
            return values;
        }

        private void Set(int index, bool value)
        {
            // The in-memory flag changes even if the write below fails, so the setting then lasts
            // only until the file is read again.
            preferences[index] = value;
            try
            {
                WriteAtomic(SettingsPath(directory),
                    string.Join("\n", Array.ConvertAll(preferences, delegate (bool flag)
                    { return flag ? "1" : "0"; })));
            }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }

        internal static void WriteAtomic(string file, string value)
        {
            string temporary = file + ".tmp";
            File.WriteAllText(temporary, value, new UTF8Encoding(false));
            // File.Replace needs the target to exist, so a first write moves the temporary file
            // into place instead.
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        }

        public void Dispose()
        { if (cards != null) cards.Dispose(); }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace LiveScoreDesktop
{
    internal static class WindowsEvents
    {
        const string Scheme = "livescore-event";
        const string ApplicationId = "LiveScore.Desktop";
        const int AcceptsNotifications = 5;
        [DllImport("shell32.dll", SetLastError = false, CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string applicationId);
        [DllImport("shell32.dll")]
        static extern int SHQueryUserNotificationState(out int state);
        internal static void Initialize() { SetCurrentProcessExplicitAppUserModelID(ApplicationId); }
        static string Links(string directory) { return Path.Combine(directory, "notification-links"); }
        static string Requests(string directory) { return Path.Combine(directory, "notification-requests"); }
        /// <summary>
        /// If the shell query succeeds (returns 0) and the state is anything other than
        /// AcceptsNotifications, this reports false. A failed query moves on to the toast setting
        /// check, and if that check throws, it reports true.
        /// </summary>
        internal static bool CanPresent()
        {
            int state;
            if (SHQueryUserNotificationState(out state) == 0 && state != AcceptsNotifications) return false;
            try { return ToastNotificationManager.CreateToastNotifier(ApplicationId).Setting == NotificationSetting.Enabled; }
            catch (Exception) { return true; }
        }
        /// <summary>
        /// The GUID is written in "N" form, 32 hex digits with no hyphens, which is the form Queue
        /// and Take parse. The JSON is written without a BOM. The file path is returned through out
        /// so that a caller whose later step fails can delete the file.
        /// </summary>
        static string RegisterLink(string directory, EventTarget target, out string file)
        {
            Directory.CreateDirectory(Links(directory));
            string id = Guid.NewGuid().ToString("N");
            file = Path.Combine(Links(directory), id + ".json");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(target), new UTF8Encoding(false));
            return Scheme + "://event/" + id;
        }
        internal static void Open(string directory, EventTarget target)
        {
            try
            {
                string ignored;
                // Rather than showing a toast, this starts a new instance of the same executable
                // with "--notification <link>". It does not wait for that process, and any failure
                // is swallowed.
                ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, "--notification " + RegisterLink(directory, target, out ignored));
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process.Start(info)) { }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// historyOnly sets SuppressPopup, so the toast goes straight to the notification history
        /// without a popup. The toast expires after seven days, and a null title or text is
        /// replaced with defaults.
        /// </summary>
        internal static bool TryShow(string directory, string title, string text, EventTarget target, bool historyOnly = false)
        {
            string file = null;
            try
            {
                var notifier = ToastNotificationManager.CreateToastNotifier(ApplicationId);
                var document = new XmlDocument();
                document.LoadXml("<toast activationType='protocol'><visual><binding template='ToastGeneric'><text/><text/></binding></visual><audio silent='true'/></toast>");
                // The toast uses protocol activation, so clicking it launches the livescore-event
                // link saved here.
                document.DocumentElement.SetAttribute("launch", RegisterLink(directory, target, out file));
                var texts = document.GetElementsByTagName("text");
                texts.Item(0).InnerText = title ?? "TT Live";
                texts.Item(1).InnerText = text ?? "";
                var notification = new ToastNotification(document);
                notification.ExpirationTime = DateTimeOffset.UtcNow.AddDays(7);
                notification.SuppressPopup = historyOnly;
                notifier.Show(notification);
                return true;
            }
            catch (Exception)
            {
                // file is still null if the failure came before RegisterLink; otherwise the
                // orphaned JSON is removed, ignoring delete errors.
                try { if (file != null) File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return false;
            }
        }
        internal static bool Queue(string directory, string activation)
        {
            Uri uri;
            Guid id;
            if (!Uri.TryCreate(activation, UriKind.Absolute, out uri) || uri.Scheme != Scheme || uri.Host != "event" || !Guid.TryParseExact(uri.AbsolutePath.TrimStart('/'), "N", out id)) return false;
            string requestDirectory = Requests(directory);
            try
            {
                if (!File.Exists(Path.Combine(Links(directory), id.ToString("N") + ".json"))) return false;
                Directory.CreateDirectory(requestDirectory);
                string file = Path.Combine(requestDirectory, Guid.NewGuid().ToString("N"));
                // The content is written to .tmp and then renamed to .open, so Take, which only
                // lists *.open, never reads a half-written request.
                File.WriteAllText(file + ".tmp", id.ToString("N"), new UTF8Encoding(false));
                File.Move(file + ".tmp", file + ".open");
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Returns an empty list when the request folder is missing. Requests are handled oldest
        /// first by creation time.
        /// </summary>
        internal static List<EventTarget> Take(string directory)
        {
            var targets = new List<EventTarget>();
            string requestDirectory = Requests(directory);
            if (!Directory.Exists(requestDirectory)) return targets;
            foreach (var file in Directory.EnumerateFiles(requestDirectory, "*.open").OrderBy(File.GetCreationTimeUtc))
            {
                try
                {
                    string text = File.ReadAllText(file);
                    // The request is deleted before its content is parsed, so a malformed request
                    // or a missing or unreadable link file is dropped rather than retried.
                    // Failures are skipped silently.
                    File.Delete(file);
                    Guid id;
                    if (!Guid.TryParseExact(text, "N", out id)) continue;
                    string link = Path.Combine(Links(directory), id.ToString("N") + ".json");
                    // JavaScriptSerializer fills the public fields back from the JSON that
                    // RegisterLink wrote. The link file is left in place.
                    targets.Add(new JavaScriptSerializer().Deserialize<EventTarget>(File.ReadAllText(link)));
                }
                catch (Exception) { }
            }
            return targets;
        }
    }
}

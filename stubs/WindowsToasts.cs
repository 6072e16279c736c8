// Stand-in for the Windows toast API (Windows.UI.Notifications, Windows.Data.Xml.Dom), which does not exist outside
// Windows. Only the members WindowsEvents calls. A shown toast is appended as one line to toasts.log in the
// application's data folder: app id, launch link, texts, and "popup" or "history".
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument : System.Xml.XmlDocument { }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser, DisabledByGroupPolicy, DisabledByManifest }

    public sealed class ToastNotification
    {
        public ToastNotification(Windows.Data.Xml.Dom.XmlDocument content) { Content = content; }
        public Windows.Data.Xml.Dom.XmlDocument Content { get; private set; }
        public DateTimeOffset? ExpirationTime { get; set; }
        public bool SuppressPopup { get; set; }
    }

    public sealed class ToastNotifier
    {
        readonly string applicationId;
        internal ToastNotifier(string applicationId) { this.applicationId = applicationId; }
        public NotificationSetting Setting { get { return NotificationSetting.Enabled; } }
        public void Show(ToastNotification notification)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveScoreDesktop");
            Directory.CreateDirectory(directory);
            var texts = notification.Content.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(node => node.InnerText.Replace('\t', ' ').Replace('\n', ' '));
            string line = string.Join("\t", new[] { applicationId, notification.Content.DocumentElement.GetAttribute("launch") }.Concat(texts)) + "\t" + (notification.SuppressPopup ? "history" : "popup") + "\n";
            File.AppendAllText(Path.Combine(directory, "toasts.log"), line, new UTF8Encoding(false));
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId) { return new ToastNotifier(applicationId); }
    }
}

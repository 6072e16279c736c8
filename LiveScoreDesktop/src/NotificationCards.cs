using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace LiveScoreDesktop
{
    /// <summary>
    /// Small borderless cards in the lower right corner of the working area. Made on a UI thread,
    /// Present may be called from any thread; the cards themselves live on the maker's thread.
    /// </summary>
    internal sealed class NotificationCards : IDisposable
    {
        private sealed class Card : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }
        }

        private readonly string directory;
        private readonly Control owner = new Control();
        private readonly List<Card> open = new List<Card>();
        private readonly DeskTheme theme = new DeskTheme();
        private readonly Font bold = new Font("Segoe UI", 10, FontStyle.Bold);

        public NotificationCards(string directory)
        {
            this.directory = directory;
            // The handle ties Invoke to the thread that made the cards.
            GC.KeepAlive(owner.Handle);
        }

        /// <summary>
        /// Returns false, showing nothing, when Windows holds notifications back. Unless test, the
        /// card is also kept in Windows' notification history.
        /// </summary>
        public bool Present(string title, string text, EventTarget target, bool sound, bool test)
        {
            if (!WindowsEvents.CanPresent()) return false;
            owner.Invoke((MethodInvoker)delegate { Show(title, text, target); });
            if (sound) SystemSounds.Asterisk.Play();
            if (!test) WindowsEvents.TryShow(directory, title, text, target, true);
            return true;
        }

        private void Show(string title, string text, EventTarget target)
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Card card = new Card
            {
                FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual, Size = new Size(360, 92),
                BackColor = theme.Raised, ForeColor = Color.White, Cursor = Cursors.Hand
            };
            // Cards stack upwards from the corner, 8 px apart.
            card.Location = new Point(area.Right - card.Width - 12, area.Bottom - (card.Height + 8) * (open.Count + 1));
            Label heading = new Label { Text = title ?? "TT Live", Font = bold, ForeColor = theme.Accent, Bounds = new Rectangle(14, 10, 332, 24), AutoEllipsis = true, UseMnemonic = false };
            Label body = new Label { Text = text ?? "", Bounds = new Rectangle(14, 36, 332, 48), AutoEllipsis = true, UseMnemonic = false };
            card.Controls.Add(heading);
            card.Controls.Add(body);
            Timer timer = new Timer { Interval = 8000 };
            EventHandler click = delegate
            {
                card.Close();
                if (target != null) WindowsEvents.Open(directory, target);
            };
            card.Click += click; heading.Click += click; body.Click += click;
            timer.Tick += delegate { card.Close(); };
            card.FormClosed += delegate { timer.Dispose(); open.Remove(card); };
            open.Add(card);
            card.Show();
            timer.Start();
        }

        public void Dispose()
        {
            foreach (Card card in open.ToArray()) card.Close();
            owner.Dispose();
            bold.Dispose();
        }
    }
}

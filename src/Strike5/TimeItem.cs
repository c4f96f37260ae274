using System;
using System.Drawing;
using System.Threading;

namespace Strike5
{
    /// <summary>
    /// Shows the time, its separator blinking each second while it is active
    /// </summary>
    internal sealed class TimeItem : OledMenuItem
    {
        private const int BLINK_INTERVAL = 1000;

        public TimeItem(ImageUpdatedDelegate screenUpdate, SegmentColourChangeDelegate segmentUpdate)
            : base(screenUpdate, segmentUpdate)
        {
            m_fontBrush = new SolidBrush(FontColour);
            m_blinkTimer = new Timer(Event_Blink);
        }

        /// <summary>
        /// Starts blinking when this item is shown, stops when it is not
        /// </summary>
        protected override void IsActiveChanged()
        {
            if (IsActive)
            {
                m_blinkTimer.Change(0, BLINK_INTERVAL);
            }
            else
            {
                m_blinkTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Draws the time with the separator shown or hidden in turn and sends it
        /// </summary>
        private void Event_Blink(object state)
        {
            lock (ScreenLock)
            {
                if (!IsActive)
                {
                    return;
                }

                m_showSeparator = !m_showSeparator;
                DateTime now = DateTime.Now;

                Screen = NewBlankPage();
                DrawTime(Screen, now.Hour, now.Minute, m_showSeparator, m_font, m_fontBrush, int.MinValue, int.MinValue);
                Refresh();
            }
        }

        #region MemberData
        private readonly Font m_font = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold);
        private readonly Brush m_fontBrush;
        private readonly Timer m_blinkTimer;
        private bool m_showSeparator;
        #endregion //MemberData
    }
}

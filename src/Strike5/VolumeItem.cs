using System.Drawing;
using System.Drawing.Drawing2D;

namespace Strike5
{
    /// <summary>
    /// Shows the master volume, its number and its level as an arc: Up and Down change it, Select
    /// mutes it, and while it is muted the segment display shows the mute colour
    /// </summary>
    internal sealed class VolumeItem : OledMenuItem
    {
        private const int VOLUME_STEP = 5;

        public VolumeItem(ImageUpdatedDelegate screenUpdate, SegmentColourChangeDelegate segmentUpdate)
            : base(screenUpdate, segmentUpdate)
        {
            m_fontBrush = new SolidBrush(FontColour);
        }

        public override void ButtonPressed(OledAppButtons button, bool pressedState)
        {
            if (!pressedState)
            {
                return;
            }

            switch (button)
            {
                case OledAppButtons.Up:
                    AudioManager.Instance.MasterVolume += VOLUME_STEP;
                    break;
                case OledAppButtons.Down:
                    AudioManager.Instance.MasterVolume -= VOLUME_STEP;
                    break;
                case OledAppButtons.Select:
                    AudioManager.Instance.Mute = !AudioManager.Instance.Mute;
                    break;
            }
        }

        /// <summary>
        /// Follows the master volume while this item is shown
        /// </summary>
        protected override void IsActiveChanged()
        {
            if (IsActive)
            {
                AudioManager.Instance.OnMasterVolumeChanged += Event_OnMasterVolumeChanged;
                Event_OnMasterVolumeChanged(AudioManager.Instance.MasterVolume, AudioManager.Instance.Mute);
            }
            else
            {
                AudioManager.Instance.OnMasterVolumeChanged -= Event_OnMasterVolumeChanged;
            }
        }

        /// <summary>
        /// Draws the volume and sends it, and the segment colour when the mute has changed
        /// </summary>
        private void Event_OnMasterVolumeChanged(int vol, bool mute)
        {
            lock (ScreenLock)
            {
                if (!IsActive)
                {
                    return;
                }

                Screen = NewBlankPage();
                using (Graphics drawGfx = Graphics.FromImage(Screen))
                {
                    drawGfx.SmoothingMode = SmoothingMode.AntiAlias;
                    drawGfx.DrawArc(ArcColourPen, InnerSquare, -90, 360 * vol / 100);
                }
                DrawString(Screen, vol.ToString(), m_font, m_fontBrush, int.MinValue, int.MinValue);
                Refresh();

                Color segmentColour = mute ? Color.Red : Color.Transparent;
                if (segmentColour != SegmentColour)
                {
                    SegmentColour = segmentColour;
                    SendSegmentUpdate();
                }
            }
        }

        #region MemberData
        private readonly Font m_font = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold);
        private readonly Brush m_fontBrush;
        #endregion //MemberData
    }
}

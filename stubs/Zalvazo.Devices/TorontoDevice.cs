// Stand-in for the maker's device library (Zalvazo.Devices): the keyboard's HID half. It writes the
// segment colour to a file beside its own and reports the button lines that are appended to another.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Zalvazo.Devices
{
    public class TorontoDevice : Device
    {
        /// <summary>
        /// The HID device interface.
        /// </summary>
        public static readonly Guid InterfaceGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private const int LISTEN_INTERVAL = 100;

        private readonly object m_lock = new object();
        private Timer m_listenTimer;
        private int m_buttonLines;

        /// <summary>
        /// A button report: the button's number and whether it is pressed or released.
        /// </summary>
        public delegate void ButtonReportDelegate(uint button, bool pressed);

        public TorontoDevice(string linkName)
            : base(linkName)
        {
        }

        public event ButtonReportDelegate OnButtonReport;

        /// <summary>
        /// Shows the colour on the segment display: written as ARGB hex to LinkName.segment.
        /// </summary>
        public void SetSegmentColour(Color colour)
        {
            File.WriteAllText(LinkName + ".segment", colour.ToArgb().ToString("X8") + Environment.NewLine);
        }

        /// <summary>
        /// Reports each line ("button pressed", pressed being 1 or 0) appended to LinkName.buttons from now on.
        /// </summary>
        public void StartListen()
        {
            lock (m_lock)
            {
                m_buttonLines = ReadButtonLines().Length - 1;
                m_listenTimer = new Timer(state => ReportButtons(), null, LISTEN_INTERVAL, LISTEN_INTERVAL);
            }
        }

        public void StopListen()
        {
            lock (m_lock)
            {
                if (m_listenTimer != null)
                {
                    m_listenTimer.Dispose();
                    m_listenTimer = null;
                }
            }
        }

        private string[] ReadButtonLines()
        {
            string path = LinkName + ".buttons";
            return File.Exists(path) ? File.ReadAllText(path).Split('\n') : new string[] { string.Empty };
        }

        private void ReportButtons()
        {
            lock (m_lock)
            {
                // The last piece is a line that is not finished yet.
                string[] lines = ReadButtonLines();
                for (; m_listenTimer != null && m_buttonLines < lines.Length - 1; m_buttonLines++)
                {
                    string[] words = lines[m_buttonLines].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    uint button;
                    if (words.Length == 2 && uint.TryParse(words[0], out button) && OnButtonReport != null)
                    {
                        OnButtonReport(button, words[1] == "1");
                    }
                }
            }
        }
    }
}

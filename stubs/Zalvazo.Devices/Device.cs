// Stand-in for the maker's device library (Zalvazo.Devices), which is not to be had: a device is a
// file in one folder, and the keyboard behind it is the files beside that file. See the README.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalvazo.Devices
{
    /// <summary>
    /// A plugged device: a file whose name is its link name (vid_XXXX, pid_XXXX, its interface's guid at
    /// the end) and whose text is its serial number.
    /// </summary>
    public class Device
    {
        private string m_serialNumber;

        public Device(string linkName)
        {
            LinkName = linkName;
            string name = Path.GetFileName(linkName);
            Vid = ReadId(name, "vid_");
            Pid = ReadId(name, "pid_");
        }

        /// <summary>
        /// The device's path: the file in the devices folder.
        /// </summary>
        public string LinkName { get; private set; }

        public ushort Vid { get; private set; }

        public ushort Pid { get; private set; }

        /// <summary>
        /// Reads the serial number from the device's file the first time it is asked for.
        /// </summary>
        /// <returns>The serial number, or null when the device is gone</returns>
        public string GetSerialNumberFromDeviceMemory()
        {
            if (m_serialNumber == null && File.Exists(LinkName))
            {
                m_serialNumber = File.ReadAllText(LinkName).Trim();
            }
            return m_serialNumber;
        }

        private static ushort ReadId(string name, string prefix)
        {
            Match match = Regex.Match(name, prefix + "([0-9a-f]{4})", RegexOptions.IgnoreCase);
            return match.Success ? ushort.Parse(match.Groups[1].Value, NumberStyles.HexNumber) : (ushort)0;
        }
    }

    public class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(Device device)
        {
            Device = device;
        }

        public Device Device { get; private set; }
    }
}

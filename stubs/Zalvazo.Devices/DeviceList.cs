// Stand-in for the maker's device library (Zalvazo.Devices): lists and watches the device files of one
// interface in the folder that ZALVAZO_DEVICES names (default: "devices" in the working directory). A file
// is a plugged device once it holds its serial number; each list raises its events one at a time, on its
// own listener thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Zalvazo.Devices
{
    public class DeviceList
    {
        private const int LISTEN_INTERVAL = 200;

        private readonly string m_folder;
        private readonly string m_guidEnding;
        private readonly object m_lock = new object();
        private HashSet<string> m_known = new HashSet<string>();
        private Timer m_listenTimer;

        public DeviceList(Guid interfaceGuid)
        {
            m_folder = Environment.GetEnvironmentVariable("ZALVAZO_DEVICES");
            if (string.IsNullOrEmpty(m_folder))
            {
                m_folder = "devices";
            }
            m_guidEnding = interfaceGuid.ToString("B");
        }

        public event EventHandler<DeviceChangeEventArgs> OnDeviceAdded;
        public event EventHandler<DeviceChangeEventArgs> OnDeviceRemoved;

        /// <summary>
        /// Raises OnDeviceAdded for each device of this interface that is plugged now.
        /// </summary>
        public void EnumerateExistingDevices()
        {
            Update();
        }

        /// <summary>
        /// Watches the folder: raises OnDeviceAdded and OnDeviceRemoved as device files come and go.
        /// </summary>
        public void StartListen()
        {
            if (m_listenTimer == null)
            {
                m_listenTimer = new Timer(state => Update(), null, LISTEN_INTERVAL, LISTEN_INTERVAL);
            }
        }

        private void Update()
        {
            lock (m_lock)
            {
                HashSet<string> present;
                try
                {
                    present = new HashSet<string>(Directory.Exists(m_folder)
                        ? Directory.GetFiles(m_folder).Where(file => file.EndsWith(m_guidEnding, StringComparison.OrdinalIgnoreCase) && new FileInfo(file).Length > 0)
                        : Enumerable.Empty<string>());
                }
                catch (IOException)
                {
                    // A file went while the folder was read: the next look sees it gone.
                    return;
                }

                foreach (string linkName in m_known.Where(file => !present.Contains(file)))
                {
                    if (OnDeviceRemoved != null)
                    {
                        OnDeviceRemoved(this, new DeviceChangeEventArgs(new Device(linkName)));
                    }
                }
                foreach (string linkName in present.Where(file => !m_known.Contains(file)))
                {
                    if (OnDeviceAdded != null)
                    {
                        OnDeviceAdded(this, new DeviceChangeEventArgs(new Device(linkName)));
                    }
                }
                m_known = present;
            }
        }
    }
}

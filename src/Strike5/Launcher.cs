/*
 * Pairs the two USB interfaces of each keyboard, an OLED bulk device and a HID device, and runs
 * one Strike5 for each complete pair. Two device lists report arrivals and removals. An arriving
 * interface with the configured vendor and product ids is matched to a pending StrikeDevice by the
 * serial number read from its memory, or it starts a new one. Once a pending entry has both
 * halves, it becomes a Strike5, is started if the launcher is running, and leaves the pending
 * list. m_strikeDeviceListLock guards the pending list and m_strikeListLock guards the running
 * list.
 */
using System.Collections.Generic;
using System.Linq;

using Zalvazo;
using Zalvazo.Helpers;

namespace Strike5
{
	internal sealed class Launcher
	{
		private ushort m_testVid; 
		private ushort m_testPid;
		private bool m_started;

        private readonly Zalvazo.Devices.DeviceList m_oledDevices = new Zalvazo.Devices.DeviceList(
                Zalvazo.Devices.BulkDevice.OledBulkEndpointDevice.InterfaceGuid);
		private readonly Zalvazo.Devices.DeviceList m_hidDevices = new Zalvazo.Devices.DeviceList(
                Zalvazo.Devices.TorontoDevice.InterfaceGuid);

		private object m_strikeListLock = new object();
		private object m_strikeDeviceListLock = new object();
		List<Strike5> m_strikeList = new List<Strike5>();
		List<StrikeDevice> m_strikeDeviceList = new List<StrikeDevice>();

		/// <summary>
		/// Handlers are attached before enumeration and listening begin, so any add or remove event
		/// those calls raise reaches them.
		/// </summary>
		public Launcher(ushort vid, ushort pid)
		{
			m_testVid = vid;
			m_testPid = pid;

			m_oledDevices.OnDeviceAdded += Event_OnOledDeviceAdded;
			m_oledDevices.OnDeviceRemoved += Event_OnOledDeviceRemoved;
			m_hidDevices.OnDeviceAdded += Event_OnHidDeviceAdded;
			m_hidDevices.OnDeviceRemoved += Event_OnHidDeviceRemoved;
			m_oledDevices.EnumerateExistingDevices();
			m_hidDevices.EnumerateExistingDevices();
			m_oledDevices.StartListen();
			m_hidDevices.StartListen();
		}

		/// <summary>
		/// m_started is set under the same lock that AddCompleteStrikeDevices takes, so each
		/// Strike5 built later is either started here or started when it is added. A second call
		/// while already started returns at once.
		/// </summary>
		public void Start()
		{
			if (m_started)
			{
				return;
			}

            lock (m_strikeListLock)
            {
                foreach (Strike5 strikeDevice in m_strikeList)
                {
                    strikeDevice.Start();
                }

                m_started = true;
            }
		}
		/// <summary>
		/// Running Strike5 objects are stopped but stay in the list, so a later Start restarts
		/// them.
		/// </summary>
		public void Stop()
		{
			if (!m_started)
			{
				return;
			}

            lock (m_strikeListLock)
            {
                foreach (Strike5 strikeDevice in m_strikeList)
                {
                    strikeDevice.Stop();
                }

                m_started = false;
            }
		}

		private void Event_OnHidDeviceAdded(object sender, Zalvazo.Devices.DeviceChangeEventArgs e)
		{
            // One half at a time, so that the two halves of a keyboard find each other.
            lock (m_strikeDeviceListLock)
            {
                HidDeviceAdded(e.Device);
            }
		}
		/// <summary>
		/// The ids are checked before the device is opened. A later interface with the same serial
		/// finds the entry created by the first one and fills in the other half.
		/// </summary>
		private void HidDeviceAdded(Zalvazo.Devices.Device device)
		{
			if (device.Vid != m_testVid)
			{
				return;
			}
			if (device.Pid != m_testPid)
			{
				return;
			}

        	Zalvazo.Devices.TorontoDevice hid = new Zalvazo.Devices.TorontoDevice(device.LinkName);
			// A null or empty serial never matches, so such an interface always gets a new entry
			// of its own.
			StrikeDevice strikeDevice 
                = FindStrikeDevice(hid.GetSerialNumberFromDeviceMemory());
			if (strikeDevice == null)
			{
				strikeDevice = new StrikeDevice();
                // The caller already holds this lock. Monitor locks are reentrant, so taking it
                // again on the same thread does not block.
                lock (m_strikeDeviceListLock)
                {
                    m_strikeDeviceList.Add(strikeDevice);
                }
			}

			strikeDevice.Hid = hid;

			// See if we have a complete device to add.
			AddCompleteStrikeDevices();
		}
		private void Event_OnHidDeviceRemoved(object sender, Zalvazo.Devices.DeviceChangeEventArgs e)
		{
			RemoveStrike5(e.Device.LinkName);
		}

		private void Event_OnOledDeviceAdded(object sender, Zalvazo.Devices.DeviceChangeEventArgs e)
		{
            // One half at a time, so that the two halves of a keyboard find each other.
            lock (m_strikeDeviceListLock)
            {
                OledDeviceAdded(e.Device);
            }
		}
		private void OledDeviceAdded(Zalvazo.Devices.Device device)
		{
            // The OLED device object is created first, because the id checks below read the ids
            // from it.
            Zalvazo.Devices.BulkDevice.OledBulkEndpointDevice oled 
                = new Zalvazo.Devices.BulkDevice.OledBulkEndpointDevice(device.LinkName);

			if (oled.Vid != m_testVid)
			{
				return;
			}
			if (oled.Pid != m_testPid)
			{
				return;
			}

			StrikeDevice strikeDevice 
                = FindStrikeDevice(oled.GetSerialNumberFromDeviceMemory());
			if (strikeDevice == null)
			{
				strikeDevice = new StrikeDevice();
                lock (m_strikeDeviceListLock)
                {
                    m_strikeDeviceList.Add(strikeDevice);
                }
			}

			strikeDevice.Oled = oled;

			// See if we have a complete device to add.
			AddCompleteStrikeDevices();
		}
		private void Event_OnOledDeviceRemoved(object sender, Zalvazo.Devices.DeviceChangeEventArgs e)
		{
			RemoveStrike5(e.Device.LinkName);
		}

		/// <summary>
		/// Returns the first pending entry whose OLED or HID half reports the given serial,
		/// compared ordinally and so case-sensitively. Each comparison reads the serial again from
		/// the stored device.
		/// </summary>
		private StrikeDevice FindStrikeDevice(string serialNumber)
		{
			StrikeDevice foundDevice = null;

			if (string.IsNullOrEmpty(serialNumber))
			{
				return foundDevice;
			}

            lock (m_strikeDeviceListLock)
            {
                foreach (StrikeDevice strikeDevice in m_strikeDeviceList)
                {
                    if (strikeDevice.Oled != null)
                    {
                        if (string.CompareOrdinal(serialNumber, strikeDevice.Oled.GetSerialNumberFromDeviceMemory()) == 0)
                        {
                            foundDevice = strikeDevice;
                            break;
                        }
                    }
                    if (strikeDevice.Hid != null)
                    {
                        if (string.CompareOrdinal(serialNumber, strikeDevice.Hid.GetSerialNumberFromDeviceMemory()) == 0)
                        {
                            foundDevice = strikeDevice;
                            break;
                        }
                    }
                }
            }
			return foundDevice;
		}
		/// <summary>
		/// Iterates over a snapshot so that complete entries can be removed from the pending list
		/// inside the loop. If the launcher is already started, a new Strike5 is started before it
		/// is added, so it never sits in the running list unstarted.
		/// </summary>
		private void AddCompleteStrikeDevices()
		{
			foreach(StrikeDevice strikeDevice in m_strikeDeviceList.ToArray())
			{
				if (strikeDevice.IsComplete)
				{
					Strike5 newStrike = new Strike5(strikeDevice);

                    lock (m_strikeListLock)
                    {
                        if (m_started)
                        {
                            newStrike.Start();
                        }

                        m_strikeList.Add(newStrike);
                    }
					
                    lock (m_strikeDeviceListLock)
                    {
                        m_strikeDeviceList.Remove(strikeDevice);
                    }
				}
			}
		}
		/// <summary>
		/// Matches either half's link name through IsMe, then stops and removes the first match.
		/// The snapshot lets the list change inside the loop.
		/// </summary>
		private void RemoveStrike5(string linkName)
		{
            lock (m_strikeListLock)
            {
                foreach (Strike5 strike5 in m_strikeList.ToArray())
                {
                    if (strike5.IsMe(linkName))
                    {
                        strike5.Stop();
                        m_strikeList.Remove(strike5);
                        break;
                    }
                }
            }
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Resources;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Threading;
using System.Xml.Serialization;

using Zalvazo;
using Zalvazo.Devices.BulkDevice;
using Zalvazo.Helpers;

namespace Strike5
{
    /// <summary>
    /// The two halves of one keyboard, paired by their serial number.
    /// </summary>
    internal sealed class StrikeDevice
    {
        public OledBulkEndpointDevice Oled { get; set; }

        public Zalvazo.Devices.TorontoDevice Hid { get; set; }

        /// <summary>
        /// Gets whether both halves are there.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return Oled != null && Hid != null;
            }
        }
    }

    /// <summary>
    /// One keyboard: shows its items on the OLED screen and hands its button presses to the active one.
    /// </summary>
    internal sealed class Strike5
    {
        #region Fields

        /// <summary>
        /// The keyboard's USB vendor id.
        /// </summary>
        public const ushort Vid = 0x0738;

        /// <summary>
        /// The keyboard's USB product id.
        /// </summary>
        public const ushort Pid = 0x5005;

        /// <summary>
        /// The pair is always complete here, because Launcher builds a Strike5 only from a
        /// StrikeDevice whose IsComplete is true.
        /// </summary>
        private readonly StrikeDevice m_device;
        private readonly OledMenuItem[] m_items;
        private readonly Queue<InputButtonInfo> m_buttonQueue = new Queue<InputButtonInfo>();
        private readonly AutoResetEvent m_buttonSignal = new AutoResetEvent(false);
        private Thread m_buttonThread;
        private volatile bool m_started;
        /// <summary>
        /// Index into m_items. Only Start, Stop and the button thread change it.
        /// </summary>
        private int m_activeItem;

        #endregion

        public Strike5(StrikeDevice device)
        {
            m_device = device;
            // This order is the Left and Right cycle; index 0 is active on the first Start.
            m_items = new OledMenuItem[]
            {
                new TimeItem(Event_ScreenUpdate, Event_SegmentColourChange),
                new VolumeItem(Event_ScreenUpdate, Event_SegmentColourChange)
            };
        }

        /// <summary>
        /// Shows the active item and starts taking the keyboard's button reports.
        /// </summary>
        public void Start()
        {
            if (m_started)
            {
                return;
            }

            // Set before the thread starts, because the thread loop exits at once while m_started
            // is false.
            m_started = true;
            m_buttonThread = new Thread(ButtonThread);
            m_buttonThread.IsBackground = true;
            m_buttonThread.Start();

            // Hooked before StartListen so that no report arrives without a handler.
            m_device.Hid.OnButtonReport += Event_OnButtonReport;
            m_device.Hid.StartListen();
            m_items[m_activeItem].IsActive = true;
        }

        /// <summary>
        /// Stops taking button reports and the active item.
        /// </summary>
        public void Stop()
        {
            if (!m_started)
            {
                return;
            }

            // No new reports are queued from here on, so the thread can be ended before the item
            // is deactivated.
            m_device.Hid.StopListen();
            m_device.Hid.OnButtonReport -= Event_OnButtonReport;
            m_started = false;
            // Wakes the thread from WaitOne; with m_started false, both of its loops end.
            m_buttonSignal.Set();
            // Stop must not run on the button thread itself, or Join would wait forever.
            m_buttonThread.Join();
            m_items[m_activeItem].IsActive = false;
        }

        /// <summary>
        /// Gets whether the link name is that of either half of this keyboard.
        /// </summary>
        public bool IsMe(string linkName)
        {
            // Link names are compared without regard to case, against both halves.
            return string.Equals(linkName, m_device.Oled.LinkName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(linkName, m_device.Hid.LinkName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hands each queued button report to the active item; Left and Right change the active item.
        /// </summary>
        private void ButtonThread()
        {
            // One AutoResetEvent wake can stand for several reports, so the inner loop drains the
            // queue after each wake.
            while (m_started)
            {
                m_buttonSignal.WaitOne();

                InputButtonInfo buttonInfo;
                // m_started is checked for each report, so Stop does not wait for a long backlog.
                while (m_started && (buttonInfo = NextButton()) != null)
                {
                    OledAppButtons button = (OledAppButtons)buttonInfo.Button;
                    if (button == OledAppButtons.Left || button == OledAppButtons.Right)
                    {
                        // Left and Right act only on press; their releases are dropped and never
                        // reach an item.
                        if (buttonInfo.Pressed)
                        {
                            m_items[m_activeItem].IsActive = false;
                            // Adding Length - 1 steps back by one without a negative remainder.
                            // Example with 3 items: Left from 0 gives (0 + 2) % 3 = 2.
                            m_activeItem = (m_activeItem + (button == OledAppButtons.Right ? 1 : m_items.Length - 1)) % m_items.Length;
                            m_items[m_activeItem].IsActive = true;
                        }
                    }
                    else
                    {
                        // Every other button, including unknown numbers, goes to the active item
                        // on both press and release.
                        m_items[m_activeItem].ButtonPressed(button, buttonInfo.Pressed);
                    }
                }
            }
        }

        private InputButtonInfo NextButton()
        {
            // The queue is shared with Event_OnButtonReport on the device thread, and Queue is not
            // thread-safe.
            lock (m_buttonQueue)
            {
                return m_buttonQueue.Count > 0 ? m_buttonQueue.Dequeue() : null;
            }
        }

        /// <summary>
        /// Only queues the report, so item work runs on the button thread and not inside the device
        /// callback.
        /// </summary>
        private void Event_OnButtonReport(uint button, bool pressed)
        {
            lock (m_buttonQueue)
            {
                m_buttonQueue.Enqueue(new InputButtonInfo(button, pressed));
            }
            // Set outside the lock. A Set made while the thread is busy stays signalled, so the
            // report is picked up on the next pass.
            m_buttonSignal.Set();
        }

        private void Event_ScreenUpdate(System.Drawing.Bitmap image)
        {
            m_device.Oled.SendImage(image);
        }

        private void Event_SegmentColourChange(OledMenuItem sender)
        {
            // Reads the sender's current SegmentColour at the time of the call.
            m_device.Hid.SetSegmentColour(sender.SegmentColour);
        }
    }

    internal class InputButtonInfo
    {
        public uint Button
        {
            get
            {
                return m_button;
            }
        }
        public bool Pressed
        {
            get
            {
                return m_pressed;
            }
        }

        public InputButtonInfo(uint button, bool pressed)
        {
            m_button = button;
            m_pressed = pressed;
        }

        private uint m_button;
        private bool m_pressed;
    }

    /// <summary>
    /// Singleton over MCAudio.Audio. Any exception there marks the audio as disconnected, and the
    /// next access tries to connect again.
    /// </summary>
    public sealed class AudioManager
    {
        #region Fields

        private const int VOLUME_MAX = 100;
        private const int VOLUME_MIN = 0;

        private Boolean m_audioDeviceConnected;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioManager"/> class.
        /// Prevents a default instance of the <see cref="AudioManager"/> class from being created.
        /// </summary>
        private AudioManager()
        {
        }

        /// <summary>
        /// Delegate that notifies when volume changes.
        /// </summary>
        /// <param name="vol">The vol.</param>
        /// <param name="mute">if set to <c>true</c> [mute].</param>
        public delegate void VolumeChangeNotification(int vol, bool mute);

        /// <summary>
        /// Event that notifies when master volume changes.
        /// </summary>
        public event VolumeChangeNotification OnMasterVolumeChanged;

        /// <summary>
        /// Event that notifies when microphone volume changes.
        /// </summary>
        public event VolumeChangeNotification OnMicrophoneVolumeChanged;

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static AudioManager Instance
        {
            get
            {
                // Double-checked locking; instance is volatile, so the second check sees an
                // instance made by another thread.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new AudioManager();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets or sets the master volume.
        /// </summary>
        /// <value>The master volume.</value>
        public int MasterVolume
        {
            get
            {
                // If audio not working just return 0
                int result = 0;
                // Reading AudioDeviceConnected may reconnect, so a getter can subscribe the change
                // handlers as a side effect.
                if (AudioDeviceConnected)
                {
                    try
                    {
                        result = MCAudio.Audio.Instance.MasterVolume;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
                return result;
            }

            set
            {
                // If audio not working don't set it.
                if (AudioDeviceConnected)
                {
                    try
                    {
                        // Clamped first, so both the audio system and the event get the clamped
                        // value.
                        value = VolumeBounds(value);
                        MCAudio.Audio.Instance.MasterVolume = value;
                        if (OnMasterVolumeChanged != null)
                        {
                            OnMasterVolumeChanged(value, Mute);
                        }
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }                 
                }
                else
                {
                    // While no audio device is reachable, listeners are told 0.
                    if (OnMasterVolumeChanged != null)
                    {
                        OnMasterVolumeChanged(0, Mute);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the mic volume.
        /// </summary>
        /// <value>The mic volume.</value>
        public int MicVolume
        {
            get
            {
                // If audio not working just return 0
                int result = 0;
                if (AudioDeviceConnected)
                {
                    try
                    {
                        result = MCAudio.Audio.Instance.MicrophoneVolume;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
                return result;
            }

            set
            {
                // If audio not working don't set it.
                if (AudioDeviceConnected)
                {
                    try
                    {
                        value = VolumeBounds(value);
                        MCAudio.Audio.Instance.MicrophoneVolume = value;
                        if (OnMicrophoneVolumeChanged != null)
                        {
                            OnMicrophoneVolumeChanged(value, MicrophoneMute);
                        }
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
                else
                {
                    if (OnMicrophoneVolumeChanged != null)
                    {
                        OnMicrophoneVolumeChanged(0, MicrophoneMute);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [mute].
        /// </summary>
        /// <value><c>true</c> if [mute]; otherwise, <c>false</c>.</value>
        public bool Mute
        {
            get
            {
                // If audio not working just return false
                bool result = false;
                if (AudioDeviceConnected)
                {
                    try
                    {
                        result = MCAudio.Audio.Instance.Mute;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
                return result;
            }

            set
            {
                // If audio not working don't set it.
                if (AudioDeviceConnected)
                {
                    try
                    {
                        MCAudio.Audio.Instance.Mute = value;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [microphone mute].
        /// </summary>
        /// <value><c>true</c> if [microphone mute]; otherwise, <c>false</c>.</value>
        public bool MicrophoneMute
        {
            get
            {
                // If audio not working just return false
                bool result = false;
                if (AudioDeviceConnected)
                {
                    try
                    {
                        result = MCAudio.Audio.Instance.MicrophoneMute;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
                return result;
            }

            set
            {
                // If audio not working don't set it.
                if (AudioDeviceConnected)
                {
                    try
                    {
                        MCAudio.Audio.Instance.MicrophoneMute = value;
                    }
                    catch (Exception)
                    {
                        AudioDeviceConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [audio device connected].
        /// </summary>
        /// <value><c>true</c> if [audio device connected]; otherwise, <c>false</c>.</value>
        private Boolean AudioDeviceConnected
        {
            // While disconnected, every read tries to connect, and a successful read can return
            // true.
            get
            {
                if (!m_audioDeviceConnected)
                {
                    ConnectToWindowsAudioSystem();
                }

                return m_audioDeviceConnected;
            }

            set
            {
                m_audioDeviceConnected = value;
            }
        }

        /// <summary>
        /// Makes sure the volume is within 0 .. 100
        /// </summary>
        /// <param name="volume">The volume.</param>
        /// <returns></returns>
        public int VolumeBounds(int volume)
        {
            // Example: 150 becomes 100 and -5 becomes 0.
            if (volume > VOLUME_MAX)
            {
                volume = VOLUME_MAX;
            }

            if (volume < VOLUME_MIN)
            {
                volume = VOLUME_MIN;
            }


            return volume;
        }


        /// <summary>
        /// Connects to the windows audio system.
        /// </summary>
        private void ConnectToWindowsAudioSystem()
        {
            try
            {
                // Each handler is removed before it is added, so repeated reconnects leave one
                // subscription each.
                MCAudio.Audio.Instance.OnMasterVolumeChanged -= Event_OnMasterVolumeChanged;
                MCAudio.Audio.Instance.OnMasterVolumeChanged += Event_OnMasterVolumeChanged;
                MCAudio.Audio.Instance.OnMicrophoneVolumeChanged -= Event_OnMicrophoneVolumeChanged;
                MCAudio.Audio.Instance.OnMicrophoneVolumeChanged += Event_OnMicrophoneVolumeChanged;
                AudioDeviceConnected = true;
            }
            catch (Exception)
            {
                AudioDeviceConnected = false;
            }
        }


        private static volatile AudioManager instance;

        private static object syncRoot = new Object();

        /// <summary>
        /// Event_s the on microphone volume changed.
        /// </summary>
        /// <param name="vol">The vol.</param>
        /// <param name="mute">if set to <c>true</c> [mute].</param>
        private void Event_OnMicrophoneVolumeChanged(int vol, bool mute)
        {
            // Forwards MCAudio notifications unchanged to this class's subscribers.
            if (OnMicrophoneVolumeChanged != null)
            {
                OnMicrophoneVolumeChanged(vol, mute);
            }
        }

        /// <summary>
        /// Event_s the on master volume changed.
        /// </summary>
        /// <param name="vol">The vol.</param>
        /// <param name="mute">if set to <c>true</c> [mute].</param>
        private void Event_OnMasterVolumeChanged(int vol, bool mute)
        {
            if (OnMasterVolumeChanged != null)
            {
                OnMasterVolumeChanged(vol, mute);
            }
        }
    }
}

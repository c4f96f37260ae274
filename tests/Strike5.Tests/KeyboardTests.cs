/*
 * Drives the keyboard program end to end through files. Each test points ZALVAZO_DEVICES at its
 * own temp folder, writes device files there for the OLED and HID halves, and starts a Launcher.
 * It then watches the OLED's PNG and the HID's segment file while appending button lines. The stub
 * device list finds files on a timer, so every check after a plug or a press polls with WaitFor or
 * sleeps. AudioManager.Instance and the environment variable are shared by the whole process, so
 * test parallelization is turned off for the assembly and the constructor resets the volume.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Strike5.Tests
{
    /// <summary>
    /// The program's jobs, run as App.Main runs them: a Launcher on a folder of stand-in device files.
    /// </summary>
    public class KeyboardTests : IDisposable
    {
        /// <summary>
        /// The interface guids in the braced, lowercase form whose file-name endings the stub
        /// DeviceList matches, ignoring case; they equal TorontoDevice.InterfaceGuid and
        /// OledBulkEndpointDevice.InterfaceGuid.
        /// </summary>
        private const string HID_GUID = "{4d1e55b2-f16f-11cf-88cb-001111000030}";
        private const string OLED_GUID = "{5b8a7c3e-2d41-4f6b-9e0a-7c1d3f5b2a96}";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "strike5-" + Guid.NewGuid().ToString("N"));
        private Launcher m_launcher;

        public KeyboardTests()
        {
            Directory.CreateDirectory(m_folder);
            // The stub DeviceList reads this variable once, in its constructor, so it has to be
            // set before any list is made, which means before Start.
            Environment.SetEnvironmentVariable("ZALVAZO_DEVICES", m_folder);
            // Each test starts at volume 50 and unmuted; the VolumeItem test counts on this when
            // it expects 55 after one Up.
            AudioManager.Instance.MasterVolume = 50;
            AudioManager.Instance.Mute = false;
        }

        public void Dispose()
        {
            // Tests that never call Start have no launcher to stop; the folder is removed in every
            // case.
            if (m_launcher != null)
            {
                m_launcher.Stop();
            }
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void PairedHalvesAreStartedAndTheOledShowsTheTime()
        {
            // Only the OLED half is plugged, so right after Start no screen has been written.
            string oled = Plug("usb", OLED_GUID, Strike5.Pid, "SN1");
            Start();
            Assert.False(File.Exists(oled + ".png"));

            string hid = Plug("hid", HID_GUID, Strike5.Pid, "SN1");
            // Once the HID half with the same serial appears, the pair starts and a first screen
            // is written; it lacks the arc blue, so it is not the volume item.
            Assert.True(WaitFor(() => File.Exists(oled + ".png")));
            Assert.False(HasArcColour(oled));
        }

        [Fact]
        public void HalvesWithOtherIdsOrSerialsAreLeftAlone()
        {
            // One pair shares a serial but has pid 0x1234; the other has the right pid but
            // different serials, SN2 and SN3. After a second, neither OLED has been sent a screen.
            string otherPid = Plug("usb", OLED_GUID, 0x1234, "SN1");
            Plug("hid", HID_GUID, 0x1234, "SN1");
            string otherSerial = Plug("usb", OLED_GUID, Strike5.Pid, "SN2");
            Plug("hid", HID_GUID, Strike5.Pid, "SN3");
            Start();

            Thread.Sleep(1000);
            Assert.False(File.Exists(otherPid + ".png"));
            Assert.False(File.Exists(otherSerial + ".png"));
        }

        [Fact]
        public void UnpluggingAHalfStopsTheKeyboard()
        {
            string oled = Plug("usb", OLED_GUID, Strike5.Pid, "SN1");
            string hid = Plug("hid", HID_GUID, Strike5.Pid, "SN1");
            Start();
            Assert.True(WaitFor(() => File.Exists(oled + ".png")));

            // The stub sees the deleted HID file as an unplug within its 200 ms poll. The PNG is
            // then removed, and since the time item redraws every second, a keyboard still running
            // would write a new one within the 1.5 s wait.
            File.Delete(hid);
            Thread.Sleep(500);
            File.Delete(oled + ".png");
            Thread.Sleep(1500);
            Assert.False(File.Exists(oled + ".png"));
        }

        [Fact]
        public void VolumeItemChangesVolumeAndMuteAndShowsTheMuteColour()
        {
            string oled = Plug("usb", OLED_GUID, Strike5.Pid, "SN1");
            string hid = Plug("hid", HID_GUID, Strike5.Pid, "SN1");
            Start();
            Assert.True(WaitFor(() => File.Exists(oled + ".png")));

            // Right moves to the volume item, whose arc shows the blue.
            Press(hid, OledAppButtons.Right);
            Assert.True(WaitFor(() => HasArcColour(oled)));

            Press(hid, OledAppButtons.Up);
            // One Up adds the step of 5 to the 50 set in the constructor.
            Assert.True(WaitFor(() => AudioManager.Instance.MasterVolume == 55));

            Press(hid, OledAppButtons.Select);
            // The item writes the segment colour only when it changes, so the file first appears
            // on this mute, holding red as ARGB hex.
            Assert.True(WaitFor(() => File.Exists(hid + ".segment")));
            Assert.True(AudioManager.Instance.Mute);
            Assert.Equal(Color.Red.ToArgb().ToString("X8"), File.ReadAllText(hid + ".segment").Trim());

            // Unmuted, the segment display is cleared; Left from the first item comes round to the last.
            Press(hid, OledAppButtons.Select);
            // Color.Transparent as ARGB is 0x00FFFFFF, which is written as 00FFFFFF.
            Assert.True(WaitFor(() => File.ReadAllText(hid + ".segment").Trim() == "00FFFFFF"));
            Press(hid, OledAppButtons.Left);
            Assert.True(WaitFor(() => !HasArcColour(oled)));
            Press(hid, OledAppButtons.Left);
            Assert.True(WaitFor(() => HasArcColour(oled)));
            // Down takes the step off again: 55 - 5 = 50.
            Press(hid, OledAppButtons.Down);
            Assert.True(WaitFor(() => AudioManager.Instance.MasterVolume == 50));
        }

        [Fact]
        public void AudioManagerKeepsVolumesWithinBoundsAndRaisesItsEvents()
        {
            // The handlers are removed in finally, because AudioManager.Instance outlives the test
            // and would keep calling them.
            int masterEvents = 0;
            int lastMicrophone = -1;
            AudioManager.VolumeChangeNotification master = (vol, mute) => masterEvents++;
            AudioManager.VolumeChangeNotification microphone = (vol, mute) => lastMicrophone = vol;
            AudioManager.Instance.OnMasterVolumeChanged += master;
            AudioManager.Instance.OnMicrophoneVolumeChanged += microphone;
            try
            {
                // AudioManager holds the volumes between 0 and 100: 150 becomes 100, and -20
                // becomes 0, and the microphone handler is given the bounded value.
                AudioManager.Instance.MasterVolume = 150;
                Assert.Equal(100, AudioManager.Instance.MasterVolume);
                Assert.True(masterEvents > 0);

                AudioManager.Instance.MicVolume = -20;
                Assert.Equal(0, AudioManager.Instance.MicVolume);
                Assert.Equal(0, lastMicrophone);

                AudioManager.Instance.MicrophoneMute = true;
                Assert.True(AudioManager.Instance.MicrophoneMute);
                AudioManager.Instance.MicrophoneMute = false;
            }
            finally
            {
                AudioManager.Instance.OnMasterVolumeChanged -= master;
                AudioManager.Instance.OnMicrophoneVolumeChanged -= microphone;
            }
        }

        private void Start()
        {
            // Made only after the constructor has set ZALVAZO_DEVICES; Dispose stops it.
            m_launcher = new Launcher(Strike5.Vid, Strike5.Pid);
            m_launcher.Start();
        }

        private string Plug(string kind, string guid, ushort pid, string serial)
        {
            // Builds a name such as usb#vid_xxxx&pid_1234#SN1#{5b8a...}, from which the stub
            // Device reads vid and pid as hex and whose guid ending DeviceList matches. The serial
            // goes into a .tmp file that is then moved into place, so the list never sees the
            // device file empty. The list skips empty files and does not match the .tmp name.
            string linkName = Path.Combine(m_folder, string.Format("{0}#vid_{1:x4}&pid_{2:x4}#{3}#{4}", kind, Strike5.Vid, pid, serial, guid));
            File.WriteAllText(linkName + ".tmp", serial);
            File.Move(linkName + ".tmp", linkName);
            return linkName;
        }

        private static void Press(string hid, OledAppButtons button)
        {
            // Appends a press line and a release line, e.g. "3 1\n3 0\n" for button 3; the stub
            // reports only finished lines, and the items act on the press alone.
            File.AppendAllText(hid + ".buttons", string.Format("{0} 1\n{0} 0\n", (uint)button));
        }

        /// <summary>
        /// Whether the OLED's last screen holds the blue of the volume arc.
        /// </summary>
        private static bool HasArcColour(string oled)
        {
            // The PNG is read into memory first, so the Bitmap does not hold the file open while
            // the OLED stub replaces it.
            using (Bitmap screen = new Bitmap(new MemoryStream(File.ReadAllBytes(oled + ".png"))))
            {
                for (int x = 0; x < screen.Width; x++)
                {
                    for (int y = 0; y < screen.Height; y++)
                    {
                        Color pixel = screen.GetPixel(x, y);
                        // Any pixel with blue above 200 and red below 60 counts as the arc's blue.
                        if (pixel.B > 200 && pixel.R < 60)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times, 100 ms apart, which is about five seconds, before giving up
            // with false.
            for (int tries = 0; tries < 50; tries++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}

// Stand-in for the maker's device library (Zalvazo.Devices): the keyboard's OLED half. It writes each
// screen that it is sent as a PNG beside its file.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Zalvazo.Devices.BulkDevice
{
    public class OledBulkEndpointDevice : Device
    {
        /// <summary>
        /// The OLED's bulk endpoint device interface.
        /// </summary>
        public static readonly Guid InterfaceGuid = new Guid("5B8A7C3E-2D41-4F6B-9E0A-7C1D3F5B2A96");

        private readonly object m_lock = new object();

        public OledBulkEndpointDevice(string linkName)
            : base(linkName)
        {
        }

        /// <summary>
        /// Shows the image on the OLED: LinkName.png is replaced by it whole.
        /// </summary>
        public void SendImage(Bitmap image)
        {
            lock (m_lock)
            {
                string path = LinkName + ".png";
                image.Save(path + ".tmp", ImageFormat.Png);
                if (File.Exists(path))
                {
                    File.Replace(path + ".tmp", path, null);
                }
                else
                {
                    File.Move(path + ".tmp", path);
                }
            }
        }
    }
}

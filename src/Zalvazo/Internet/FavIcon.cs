using System;
using System.Net.NetworkInformation;
using System.Net.Cache;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalvazo.Internet
{
    /// <summary>
    /// Class used for obtaining FavIcons for a website.
    /// </summary>
    public static class FavIcon
    {
        /// <summary>
        /// Gets the FavIcon of the given website
        /// </summary>
        /// <returns></returns>
        public static ImageSource FromUrl(string url) {
            // Url's constructor fetches the page and probes the icon synchronously, so this blocks
            // on the network.
            Url imageSource = new Url(url);
            return new BitmapImage(new Uri(imageSource.FavIconLink));
        }
    }

    public static class Connection
    {
        public static bool IsInternetConnected()
        {
            int flags;

            // flags receives the connection type but is not used; only the boolean result matters.
            return SafeNativeMethods.InternetGetConnectedState(out flags, 0);
        }
    }
}

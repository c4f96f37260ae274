using System;
using System.Drawing;

using Zalvazo;
using Zalvazo.Internet;

namespace ZalvazoExample
{
    /// <summary>
    /// Uses the Zalvazo library as a caller would: a page's title and favicon link, then a launch string's
    /// type and name, and its launch.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: ZalvazoExample.exe ADDRESS LAUNCH_STRING");
                return;
            }

            Url url = new Url(args[0]);
            Console.WriteLine("Page title: " + url.PageTitle);
            Console.WriteLine("Favicon link: " + url.FavIconLink);

            // The item is given an image, so that it does not fetch its icon from the Windows shell.
            AppLaunchItem item = new AppLaunchItem();
            if (!item.SetLaunchString(args[1], new Bitmap(48, 48)))
            {
                Console.WriteLine("Not a file, folder or link: " + args[1]);
                return;
            }
            Console.WriteLine("Type: " + item.ProgramType);
            Console.WriteLine("Name: " + item.Name);
            item.Launch();
        }
    }
}

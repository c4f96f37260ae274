/*
 * Starts a Launcher for the keyboard's ids, then blocks the main thread forever.
 */
using System.Threading;

namespace Strike5
{
    public class App
    {
        public static void Main()
        {
            new Launcher(Strike5.Vid, Strike5.Pid).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

/*
 * Tests the Zalvazo library through its public calls. Each test gets a fresh temp folder and an
 * HttpListener on a free loopback port. A background thread serves that listener: it answers three
 * fixed paths and gives 404 for the rest. Url is checked against those pages and against an
 * address where nothing answers. AppLaunchItem and Url.Launch run a shell script written into the
 * temp folder, which proves a launch by moving a marker file holding its arguments into place, so
 * these tests need /bin/sh and chmod. Dispose closes the listener, which ends the serving thread,
 * and then removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using Zalvazo;
using Zalvazo.Helpers;
using Zalvazo.Internet;

namespace Strike5.Tests
{
    /// <summary>
    /// The Zalvazo library through its public calls: Url against a local HttpListener, AppLaunchItem on a temp folder.
    /// </summary>
    public class ZalvazoTests : IDisposable
    {
        /// <summary>
        /// Port 1 on loopback, where the tests count on nothing listening, so every request to it
        /// fails.
        /// </summary>
        private const string NOT_ANSWERING = "http://127.0.0.1:1/";

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "zalvazo-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_address;

        public ZalvazoTests()
        {
            Directory.CreateDirectory(m_folder);

            // Binding port 0 lets the system pick a free port; the TcpListener is stopped at once
            // so the HttpListener can take that port.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            m_address = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port + "/";
            freePort.Stop();

            m_listener.Prefixes.Add(m_address);
            m_listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing makes the blocked GetContext in Serve throw, which ends that thread.
            m_listener.Close();
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void UrlFindsTheTitleAndTheFavIconLinkInThePagesHeadOrNone()
        {
            Url page = new Url(m_address + "icon.html");
            Assert.True(page.IsValid);
            Assert.Equal("Strike Test Page", page.PageTitle);
            // The head's relative href, Icons/Strike.png, is resolved against the page's address.
            Assert.Equal(m_address + "Icons/Strike.png", page.FavIconLink);

            // No link in the head, and no /favicon.ico to fall back on.
            Url plain = new Url(m_address + "plain.html");
            Assert.Equal("Plain Page", plain.PageTitle);
            Assert.Null(plain.FavIconLink);
        }

        [Fact]
        public void UrlOfAnAddressThatDoesNotAnswerHasNoInfo()
        {
            Url url = new Url(NOT_ANSWERING);
            Assert.False(url.IsValid);
            Assert.Null(url.PageTitle);
            Assert.Null(url.FavIconLink);
            // Exists asks the address itself: false for the dead port, true for a page that
            // answers 200.
            Assert.False(Url.Exists(NOT_ANSWERING));
            Assert.True(Url.Exists(m_address + "plain.html"));
        }

        [Fact]
        public void UrlLaunchFallsBackToTheDefaultAddress()
        {
            string script = MakeScript("launched");
            // Launch tries the first address and, when it does not answer, the second. With both
            // dead it returns false; with the script as the second, it starts the script and
            // returns true.
            Assert.False(Url.Launch(NOT_ANSWERING, NOT_ANSWERING));
            Assert.True(Url.Launch(NOT_ANSWERING, script));
            Assert.True(WaitForFile(Path.Combine(m_folder, "launched")));
        }

        [Fact]
        public void AppLaunchItemClassifiesFilesFoldersAndLinksAndLaunchesAFile()
        {
            string script = MakeScript("launched");
            AppLaunchItem item = new AppLaunchItem();

            // The ☺ splits the launch string into path and arguments. Programming keeps the whole
            // string, Name is the file name without its extension, and Launch hands --verbose to
            // the script, which writes it to the marker.
            Assert.True(item.SetLaunchString(script + "☺--verbose", new Bitmap(48, 48)));
            Assert.Equal(AppLaunchItem.PROGRAM_TYPE.FILE, item.ProgramType);
            Assert.Equal(script + "☺--verbose", item.Programming);
            Assert.Equal("tool", item.Name);
            item.Launch();
            Assert.True(WaitForFile(Path.Combine(m_folder, "launched")));
            Assert.Equal("--verbose", File.ReadAllText(Path.Combine(m_folder, "launched")).Trim());

            // A folder, a bare host name and a missing path give DIRECTORY, LINK and NOT_SET in
            // turn; the missing path is refused, and the refusal resets the type.
            Assert.True(item.SetLaunchString(m_folder, new Bitmap(48, 48)));
            Assert.Equal(AppLaunchItem.PROGRAM_TYPE.DIRECTORY, item.ProgramType);

            Assert.True(item.SetLaunchString("www.example.com", new Bitmap(48, 48)));
            Assert.Equal(AppLaunchItem.PROGRAM_TYPE.LINK, item.ProgramType);

            Assert.False(item.SetLaunchString(Path.Combine(m_folder, "missing"), new Bitmap(48, 48)));
            Assert.Equal(AppLaunchItem.PROGRAM_TYPE.NOT_SET, item.ProgramType);
            // The overload without an image is also refused on an empty string, and it leaves Name
            // empty.
            Assert.False(item.SetLaunchString(string.Empty));
            Assert.Equal(string.Empty, item.Name);
        }

        [Fact]
        public void AppLaunchItemExpandsEveryVariableEvenAfterAShorterValue()
        {
            string script = MakeScript("launched");
            // The variable's name is longer than its value. With a 40-character folder, the
            // 62-character %ZALVAZO_TEST_FOLDER_...% becomes 40 characters, so the text after it
            // moves left by 22, and the second variable must still be found and expanded.
            string folderVariable = "ZALVAZO_TEST_FOLDER_" + new string('X', m_folder.Length);
            Environment.SetEnvironmentVariable(folderVariable, m_folder);
            Environment.SetEnvironmentVariable("ZALVAZO_TEST_FILE", "tool.sh");

            AppLaunchItem item = new AppLaunchItem();
            Assert.True(item.SetLaunchString("%" + folderVariable + "%/%ZALVAZO_TEST_FILE%", new Bitmap(48, 48)));
            // With both variables expanded, the string is m_folder/tool.sh, the script's own path.
            Assert.Equal(script, item.Programming);
        }

        [Fact]
        public void ImageHelpersResizeKeepsTheAspectRatioAndShrinksOnly()
        {
            using (Bitmap wide = new Bitmap(100, 50))
            {
                // KeepAspectRatio fits 100x50 into 48x48 by the tighter scale, 48/100 = 0.48,
                // giving 48x24. None stretches to 48x48. ShrinkOnly leaves an image already
                // smaller than 200x200 at 100x50.
                Assert.Equal(new Size(48, 24), ImageHelpers.Resize(wide, 48, 48, ImageHelpers.ResizeFlags.KeepAspectRatio).Size);
                Assert.Equal(new Size(48, 48), ImageHelpers.Resize(wide, 48, 48, ImageHelpers.ResizeFlags.None).Size);
                Assert.Equal(new Size(100, 50), ImageHelpers.Resize(wide, 200, 200, ImageHelpers.ResizeFlags.ShrinkOnly).Size);
            }
        }

        [Fact]
        public void SerialisationRoundTripsThroughBase64()
        {
            List<string> values = new List<string> { "Strike", "5" };
            string base64 = Serialisation.SerializeObjectAsBase64String(values);
            Assert.Equal(values, Serialisation.DeserializeBase64StringToObject<List<string>>(base64));
            // Three bytes that hold no serialised object give null rather than an exception.
            Assert.Null(Serialisation.DeserializeBase64StringToObject<List<string>>(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
        }

        /// <summary>
        /// An executable tool.sh in the temp folder that writes its arguments to the named file there when it runs.
        /// </summary>
        private string MakeScript(string marker)
        {
            string script = Path.Combine(m_folder, "tool.sh");
            string markerFile = Path.Combine(m_folder, marker);
            // The script writes to a .tmp name and then moves it, so WaitForFile sees the marker
            // only once it holds the whole line; chmod makes the script executable so it can be
            // started by its path.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + markerFile + ".tmp' && mv '" + markerFile + ".tmp' '" + markerFile + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            return script;
        }

        private static bool WaitForFile(string path)
        {
            // Waits up to about five seconds, 50 checks 100 ms apart, then reports whether the
            // file is there.
            for (int tries = 0; tries < 50 && !File.Exists(path); tries++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path);
        }

        /// <summary>
        /// Serves a page with an icon link, a page without one, and the icon.
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request comes; once Dispose closes the listener, it throws
                    // and the thread returns.
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                // The leading slash is cut, so a request for /Icons/Strike.png matches
                // Icons/Strike.png.
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body = null;
                if (path == "icon.html")
                {
                    body = Encoding.UTF8.GetBytes("<html>\n<head>\n<meta charset=\"utf-8\">\n<title>Strike Test Page</title>\n<link rel=\"icon\" href=\"Icons/Strike.png\">\n</head><body>hello</body>\n</html>\n");
                }
                else if (path == "plain.html")
                {
                    body = Encoding.UTF8.GetBytes("<html>\n<head>\n<title>Plain Page</title>\n</head>\n</html>\n");
                }
                else if (path == "Icons/Strike.png")
                {
                    body = new byte[] { 0x89, 0x50, 0x4e, 0x47 };
                }

                // Any other path, /favicon.ico among them, gets 404 with no body.
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                // Closing sends the response before the loop waits for the next request.
                context.Response.Close();
            }
        }
    }
}

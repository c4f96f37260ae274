/*
 * Holds one launchable target, which may be a file, a folder or a web link, together with its
 * icon, and starts it on request. SetLaunchString expands %NAME% environment variables and tries
 * the text as an existing file, then as a directory, then as a string beginning with http or www,
 * recording the type it found. When no image is given, file and folder icons are fetched on a new
 * thread and link favicons through an asynchronous Url lookup, and each fetch raises Update on
 * completion. Launch expands the stored string again, splits off the arguments at ARGS_SEPERATOR
 * and passes both to Process.Start.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Net;

using Zalvazo.Helpers;
using Zalvazo.Internet;

namespace Zalvazo
{
    public class AppLaunchItem
    {
        public enum PROGRAM_TYPE
        {
            NOT_SET,
            LINK,
            FILE,
            DIRECTORY
        }

        /// <summary>
        /// Update is raised when AppImage is set and after a background icon fetch; for files and
        /// folders it fires on the fetching thread. FailedToGetIcon is raised synchronously when no
        /// image is supplied.
        /// </summary>
        public event EventHandler Update;
        public event EventHandler FailedToGetIcon;

        /// <summary>
        /// Edge length in pixels that a downloaded favicon is resized to, keeping its aspect ratio.
        /// </summary>
        const int FAV_ICON_SUGGESTED_SIZE = 48;

        /// <summary>
        /// Implements a singleton pattern, helps synchronize stuff
        /// </summary>
        private sealed class ThreadSync
        {
            private static volatile ThreadSync instance;
            private static readonly object syncRoot = new Object();

            private ThreadSync()
            {
                // The event starts signalled, so the first icon fetch runs at once. Each later
                // fetch waits until the running one calls Set, which makes file icon fetches run
                // one at a time across all items.
                ThreadWait = new AutoResetEvent(true);
            }

            public static ThreadSync Instance
            {
                get
                {
                    // The outer test skips the lock once the instance exists. The inner test stops
                    // two threads that both saw null from creating two instances.
                    if (instance == null)
                    {
                        lock (syncRoot)
                        {
                            if (instance == null)
                                instance = new ThreadSync();
                        }
                    }

                    return instance;
                }
            }

            public AutoResetEvent ThreadWait { get; private set; }
        }


        /// <summary>
        /// Divides the target from its arguments inside Programming. The separator stays in the
        /// stored string and is split out again by Launch and Name.
        /// </summary>
        const string ARGS_SEPERATOR = "☺";
        /// <summary>
        /// Marks both ends of an environment variable name, as in %NAME%.
        /// </summary>
        const char ENV_SEPERATOR = '%';
        /// <summary>
        /// Member variable used to hold the item's image.
        /// </summary>
        Bitmap m_appImage;
        /// <summary>
        /// Flag indicating if we are still updated or not.
        /// </summary>
        public bool WaitingForUpdate { get; private set; }
        /// <summary>
        /// Detected type of programming object.
        /// </summary>
        public PROGRAM_TYPE ProgramType { get; private set; }
        /// <summary>
        /// Image to use when displaying the item.
        /// </summary>
        public Bitmap AppImage
        {
            get { return m_appImage; }

            // Assigning through this setter raises Update. Internal paths write m_appImage
            // directly and raise no event of their own.
            set
            {
                m_appImage = value;
                if (Update != null)
                {
                    Update.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Programming set.
        /// </summary>
        public string Programming { get; private set; }

        /// <summary>
        /// Get the application name.
        /// </summary>
        public string Name
        {
            get
            {
                if (string.IsNullOrEmpty(Programming))
                {
                    return string.Empty;
                }

                // For a stored 'C:\Tools\app.exe' followed by the separator and '-v', the part
                // before the separator is 'C:\Tools\app.exe', so the result is 'app'.
                return Path.GetFileNameWithoutExtension(Programming.Split(new string[] { ARGS_SEPERATOR }, StringSplitOptions.None)[0]);
            }
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AppLaunchItem()
        {
            WaitingForUpdate = false;
            ProgramType = PROGRAM_TYPE.NOT_SET;
        }

        /// <summary>
        /// Provide the object with a shallow copy operation.
        /// </summary>
        /// <returns>A shallow copy of this object.</returns>
        public AppLaunchItem Clone()
        {
            // MemberwiseClone copies references, so the copy shares the same Bitmap and the event
            // handlers subscribed at the time of cloning.
            return MemberwiseClone() as AppLaunchItem;
        }

        public void Launch()
        {
            // Any exception from expansion or Process.Start is swallowed, so a target that cannot
            // be started fails silently.
            try
            {
                string launch = Programming;
                string args = launch; //default to executable
                string procArgs = string.Empty;

                int indexArgs = 0;

                // Only non-link types are expanded and split. A LINK passes the stored URL as the
                // file name with no arguments.
                switch (ProgramType)
                {
                    case PROGRAM_TYPE.NOT_SET: //has no program to call, so call enviroment/explorer
                    case PROGRAM_TYPE.FILE:
                    case PROGRAM_TYPE.DIRECTORY: //expand enviroment variables
                        launch = ExpandEnviromentVars(Programming);
                        args = launch;
                        indexArgs = launch.IndexOf(ARGS_SEPERATOR);

                        // A separator at index 0 is not split off. The +1 skips the one-character
                        // separator: 'a.exe' followed by the separator and '-v' gives indexArgs 5,
                        // file 'a.exe' and arguments '-v'.
                        if (indexArgs > 0)
                        {
                            args = launch.Substring(0, indexArgs);
                            procArgs = launch.Substring(indexArgs + 1);
                        }
                        break;

                    default:
                        break;
                }

                Process.Start(new ProcessStartInfo(args, procArgs));
                return;
            }
            catch
            {
            }
        }


        public bool SetLaunchString(string programming)
        {
            return SetLaunchString(programming, null); //defaults to icon if null
        }

        /// <summary>
        /// Resets ProgramType, then tries file, directory and URL in that order; the first that
        /// succeeds sets Programming and ProgramType. Null or empty input clears the item and
        /// returns false without raising any event. Input that matches none of the three returns
        /// false and leaves Programming unchanged.
        /// </summary>
        public bool SetLaunchString(string programming, Bitmap image)
        {
            bool success = false;

            if (string.IsNullOrEmpty(programming))
            {
                ProgramType = PROGRAM_TYPE.NOT_SET;
                Programming = string.Empty;
                m_appImage = null;
                return false;
            }

            ProgramType = PROGRAM_TYPE.NOT_SET;

            // Start with Files.
            success = ProcessFile(programming, image);

            // Directory.
            if (!success)
            {
                success = ProcessDirectory(programming, image);
            }

            // Link.
            if (!success)
            {
                success = ProcessUrl(programming, image);
            }

            return success;
        }


        private bool ProcessFile(string programming, Bitmap image)
        {
            bool success = false; //default

            // Quotes are trimmed only after expansion and only at the two ends. The arguments
            // substring starts at the separator itself, so the stored Programming still contains
            // it, while File.Exists sees only the path before it.
            string file = ExpandEnviromentVars(programming);
            
            //trim end of quotes
            file = file.Trim(new char[] { '\"' });

            //cut the argument seperator, the arguments stay in the programming for Launch
            string arguments = string.Empty;
            if (file.Contains(ARGS_SEPERATOR))
            {
                arguments = file.Substring(file.IndexOf(ARGS_SEPERATOR));
                file = file.Substring(0, file.IndexOf(ARGS_SEPERATOR));
            }

            if (File.Exists(file))
            {
                ProgramType = PROGRAM_TYPE.FILE;
                Programming = file + arguments;

                // For a null image, SetImage raises FailedToGetIcon before the fetch thread
                // starts, so handlers see the failure first and an Update once the icon arrives.
                SetImage(image);
                if (image == null)
                {
                    // Go and fetch it.
                    WaitingForUpdate = true;
                    (new Thread(Thread_GetFileBitmap)).Start(file);
                }
                success = true;
            }

            return success;
        }
        private bool ProcessDirectory(string programming, Bitmap image)
        {
            bool success = false;
            // The directory path is stored without quote trimming or argument splitting, and the
            // fetch thread receives that same path.
            string directory = ExpandEnviromentVars(programming);
            if (Directory.Exists(directory))
            {
                Programming = directory;
                ProgramType = PROGRAM_TYPE.DIRECTORY;

                SetImage(image);
                if (image == null)
                {
                    // Go and fetch it.
                    WaitingForUpdate = true;
                    (new Thread(Thread_GetFileBitmap)).Start(Programming);
                }
                success = true;
            }

            return success;
        }
        private bool ProcessUrl(string programming, Bitmap image)
        {
            // is this a link?
            if (programming.StartsWith("http", StringComparison.OrdinalIgnoreCase) || 
                programming.StartsWith("www", StringComparison.OrdinalIgnoreCase))
            {
                ProgramType = PROGRAM_TYPE.LINK;
            }
            else
            {
                return false;
            }

            Programming = programming;

            SetImage(image);
            if (image == null)
            {
                Url url = new Url();
                url.InfoFromUrlAsync(Programming, Event_UpdateUrlInfo);
                WaitingForUpdate = true;
            }
            return true;
        }
        private void Event_UpdateUrlInfo(Url info)
        {
            // An invalid result returns at once, leaving Programming and the image unchanged.
            if (!info.IsValid)
            {
                return;
            }

            // Start with Url and the Url favicon.
            ProgramType = PROGRAM_TYPE.LINK;

            //if its invalid try create a new Uniform Resource Identifier
            if (!Programming.StartsWith("http"))
            {
                Programming = "http://" + Programming;
            }

            if (!string.IsNullOrEmpty(info.FavIconLink))
            {
                // Try to download the fav ICON.
                try
                {
                    // The favicon is downloaded synchronously on the callback's thread. A failure
                    // while downloading or decoding is swallowed and the image stays as it was.
                    WebRequest request = WebRequest.Create(info.FavIconLink);
                    WebResponse response = request.GetResponse();

                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    Bitmap image = new Bitmap(reader.BaseStream);

                    // Hug and squeeze to the right size.
                    image = ImageHelpers.Resize(image, FAV_ICON_SUGGESTED_SIZE, 
                        FAV_ICON_SUGGESTED_SIZE, ImageHelpers.ResizeFlags.KeepAspectRatio);
                    SetImage(image);
                }
                catch (Exception)
                {
                }
            }

            // Not needed now, but if we ever add any other info, this will prepare the ground.
            if (Update != null)
            {
                // Raised whether or not a favicon was obtained.
                Update.Invoke(this, null);
            }

            WaitingForUpdate = false;
        }
        private void Thread_GetFileBitmap(object args)
        {
            // Prepare the thread Atom.
            string strFile = args as string;
            Thread.CurrentThread.Name = "Thread: " + strFile;

            // Waits for the shared event, so only one fetch runs at a time. The Set below releases
            // the next waiting thread.
            ThreadSync.Instance.ThreadWait.WaitOne();

            if (!string.IsNullOrEmpty(strFile))
            {
                //this gets just the icon, so you dont need to try and resize this bitmap
                Bitmap image = FileIcon.GetFileBitmap(strFile, FileIcon.Size.Pixels_48);

                // A null icon keeps any earlier image, and Update is raised either way.
                if (image != null)
                {
                    m_appImage = image; //this is more efficient this way
                }
            }

            // Release the Critical Section Atomic event, now the UI thread can Painting or whatever.
            ThreadSync.Instance.ThreadWait.Set();


            if (Update != null)
            {
                Update.Invoke(this, null);
            }
            WaitingForUpdate = false;
        }

        /// <summary>
        /// A null image only raises FailedToGetIcon. A non-null image is stored without raising
        /// Update, unlike the AppImage setter.
        /// </summary>
        private void SetImage(Bitmap image)
        {
            if (image == null)
            {
                if (FailedToGetIcon != null)
                {
                    FailedToGetIcon.Invoke(this, null);
                }
            }
            else
            {
                m_appImage = image;
            }
        }

        private delegate string ExpandStringConvertDelegate(string conversion);

        private string ExpandEnviromentVars(string input)
        {
            return ExpandString(input, ENV_SEPERATOR, EnviromentVarLookup);
        }

        /// <summary>
        /// Compares the name with every environment variable, ignoring case. An unknown name is
        /// returned unchanged, which ExpandString takes to mean no substitution.
        /// </summary>
        private string EnviromentVarLookup(string input)
        {
            string returnVal = input; //default

            var envVars = Environment.GetEnvironmentVariables();

            foreach (System.Collections.DictionaryEntry var in envVars)
            {
                if (string.Equals(input, (string)var.Key, StringComparison.InvariantCultureIgnoreCase))
                {
                    returnVal = (string)var.Value;
                    break;
                }
            }

            return returnVal;
        }
        /// <summary>
        /// Scans pairs of separators from left to right. For 'x%HOME%\y' with HOME set to 'h':
        /// start becomes 2, end is 6, toConvert is 'HOME', and every '%HOME%' is replaced, giving
        /// 'xh\y'. count then becomes 2-1+1 = 2, and the loop ends because no separator remains. An
        /// unknown name leaves count just past its closing separator, and a lone % ends the loop
        /// through the -1 check.
        /// </summary>
        private string ExpandString(string input, char seperator, ExpandStringConvertDelegate converter)
        {
            string sepStr = seperator.ToString();

            if (input.Contains(sepStr))
            {
                int start = -1, end = -1;
                int count = 0;
                // The length test keeps Substring in range once count passes the last character.
                while(input.Length >= count && input.Substring(count).Contains(sepStr))
                {
                    start = input.IndexOf(seperator, count);
                    count = start += 1;
                    end = input.IndexOf(seperator, count);
                    count = end + 1;

                    if (start == -1 || end == -1)
                    {
                        break;
                    }

                    if (start < end)
                    {
                        string toConvert = input.Substring(start, end - start);
                        string converted = converter(toConvert.Trim(seperator));
                        if (string.Compare(toConvert, converted) != 0)
                        {
                            input = input.Replace(sepStr + toConvert + sepStr, converted);
                            count = start - 1 + converted.Length;
                        }
                    }
                }
            }
            return input;
        }
    }
}

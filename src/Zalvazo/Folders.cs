/*
 * Builds folder paths, some relative to the directory of the executing assembly and others from
 * shell special folders looked up by CSIDL through SHGetFolderPathW. A subfolder can be joined
 * onto a special folder. A failed lookup gives an empty string, while Manuals gives null when
 * resolving the assembly location throws.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;

namespace Zalvazo
{
    public static class Folders
    {
        /// <summary>
        /// Goes one level up from the assembly folder: an assembly in X\bin gives
        /// "X\bin\..\Manuals\", with the ".." left unresolved. Any exception leaves the result
        /// null.
        /// </summary>
        public static string Manuals {
            get {
                string appPath = null;

                try {
                    appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    appPath += "\\..\\Manuals\\";
                } catch {
                }

                return appPath;
            }
        }

        /// <summary>
        /// Appends the subfolder only when Manuals produced a path, so null or empty passes through
        /// unchanged.
        /// </summary>
        public static string Manuals_Cyborg {
            get {
                string manuals = Manuals;

                if (!string.IsNullOrEmpty(manuals)) {
                    return manuals + "Cyborg\\";
                } else {
                    return manuals;
                }
            }
        }

        /// <summary>
        /// Unlike Manuals, this has no try/catch, so any exception from reading the assembly
        /// location reaches the caller.
        /// </summary>
        public static string Controllers
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Controllers\\";
            }
        }

        public static string Views
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Views\\";
            }
        }

        public static string StartMenuPrograms
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_COMMON_PROGRAMS);
            }
        }

        /// <summary>
        /// The extension is returned without a leading dot.
        /// </summary>
        public static string Pr0fileExtension
        {
            get
            {
                return "pr0";
            }
        }

        /// <summary>
        /// Empty string when the Common Documents lookup fails, never the bare subfolder name.
        /// </summary>
        public static string Profile
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_COMMON_DOCUMENTS, "SmartTechnology Profiles");
            }
        }

        public static string LocalSeed
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_APPDATA, @"SmartTechnology\Seeds");
            }
        }

        public static string CommonSeed
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_COMMON_APPDATA, @"SmartTechnology\Seeds");
            }
        }

        public static string Cpl
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_COMMON_APPDATA, @"SmartTechnology\Cpls");
            }
        }

        /// <summary>
        /// Joined by plain concatenation rather than through GetFolder(folder, suffix), so the
        /// empty-path check there does not apply.
        /// </summary>
        public static string Strike7ImageImportDirectory {
            get {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_MYPICTURES) + @"\Strike7 Icon Imports";
            }
        }

        public static string SmartTechnologyAppData
        {
            get
            {
                return GetFolder(SafeNativeMethods.FolderID.CSIDL_COMMON_APPDATA) + @"\SmartTechnology";
            }
        }

        /// <summary>
        /// Gets a specific folder by CSIDL.
        /// </summary>
        /// <param name="folder">The CSIDL of the folder to retrieve.</param>
        /// <returns></returns>
        public static string GetFolder(SafeNativeMethods.FolderID folder)
        {
            string path = string.Empty;
            // Buffer of 512 characters that receives the path.
            StringBuilder stringBuilder = new StringBuilder(512);

            int ret = SafeNativeMethods.SHGetFolderPathW(IntPtr.Zero, (int)folder, IntPtr.Zero, 0, stringBuilder);
            // Only a zero return (S_OK) counts as success; any other result leaves the empty
            // string.
            if (ret == 0)
                path = stringBuilder.ToString();
            return path;
        }

        /// <summary>
        /// Gets a specific folder by CSIDL.
        /// </summary>
        /// <param name="folder">The CSIDL of the folder to retrieve.</param>
        /// <param name="suffix">Appends a subdirectory to the returned path.</param>
        /// <returns></returns>
        public static string GetFolder(SafeNativeMethods.FolderID folder, string suffix)
        {
            string path = GetFolder(folder);
            string fullPath = string.Empty;
            // A failed lookup returns empty rather than the suffix alone.
            if (String.IsNullOrEmpty(path))
                return fullPath;

            try
            {
                // A null or empty suffix returns the folder itself; if Path.Combine throws, for
                // example on invalid characters, the result stays empty.
                if (!string.IsNullOrEmpty(suffix))
                    fullPath = System.IO.Path.Combine(path, suffix);
                else
                    fullPath = path;
            }
            catch {}

            return fullPath;
        }
    }
}

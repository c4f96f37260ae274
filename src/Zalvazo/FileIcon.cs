/*
 * Looks up the icon Windows shows for a file path at 16, 32, 48 or 256 pixels, and can turn either
 * a scaled copy of an image file or that icon into a Bitmap. GetFileIcon asks SHGetFileInfo
 * directly for an icon handle at the two small sizes. For the two large sizes it asks only for the
 * file's index in the system image list, then fetches the icon from the extra-large or jumbo shell
 * image list through the IImageList COM interface. GetFileBitmap calls GetFileIcon and prefers a
 * thumbnail for common image extensions, falling back to the icon. It destroys the icon handle
 * before returning, while Icons from GetFileIcon and GetIconFromFile keep a native handle the
 * caller releases with DestroyIcon. The nested Win32 class holds the P/Invoke signatures, flag
 * values and interop structures these calls use.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SysImage=System.Drawing.Image;

namespace Zalvazo
{
    /// <summary>
    /// This class can be used to get access to the icons Windows uses for a specific file (for example *.exe, *.doc etc.). 
    /// In addition this class can retrieve the thumbnail of image files.
    /// </summary>
    /// <remarks>
    /// Do NOT forget to call DestroyIcon() when you don't need the icon anymore!
    /// </remarks>
    public class FileIcon
    {
        /// <summary>
        /// Gets the icon Windows shows for the given file in the requested size.
        /// </summary>
        public static System.Drawing.Icon GetFileIcon(string fileName, FileIcon.Size size)
        {
            // Stays null on every failure path, so callers must check for null.
            Icon icon = null;
            IntPtr hIcon = IntPtr.Zero;

            Win32.IImageList spiml;

            SHFILEINFO shfileInfo = new SHFILEINFO();

            // SHGFI_ICON makes SHGetFileInfo fill shfileInfo.hIcon; the 16 and 32 pixel cases add
            // a size flag to it.
            uint FlagsBasic = Win32.SHGFI_ICON;

            // A Size value outside the four members matches no case, so hIcon stays zero;
            // FromHandle then fails and null is returned.
            switch (size)
            {
                case Size.Pixels_16:
                    Win32.SHGetFileInfo(fileName, 0, ref shfileInfo, (uint)Marshal.SizeOf(shfileInfo), FlagsBasic | Win32.SHGFI_SMALLICON);
                    hIcon = shfileInfo.hIcon;
                    break;

                // SHGFI_LARGEICON is zero, so this call sends the same flags as SHGFI_ICON alone.
                case Size.Pixels_32:
                    Win32.SHGetFileInfo(fileName, 0, ref shfileInfo, (uint)Marshal.SizeOf(shfileInfo), FlagsBasic | Win32.SHGFI_LARGEICON);
                    hIcon = shfileInfo.hIcon;
                    break;

                case Size.Pixels_48:
                    // Only the system image-list index is requested here; shfileInfo.iIcon is then
                    // looked up in the larger image list.
                    Win32.SHGetFileInfo(fileName, 0, ref shfileInfo, (uint)Marshal.SizeOf(shfileInfo), Win32.SHGFI_SYSICONINDEX);
                    // If the image list cannot be obtained, null is returned and hIcon is never
                    // set.
                    if (Win32.SHGetImageList(Win32.SHIL_EXTRALARGE, ref Win32.ImageListGuid, out spiml) != Win32.S_OK)
                    {
                        return icon;
                    }

                    // On success GetIcon writes a new icon handle into hIcon; any non-S_OK result
                    // returns null.
                    if (spiml.GetIcon(shfileInfo.iIcon, Win32.ILD_TRANSPARENT, ref hIcon) != Win32.S_OK)
                    {
                        return icon;
                    }

                    break;

                case Size.Pixels_256:
                    Win32.SHGetFileInfo(fileName, 0, ref shfileInfo, (uint)Marshal.SizeOf(shfileInfo), Win32.SHGFI_SYSICONINDEX);
                    if (Win32.SHGetImageList(Win32.SHIL_JUMBO, ref Win32.ImageListGuid, out spiml) != Win32.S_OK)
                    {
                        return icon;
                    }

                    if (spiml.GetIcon(shfileInfo.iIcon, Win32.ILD_TRANSPARENT, ref hIcon) != Win32.S_OK)
                    {
                        return icon;
                    }

                    break;
            }

            try {
                // FromHandle wraps the handle without owning it, so it still has to be freed with
                // DestroyIcon; any exception here leaves icon null.
                icon = Icon.FromHandle(hIcon);
            } catch (Exception) { }

            return icon;
        }


        /// <summary>
        /// Returns a Bitmap whose longer side is the requested size for supported image files,
        /// otherwise the shell icon as a Bitmap, or null if both fail.
        /// </summary>
        public static Bitmap GetFileBitmap(string fileName, FileIcon.Size size)
        {
            // Fetched first even for image files, because the icon is the fallback when the
            // thumbnail cannot be made.
            Icon fileIcon = GetFileIcon(fileName, size);
            Bitmap theIcon = null;

            // Lower-cased so that ".JPG" and ".jpg" both match the list below.
            var fileExtension = Path.GetExtension(fileName).ToLower();

            // Some file-types supported by .NET
            if (fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".jpe" ||
                fileExtension == ".jfif" || fileExtension == ".bmp" || fileExtension == ".gif" ||
                fileExtension == ".png" || fileExtension == ".tif" || fileExtension == ".tiff") {
                // Any failure loading or scaling the image leaves theIcon null, so the icon
                // fallback below is used.
                try {
                    // Attempt to resize the image
                    float scaleFactor = (int)size;
                    int thumbnailWidth;
                    int thumbnailHeight;

                    SysImage originalImage = SysImage.FromFile(fileName);

                    // Determine which dimension needs to be scaled more
                    if (originalImage.Width > originalImage.Height) {
                        // The longer side is scaled to the requested size. For a 640x480 image at
                        // Pixels_48, 48/640 = 0.075 gives 48x36; a square image takes the height
                        // branch with the same result.
                        scaleFactor = scaleFactor / originalImage.Width;
                    } else {
                        scaleFactor = scaleFactor / originalImage.Height;
                    }
                    thumbnailWidth = (int)(originalImage.Width * scaleFactor);
                    thumbnailHeight = (int)(originalImage.Height * scaleFactor);

                    // No abort callback or callback data is passed to GetThumbnailImage.
                    SysImage thumbnailImage = originalImage.GetThumbnailImage(thumbnailWidth, thumbnailHeight, null, IntPtr.Zero);

                    // Copying into a new Bitmap lets both source images be disposed straight away.
                    theIcon = new Bitmap(thumbnailImage);
                    thumbnailImage.Dispose();
                    originalImage.Dispose();
                } catch (Exception) {
                }
            }

            // Falls back only when no thumbnail was made, either for a non-image extension or a
            // failed load.
            if (fileIcon != null && theIcon == null) {
                theIcon = fileIcon.ToBitmap();
            }

            // The handle is destroyed whether or not the icon was used, since the returned Bitmap
            // is a separate copy.
            if (fileIcon != null) {
                Win32.DestroyIcon(fileIcon.Handle);
            }

            return theIcon;
        }

        /// <summary>
        /// Releases the native handle behind an Icon from GetFileIcon or GetIconFromFile; a null
        /// icon is ignored.
        /// </summary>
        public static void DestroyIcon(Icon icon)
        {
            if (icon != null) {
                Win32.DestroyIcon(icon.Handle);
            }
        }

        /// <summary>
        /// Shortcut for the first icon in the file, index 0.
        /// </summary>
        public static Icon GetIconFromFile(string Filename)
        {
            return GetIconFromFile(Filename, 0);
        }

        /// <summary>
        /// This method can be used to retrieve the index'th icon from a file such as an .exe or .dll.
        /// </summary>
        /// <param name="Filename">The path to the file to retrieve the icon from.</param>
        /// <param name="index">
        /// The file can contain several icon. Use this parameter to retrieve the index'th one.
        /// In most cases this value will be 0, hence the overload not taking a value for 
        /// the index.
        /// </param>
        /// <returns></returns>
        public static Icon GetIconFromFile(string Filename, int index)
        {
            IntPtr hIcon = Win32.ExtractIcon(
                IntPtr.Zero,
                Filename,
                index);
            Icon icon = null;
            // Handle values 0 and 1 both give null; ExtractIcon returns these when the file has no
            // icon or is not a file type that holds icons.
            if ((int)hIcon > 1) {
                icon = Icon.FromHandle(hIcon);
            }
            return icon;
        }

        /// <summary>
        /// Each member's value equals its pixel length, which GetFileBitmap uses as the target
        /// length of the longer side.
        /// </summary>
        public enum Size
        {
            Pixels_32 = 32,
            Pixels_16 = 16,
            Pixels_48 = 48,
            Pixels_256 = 256
        }

        /// <summary>
        /// Native declarations for shell32 and user32; being private and nested, only FileIcon can
        /// use them.
        /// </summary>
        private class Win32
        {
            /// <summary>
            /// Success HRESULT, compared with the results of SHGetImageList and IImageList.GetIcon.
            /// </summary>
            public const int S_OK = 0;

            /// <summary>
            /// Bit flags for the uFlags argument of SHGetFileInfo, combined with bitwise OR.
            /// </summary>
            public const uint SHGFI_ICON = 0x000000100;
            public const uint SHGFI_ICONLOCATION = 0x000001000;
            public const uint SHGFI_LARGEICON = 0x000000000;
            public const uint SHGFI_SMALLICON = 0x000000001;
            public const uint SHGFI_SYSICONINDEX = 0x000004000;
            /// <summary>
            /// Image-list identifiers passed as iImageList to SHGetImageList.
            /// </summary>
            public const uint SHIL_EXTRALARGE = 0x2;
            public const uint SHIL_JUMBO = 0x4;
            /// <summary>
            /// Drawing flag passed to IImageList.GetIcon.
            /// </summary>
            public const int ILD_TRANSPARENT = 1;

            /// <summary>
            /// Fills psfi; callers here ignore the return value and read only hIcon or iIcon.
            /// </summary>
            [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
            public static extern IntPtr SHGetFileInfo(string pszPath,
            uint dwFileAttributes,
            ref SHFILEINFO psfi,
            uint cbSizeFileInfo,
            uint uFlags);

            /// <summary>
            /// Bound by ordinal rather than by name; returns an HRESULT and hands back the image
            /// list as the interface named by riid.
            /// </summary>
            [DllImport("shell32.dll", EntryPoint = "#727")]
            public extern static int SHGetImageList(
            uint iImageList,
            ref Guid riid,
            out IImageList ppv
            );

            [DllImport("shell32.dll", EntryPoint = "ExtractIcon")]
            public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);


            /// <summary>
            /// Frees an icon handle; callers here ignore the returned bool.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
            public static extern bool DestroyIcon(System.IntPtr hIcon);

            /// <summary>
            /// Must match the Guid attribute on IImageList below. It is a writable static field
            /// because it is passed by ref, which C# does not allow for a readonly static outside a
            /// static constructor.
            /// </summary>
            public static Guid ImageListGuid = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
            /// <summary>
            /// As an IUnknown-based COM interface its methods map to vtable slots in declaration
            /// order, so members must not be reordered or removed even though GetIcon is the only
            /// one called here.
            /// </summary>
            [ComImport]
            [Guid("46EB5926-582E-4017-9FDF-E8998DAA0950")]
            [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            public interface IImageList
            {
                /// <summary>
                /// PreserveSig makes each method return its HRESULT as an int instead of throwing
                /// on failure.
                /// </summary>
                [PreserveSig()]
                int Add(
                IntPtr hbmImage,
                IntPtr hbmMask,
                ref int pi);

                [PreserveSig()]
                int ReplaceIcon(
                int i,
                IntPtr hicon,
                ref int pi);

                [PreserveSig()]
                int SetOverlayImage(
                    int iImage,
                    int iOverlay);

                [PreserveSig()]
                int Replace(
                    int i,
                    IntPtr hbmImage,
                    IntPtr hbmMask);

                [PreserveSig()]
                int AddMasked(
                    IntPtr hbmImage,
                    int crMask,
                    ref int pi);

                [PreserveSig()]
                int Draw(
                    ref IMAGELISTDRAWPARAMS pimldp);

                [PreserveSig()]
                int Remove(
                    int i);

                /// <summary>
                /// Writes a new icon handle for image i into picon; the handle belongs to the
                /// caller.
                /// </summary>
                [PreserveSig()]
                int GetIcon(
                int i,
                int flags,
                ref IntPtr picon);

                [PreserveSig()]
                int GetImageInfo(
                int i,
                ref IMAGEINFO pImageInfo);

                [PreserveSig()]
                int Copy(
                    int iDst,
                    IImageList punkSrc,
                    int iSrc,
                    int uFlags);

                [PreserveSig()]
                int Merge(
                    int i1,
                    IImageList punk2,
                    int i2,
                    int dx,
                    int dy,
                    ref Guid riid,
                    ref IntPtr ppv);

                [PreserveSig()]
                int Clone(
                    ref Guid riid,
                    ref IntPtr ppv);

                [PreserveSig()]
                int GetImageRect(
                    int i,
                    ref RECT prc);

                [PreserveSig()]
                int GetIconSize(
                    ref int cx,
                    ref int cy);

                [PreserveSig()]
                int SetIconSize(
                    int cx,
                    int cy);

                [PreserveSig()]
                int GetImageCount(
                    ref int pi);

                [PreserveSig()]
                int SetImageCount(
                    int uNewCount);

                [PreserveSig()]
                int SetBkColor(
                    int clrBk,
                    ref int pclr);

                [PreserveSig()]
                int GetBkColor(
                    ref int pclr);

                [PreserveSig()]
                int BeginDrag(
                    int iTrack,
                    int dxHotspot,
                    int dyHotspot);

                [PreserveSig()]
                int EndDrag();

                [PreserveSig()]
                int DragEnter(
                    IntPtr hwndLock,
                    int x,
                    int y);

                [PreserveSig()]
                int DragLeave(
                    IntPtr hwndLock);

                [PreserveSig()]
                int DragMove(
                    int x,
                    int y);

                [PreserveSig()]
                int SetDragCursorImage(
                    ref IImageList punk,
                    int iDrag,
                    int dxHotspot,
                    int dyHotspot);

                [PreserveSig()]
                int DragShowNolock(
                    int fShow);

                [PreserveSig()]
                int GetDragImage(
                    ref POINT ppt,
                    ref POINT pptHotspot,
                    ref Guid riid,
                    ref IntPtr ppv);

                [PreserveSig()]
                int GetItemFlags(
                    int i,
                    ref int dwFlags);

                [PreserveSig()]
                int GetOverlayImage(
                    int iOverlay,
                    ref int piIndex);
            };

            /// <summary>
            /// These structs appear only as parameter types of IImageList methods that this class
            /// does not call.
            /// </summary>
            public struct IMAGEINFO
            {
                public IntPtr hbmImage;
                public IntPtr hbmMask;
                public int Unused1;
                public int Unused2;
                public RECT rcImage;
            }

            public struct IMAGELISTDRAWPARAMS
            {
                public int cbSize;
                public IntPtr himl;
                public int i;
                public IntPtr hdcDst;
                public int x;
                public int y;
                public int cx;
                public int cy;
                public int xBitmap;
                public int yBitmap;
                public int rgbBk;
                public int rgbFg;
                public int fStyle;
                public int dwRop;
                public int fState;
                public int Frame;
                public int crEffect;
            }

            public struct POINT
            {
                private long x;
                private long y;
            }

            public struct RECT
            {
                private long left;
                private long top;
                private long right;
                private long bottom;
            }
        }

        /// <summary>
        /// Passed by ref to SHGetFileInfo, with Marshal.SizeOf of it as the size argument, so field
        /// order and the fixed string lengths make up the layout the call fills.
        /// </summary>
        public struct SHFILEINFO
        {
            /// <summary>
            /// Filled when SHGFI_ICON is requested; iIcon is what SHGFI_SYSICONINDEX fills.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            /// <summary>
            /// Marshalled as a fixed 260-character buffer inside the struct rather than as a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            /// <summary>
            /// A fixed 80-character inline buffer for the type name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]

            public string szTypeName;

        };
    }
}

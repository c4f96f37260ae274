/*
 * Converts WPF BitmapImages to and from base64-encoded PNG through Serialisation, turns GDI+
 * Bitmaps into WPF BitmapSources, and resizes Bitmaps to fit a box.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;
using System.Drawing;

namespace Zalvazo.Helpers {
    public static class ImageHelpers {
        public static string SerialisePngAsBase64(BitmapImage pngImage) {
            MemoryStream ms = new MemoryStream();

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(pngImage));

            encoder.Save(ms);
            // Rewound because ConvertMemoryStreamToBase64 reads from the current position, which
            // Save leaves at the end.
            ms.Position = 0;
            string base64str = Serialisation.ConvertMemoryStreamToBase64(ms);
            ms.Close();

            return base64str;
        }

        public static BitmapImage DeserialiseBase64AsPng(string base64Str) {
            MemoryStream ms = Serialisation.ConvertBase64ToMemoryStream(base64Str);
            ms.Position = 0;

            BitmapImage bmpImage = new BitmapImage();
            bmpImage.BeginInit();
            // The image gets its own copy of the bytes, so closing ms below does not affect its
            // StreamSource.
            bmpImage.StreamSource = new MemoryStream(ms.ToArray());
            bmpImage.EndInit();

            ms.Close();

            return bmpImage;
        }

        public static BitmapSource ConvertToBitmapSource(Bitmap gdiPlusBitmap) {
            if (gdiPlusBitmap == null) {
                return null;
            }

            BitmapSource bitmapSource;
            // GetHbitmap creates a GDI bitmap owned by the caller; it is deleted below once the
            // BitmapSource has been built from it.
            IntPtr hbmp = gdiPlusBitmap.GetHbitmap();
            bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero,
                System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

            SafeNativeMethods.DeleteObject(hbmp);

            return bitmapSource;
        }
        
        [Flags]
        public enum ResizeFlags {
            None=0x00,
            KeepAspectRatio=0x01,
            ShrinkOnly=0x02
        }

        /// <summary>
        /// With KeepAspectRatio the image fits inside width x height. For 400x200 into 100x100,
        /// ratio1 0.5 is not above ratio2 1, so the height becomes 50, giving 100x50. For 200x400,
        /// ratio1 2 is above 1, so the width becomes 100/2 = 50, giving 50x100.
        /// </summary>
        public static Bitmap Resize(Bitmap bitmap, int width, int height, ResizeFlags flags) {
            int newWidth = width;
            int newHeight = height;

            // we're expecting at least one image to get scaled, so simply return a clone of the original
            if ((flags&ResizeFlags.ShrinkOnly)>0 && bitmap.Width<width && bitmap.Height<height)
                return (Bitmap)bitmap.Clone();

            if ((flags & ResizeFlags.KeepAspectRatio)>0) {
                try {
                    // get a ratio
                    float ratio1 = (float)bitmap.Height / bitmap.Width;
                    float ratio2 = (float)height / width;

                    // resize width or height to maintain aspect ratio
                    if (ratio1 > ratio2) {
                        newWidth = (int)(newHeight / ratio1);
                    } else {
                        newHeight = (int)(newWidth * ratio1);
                    }
                } catch { }
            }
            
            return (Bitmap)bitmap.GetThumbnailImage(newWidth, newHeight, null, IntPtr.Zero);
        }
    }
}

/*
 * Shows a file thumbnail chosen by a bindable path without blocking the UI thread. Each path
 * change clears the image, tries a static cache of up to 50 entries shared by all instances, and
 * otherwise waits on a shared semaphore before a worker task builds a bitmap. The bitmap is a
 * shell thumbnail for videos, a packaged icon for PDF, AI, PSD, EPS and raw formats, or a
 * 100-pixel-wide decode of anything else. It is frozen and cached, and shown only if the path is
 * still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Linq;
using Microsoft.WindowsAPICodePack.Shell;

namespace Lorvevo.Windows.Controls
{
    public class AsyncImage : System.Windows.Controls.Image
    {
        /// <summary>
        /// Latest path assigned; loads compare against it after each await so that an older load
        /// cannot overwrite the image for a newer path.
        /// </summary>
        private string _path = "";

        public AsyncImage()
        {
        }

        /// <summary>
        /// Compared with the lower-cased extension of the path; .tif is listed, so TIFF files show
        /// the raw icon instead of being decoded.
        /// </summary>
        public static readonly List<string> RawExtensions = new List<string> { ".raw", ".tif", ".raf", ".crw", ".cr2", ".k25", ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos", ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3fr", ".cr3" };

        public static readonly DependencyProperty AsyncPathProperty = DependencyProperty.Register(
            "AsyncPath",
            typeof(string),
            typeof(AsyncImage),
            new PropertyMetadata(null, AsyncPathChanged));

        public string AsyncPath
        {
            get
            {
                return (string)GetValue(AsyncPathProperty);
            }

            set
            {
                SetValue(AsyncPathProperty, value);
            }
        }

        private const int CACHE_LIMIT = 50;

        /// <summary>
        /// Ordered by insertion, so index 0 is always the oldest entry; lookups match the path
        /// string exactly and case-sensitively.
        /// </summary>
        private static List<Tuple<string, ImageSource>> _cache = new List<Tuple<string, ImageSource>>(CACHE_LIMIT);

        /// <summary>
        /// The list is changed only on the UI thread through the dispatcher, so a new entry becomes
        /// visible only after the queued action runs. At 50 entries the oldest is dropped first,
        /// which keeps the count at most 50.
        /// </summary>
        private static void AddToCache(string path, ImageSource img)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_cache.Count >= CACHE_LIMIT)
                {
                    _cache.RemoveAt(0);
                }
                _cache.Add(new Tuple<string, ImageSource>(path, img));
            });
        }

        private static ImageSource GetFromCache(string path)
        {
            return _cache.FirstOrDefault(x => x.Item1.Equals(path))?.Item2;
        }

        /// <summary>
        /// Starts on the UI thread from the property callback and ends with Source null for an
        /// empty path, the cached image on a hit, or a freshly built bitmap.
        /// </summary>
        private async Task AsyncPathChanged(string path)
        {
            try
            {
                _path = path;
                Source = null;

                if (string.IsNullOrEmpty(path))
                    return;

                var fromCache = GetFromCache(path);
                if (fromCache != null)
                {
                    Source = fromCache;
                    return;
                }

                BitmapImage bi = null;

                // The semaphore is shared by all instances, so at most 12 loads run at once and
                // the rest queue here.
                await _locker.WaitAsync();
                try
                {
                    // The path may have changed while this load was queued; returning here avoids
                    // decoding an image that will not be shown.
                    if (string.IsNullOrEmpty(_path) || !_path.Equals(path))
                        return;

                    await Task.Run(() =>
                    {
                        var ext = System.IO.Path.GetExtension(path).ToLower();

                        if (Utils.IsFileVideo(path))
                        {
                            try
                            {
                                // Any failure reading the shell thumbnail falls back to the
                                // default thumbnail.
                                using (ShellFile shellFile = ShellFile.FromFilePath(path))
                                using (Bitmap bitmap = shellFile.Thumbnail.Bitmap)
                                    bi = ConvertBitmapToBitmapImage(bitmap);
                            }
                            catch (Exception)
                            {
                                bi = new BitmapImage(new Uri($"pack://application:,,,/Images/default_thumb.png"));
                            }
                        }
                        else if (ext.Equals(".pdf"))
                        {
                            bi = new BitmapImage(new Uri($"pack://application:,,,/Images/pdf.png"));
                        }
                        else if (ext.Equals(".ai"))
                        {
                            bi = new BitmapImage(new Uri($"pack://application:,,,/Images/ai.png"));
                        }
                        else if (ext.Equals(".psd"))
                        {
                            bi = new BitmapImage(new Uri($"pack://application:,,,/Images/psd.png"));
                        }
                        else if (ext.Equals(".eps"))
                        {
                            bi = new BitmapImage(new Uri($"pack://application:,,,/Images/eps.png"));
                        }
                        else if (RawExtensions.Contains(ext))
                        {
                            bi = new BitmapImage(new Uri($"pack://application:,,,/Images/raw.png"));
                        }
                        else
                        {
                            try
                            {
                                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                                {
                                    bi = new BitmapImage();
                                    bi.BeginInit();

                                    // With only the width set, WPF keeps the aspect ratio, so a
                                    // 400x300 image decodes to 100x75.
                                    bi.DecodePixelWidth = 100;

                                    // OnLoad reads the whole file during EndInit, which is needed
                                    // because the stream is closed when the using block ends.
                                    bi.CacheOption = BitmapCacheOption.OnLoad;
                                    bi.StreamSource = stream;
                                    bi.EndInit();
                                }
                            }
                            catch (Exception)
                            {
                                bi = new BitmapImage(new Uri($"pack://application:,,,/Images/default_thumb.png"));
                            }
                        }

                        if(bi != null)
                        {
                            var encoder = new JpegBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bi));

                            byte[] arr;
                            using (MemoryStream stream = new MemoryStream())
                            {
                                encoder.Save(stream);
                                arr = stream.ToArray();
                            }

                            // Freezing lets the bitmap, built on a worker thread, be used as
                            // Source and from the cache on the UI thread.
                            bi?.Freeze();
                            AddToCache(path, bi);
                        }
                        
                    });
                }
                catch (Exception)
                {
                    // An exception anywhere in the worker, including the encoding step, leaves
                    // nothing to show.
                    bi = null;
                }
                finally
                {
                    // The finally also runs on the early return above, so a skipped load still
                    // frees its semaphore slot.
                    _locker.Release();
                }

                // If the path changed from A to B while A was loading, A's bitmap is still cached
                // but is not shown.
                if (path == _path)
                    Source = bi;
            }
            catch (Exception ex)
            {
                App.Analytics.LogException("AsyncImage.AsyncPathChanged", ex);
            }
        }

        /// <summary>
        /// Saves the GDI+ bitmap as BMP into memory and rewinds the stream so WPF decodes it from
        /// the first byte.
        /// </summary>
        public static BitmapImage ConvertBitmapToBitmapImage(Bitmap bitmap)
        {
            var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Bmp);
            var image = new BitmapImage();
            image.BeginInit();
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Forwards the new value to the instance load without awaiting it, so the property setter
        /// returns at once.
        /// </summary>
        private static void AsyncPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var imageControl = (AsyncImage)d;
            imageControl.AsyncPathChanged((string)e.NewValue).SafeFireAndForget();
        }

        // La liste des documents mets beaucoup trop de temps à s'afficher, on met donc en place un throttle pour éviter que ça lag
        private static SemaphoreSlim _locker = new SemaphoreSlim(12);
    }
}

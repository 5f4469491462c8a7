using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Captura ecranului pe care lucrează utilizatorul. Ecran = monitorul cursorului.
    /// </summary>
    internal static class Captura
    {
        public const int LaturaMax = 2560;

        private struct POINT { public int X, Y; }
        private struct RECT { public int L, T, R, B; }
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT p, uint flags);
        [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO i);
        // DPI per-monitor: fără el, sub Windows scalat ecranul vine mic și neclar.
        [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        /// <summary>Cadrul întreg al ecranului pe care e cursorul, ca bitmap Format24bppRgb.</summary>
        public static Bitmap EcranulCursorului()
        {
            IntPtr vechi = IntPtr.Zero;
            // Switch this thread to per-monitor DPI awareness before measuring, so that rcMonitor
            // and CopyFromScreen use physical pixels. The previous context is kept so it can be
            // restored in finally.
            try { vechi = SetThreadDpiAwarenessContext(new IntPtr(-4)); }
            catch (EntryPointNotFoundException) { } // Windows vechi fără PMv2: fără DPI per-monitor

            try
            {
                POINT punct;
                if (!GetCursorPos(out punct)) return null;
                // Flag 2 returns the nearest monitor even if the cursor lies outside every
                // monitor, so a handle is always returned.
                IntPtr monitor = MonitorFromPoint(punct, 2); // MONITOR_DEFAULTTONEAREST
                // GetMonitorInfo reads cbSize to know which struct version it is filling. Without
                // it set, the call fails.
                var info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
                if (!GetMonitorInfo(monitor, ref info)) return null;
                RECT r = info.rcMonitor;
                // rcMonitor covers the whole monitor including the taskbar. rcWork would leave the
                // taskbar out.
                int w = r.R - r.L, h = r.B - r.T;
                // Degenerate or tiny monitor rectangles return null instead of an unusable bitmap.
                if (w < 50 || h < 50) return null;

                var bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                try
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                        g.CopyFromScreen(r.L, r.T, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
                }
                // A failed copy (locked workstation, secure desktop) frees the bitmap before the
                // catch below returns null.
                catch { bitmap.Dispose(); throw; }
                return bitmap;
            }
            catch (Exception e)
            {
                Jurnal.Eroare("captura", e);
                return null;
            }
            finally
            {
                // Restore only if the switch returned a previous context. Zero means the call
                // failed or the entry point was missing, so there is nothing to restore.
                if (vechi != IntPtr.Zero)
                {
                    try { SetThreadDpiAwarenessContext(vechi); }
                    catch (EntryPointNotFoundException) { }
                }
            }
        }

        /// <summary>
        /// Jpeg al capturii, redus astfel încât marginea lungă să nu depășească
        /// <see cref="LaturaMax"/> — tot cadrul, doar o scară mai mică.
        /// </summary>
        public static byte[] Jpeg(Bitmap b)
        {
            // The scale is never above 1, so small captures are never enlarged. Example: 3840x2160
            // gives 2560/3840 ≈ 0.667, so the image becomes 2560x1440.
            double scara = Math.Min(1.0, (double)LaturaMax / Math.Max(b.Width, b.Height));
            // When no scaling is needed, mic is null and the original bitmap is encoded. The using
            // block allows null and leaves b for the caller to dispose.
            using (Bitmap mic = scara < 1
                ? new Bitmap(b, new Size((int)(b.Width * scara), (int)(b.Height * scara)))
                : null)
            using (var ms = new System.IO.MemoryStream())
            {
                // First throws if no JPEG encoder is installed. GDI+ normally ships one.
                ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var iesire = new EncoderParameters(1);
                iesire.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                (mic ?? b).Save(ms, jpeg, iesire);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Local time with minute precision, so two captures in the same minute get the same name.
        /// </summary>
        public static string Nume() => "ecran-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".jpg";
    }
}

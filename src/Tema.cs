/*
 * Holds shared, frozen WPF brushes and a serif font family built from fixed colours, a factory for
 * styled buttons, and a hook that, once a window has its handle, asks DWM to paint the title bar
 * in the background colour.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BriveTro.Desktop
{
    /// <summary>Culorile, fontul și butoanele ferestrelor Brivetro.</summary>
    internal static class Tema
    {
        /// <summary>
        /// Kept as a Color as well as a brush because BaraDeTitlu packs its channels.
        /// </summary>
        public static readonly Color FundalC = Color.FromRgb(0xFA, 0xF8, 0xF5);

        public static readonly Brush Fundal = Pensula(FundalC);
        public static readonly Brush Text = Pensula(Color.FromRgb(0x1F, 0x1D, 0x1A));
        public static readonly Brush Stins = Pensula(Color.FromRgb(0x6B, 0x66, 0x5E));
        public static readonly Brush Linie = Pensula(Color.FromRgb(0xE3, 0xDE, 0xD6));
        public static readonly Brush Caseta = Pensula(Colors.White);
        public static readonly Brush Accent = Pensula(Color.FromRgb(0xB5, 0x53, 0x2A));
        public static readonly Brush Verde = Pensula(Color.FromRgb(0x2E, 0x7D, 0x4F));
        public static readonly Brush Rosu = Pensula(Color.FromRgb(0xB3, 0x26, 0x1E));
        public static readonly Brush Galben = Pensula(Color.FromRgb(0x9A, 0x6B, 0x00));

        /// <summary>
        /// WPF falls back to the next family in the comma-separated list when Georgia is not
        /// installed.
        /// </summary>
        public static readonly FontFamily Serif = new FontFamily("Georgia, Times New Roman");

        /// <summary>Butonul ferestrelor; cel principal e plin, în culoarea accentului.</summary>
        public static Button Buton(string text, bool principal)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(6, 0, 0, 0),
                Background = principal ? Accent : Caseta,
                Foreground = principal ? Brushes.White : Text,
                BorderBrush = principal ? Accent : Linie,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atribut, ref int valoare, int marime);
        private const int DWMWA_CAPTION_COLOR = 35;

        /// <summary>Bara de titlu în culoarea fundalului, unde Windows o permite (Windows 11); altfel nimic.</summary>
        public static void BaraDeTitlu(Window fereastra)
        {
            // Deferred to SourceInitialized because the window has no HWND before then, so
            // WindowInteropHelper.Handle would still be zero.
            fereastra.SourceInitialized += (s, e) =>
            {
                // COLORREF: 0x00BBGGRR.
                int culoare = FundalC.R | FundalC.G << 8 | FundalC.B << 16;
                // For FAF8F5 the packed value is 0x00F5F8FA; the returned HRESULT is ignored, so
                // where attribute 35 is unsupported the title bar stays as it was.
                try { DwmSetWindowAttribute(new WindowInteropHelper(fereastra).Handle, DWMWA_CAPTION_COLOR, ref culoare, sizeof(int)); }
                catch (Exception) { }
            };
        }

        private static Brush Pensula(Color c)
        {
            var b = new SolidColorBrush(c);
            // Frozen brushes are immutable and usable from any thread, which these static ones
            // shared by every window need.
            b.Freeze();
            return b;
        }
    }
}

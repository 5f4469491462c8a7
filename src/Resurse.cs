using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriveTro.Desktop
{
    internal static class Resurse
    {
        // Imaginile stau ca resurse în exe, nu ca fișiere lângă el.
        public static ImageSource Imagine(string nume)
        {
            // Resource name is the default namespace, folder and file name, e.g.
            // "BriveTro.Desktop.Resurse.logo.png". Missing resources give null.
            using var s = typeof(Resurse).Assembly.GetManifestResourceStream("BriveTro.Desktop.Resurse." + nume);
            if (s == null)
                return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads everything during EndInit, so the stream can be disposed at the end of
            // this method.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = s;
            bi.EndInit();
            // Frozen so the image can be used from threads other than the one that loaded it.
            bi.Freeze();
            return bi;
        }
    }
}

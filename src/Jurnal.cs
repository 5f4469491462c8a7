/*
 * Eroare turns a place name, optional details and the exception's full ToString text into one
 * EROARE line and passes it to Scrie, which appends it with a local timestamp.
 */
using System;
using System.IO;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Jurnalul programului: câte o linie cu ora, în dosarul lui din LocalApplicationData.
    /// Scrierea în jurnal nu aruncă niciodată.
    /// </summary>
    internal static class Jurnal
    {
        private static readonly object Lacat = new object();

        public static void Scrie(string text)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro");
                // The lock keeps writers within this process from appending at the same time; it
                // does not coordinate with other processes.
                lock (Lacat)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "jurnal.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        public static void Eroare(string unde, Exception exceptie) => Eroare(unde, exceptie, null);

        public static void Eroare(string unde, Exception exceptie, string detalii)
        {
            // Null or empty details add no parenthesised part.
            Scrie("EROARE " + unde + (string.IsNullOrEmpty(detalii) ? "" : " (" + detalii + ")") + ": " + exceptie);
        }
    }
}

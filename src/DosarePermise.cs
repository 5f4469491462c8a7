using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Dosarele pe care chatul le poate citi, alese de om în fereastra Programe CAD. Programul
    /// doar citește din ele. În afară ies doar id-uri (o literă și cifre hex din SHA-256-ul căii),
    /// niciodată căile; calea unui id se află doar cât fișierul e încă sub un dosar ales.
    /// </summary>
    internal static class DosarePermise
    {
        private const int MaxRezultate = 50;
        private static readonly TimeSpan MaxCautare = TimeSpan.FromSeconds(5);

        private static readonly object Lacat = new object();
        // Id-urile date deja afară, cu căile lor.
        private static readonly Dictionary<string, string> _cai = new Dictionary<string, string>();

        private static string Fisier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "dosare.txt");

        /// <summary>Dosarele alese, câte unul pe linie în dosare.txt.</summary>
        public static List<string> Radacini()
        {
            lock (Lacat)
                return File.Exists(Fisier)
                    ? File.ReadAllLines(Fisier).Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList()
                    : new List<string>();
        }

        /// <summary>"" dacă dosarul poate fi ales; altfel motivul.</summary>
        public static string Verifica(string cale)
        {
            if (string.IsNullOrWhiteSpace(cale) || !Directory.Exists(cale))
                return "Nu găsesc dosarul " + cale + ".";
            string d = Normal(cale);
            if (string.Equals(d, Normal(Path.GetPathRoot(d)), StringComparison.OrdinalIgnoreCase))
                return "Un disc întreg e prea mult: alege dosarul cu proiectele.";
            if (Sub(Normal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), d))
                return "Profilul tău întreg e prea mult (are și parolele salvate, setările): alege dosarul cu proiectele.";
            foreach (var f in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string appdata = Environment.GetFolderPath(f);
                if (appdata.Length > 0 && Sub(d, Normal(appdata)))
                    return "Dosarele AppData țin datele programelor, nu proiecte: nu le citesc.";
            }
            return "";
        }

        public static string Adauga(string cale)
        {
            string motiv = Verifica(cale);
            if (motiv.Length > 0) return motiv;
            string d = Normal(cale);
            lock (Lacat)
            {
                var radacini = Radacini();
                if (!radacini.Any(r => string.Equals(r, d, StringComparison.OrdinalIgnoreCase)))
                {
                    radacini.Add(d);
                    Pastreaza(radacini);
                }
            }
            Jurnal.Scrie("dosare: adaugat " + d);
            return "";
        }

        public static void Scoate(string cale)
        {
            string d = Normal(cale);
            lock (Lacat)
                Pastreaza(Radacini().Where(r => !string.Equals(r, d, StringComparison.OrdinalIgnoreCase)).ToList());
            Jurnal.Scrie("dosare: scos " + d);
        }

        /// <summary>JSON cu "intrari": pentru "" dosarele alese; pentru id-ul unui dosar, ce e în el.</summary>
        public static string Listeaza(string id)
        {
            var j = new JsonScriitor().Obiect().Cheie("intrari").Lista();
            if (string.IsNullOrEmpty(id))
            {
                foreach (var r in Radacini())
                    j.Obiect().Text("id", Da("d", r)).Text("nume", Path.GetFileName(r).Length > 0 ? Path.GetFileName(r) : r).Bool("dosar", true).GataObiect();
                return j.GataLista().GataObiect().ToString();
            }
            string cale;
            lock (Lacat) _cai.TryGetValue(id, out cale);
            if (cale == null || !Directory.Exists(cale) || Radacina(cale) == null)
                return j.GataLista().Text("mesaj", "Dosarul nu e printre cele pe care Brivetro le poate citi.").GataObiect().ToString();
            try
            {
                foreach (var d in new DirectoryInfo(cale).GetDirectories().OrderBy(x => x.Name))
                    j.Obiect().Text("id", Da("d", d.FullName)).Text("nume", d.Name).Bool("dosar", true).GataObiect();
                foreach (var f in new DirectoryInfo(cale).GetFiles().OrderBy(x => x.Name))
                    Fisier_(j, f).GataObiect();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Jurnal.Eroare("dosare.listeaza", e); }
            return j.GataLista().GataObiect().ToString();
        }

        /// <summary>
        /// JSON cu "fisiere": fișierele ale căror nume sau cale sub dosarul ales are toate cuvintele
        /// textului (și, cu filtre, una din extensii). Cel mult 50, în cel mult 5 secunde.
        /// </summary>
        public static string Cauta(string text, string[] filtre)
        {
            var cuvinte = (text ?? "").ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var extensii = (filtre ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => "." + x.Trim().TrimStart('.').ToLowerInvariant()).ToList();
            var j = new JsonScriitor().Obiect().Cheie("fisiere").Lista();
            var ceas = Stopwatch.StartNew();
            int gasite = 0;
            foreach (var radacina in Radacini())
            {
                var coada = new Queue<string>();
                coada.Enqueue(radacina);
                while (coada.Count > 0 && gasite < MaxRezultate && ceas.Elapsed < MaxCautare)
                {
                    var dir = new DirectoryInfo(coada.Dequeue());
                    try
                    {
                        foreach (var d in dir.GetDirectories()) coada.Enqueue(d.FullName);
                        foreach (var f in dir.GetFiles())
                        {
                            string relativ = f.FullName.Substring(radacina.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            if (!cuvinte.All(c => relativ.ToLowerInvariant().Contains(c))) continue;
                            if (extensii.Count > 0 && !extensii.Contains(f.Extension.ToLowerInvariant())) continue;
                            Fisier_(j, f).Text("loc", Path.GetDirectoryName(relativ) ?? "").GataObiect();
                            if (++gasite >= MaxRezultate) break;
                        }
                    }
                    // Un dosar fără drept de citire sau o rețea căzută nu oprește căutarea.
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                }
            }
            return j.GataLista().GataObiect().ToString();
        }

        /// <summary>Calea unui fișier dat afară de Listeaza sau Cauta, cât există sub un dosar ales; altfel null.</summary>
        public static string CaleFisier(string id)
        {
            string cale;
            lock (Lacat) _cai.TryGetValue(id ?? "", out cale);
            return cale != null && File.Exists(cale) && Radacina(cale) != null ? cale : null;
        }

        private static JsonScriitor Fisier_(JsonScriitor j, FileInfo f) =>
            j.Obiect().Text("id", Da("f", f.FullName)).Text("nume", f.Name).Bool("dosar", false)
                .Intreg("marime", f.Length).Text("data", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm"));

        // Id-ul căii, ținut minte ca să se poată afla calea înapoi.
        private static string Da(string prefix, string cale)
        {
            string id;
            using (var sha = SHA256.Create())
                id = prefix + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(cale.ToLowerInvariant())))
                    .Replace("-", "").Substring(0, 13).ToLowerInvariant();
            lock (Lacat) _cai[id] = cale;
            return id;
        }

        // Dosarul ales sub care stă calea, sau null.
        private static string Radacina(string cale)
        {
            string c = Normal(cale);
            return Radacini().FirstOrDefault(r => Sub(c, r));
        }

        // cale e chiar baza sau e sub ea.
        private static bool Sub(string cale, string baza)
        {
            if (string.Equals(cale, baza, StringComparison.OrdinalIgnoreCase)) return true;
            string b = baza.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baza : baza + Path.DirectorySeparatorChar;
            return cale.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Normal(string cale)
        {
            string d = Path.GetFullPath(cale);
            string r = Path.GetPathRoot(d);
            return d.Length > r.Length ? d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : d;
        }

        private static void Pastreaza(List<string> radacini)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Fisier));
            File.WriteAllLines(Fisier, radacini);
        }
    }
}

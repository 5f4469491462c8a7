/*
 * Finds, starts, closes and captures the desktop programs described by ProgramCad. Recent projects
 * come from Windows shortcut files. ProiecteRecente hands out short hashed ids and remembers the
 * real paths in _cai. Porneste maps an id back to a path through that map or DosarePermise, so the
 * caller never supplies a path. Procese is the shared way to find running instances, and each
 * caller disposes the Process objects it receives. Results are dictionaries with 'ok' and 'mesaj'
 * built by Rez.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Lumea de afară: programele Graphisoft/Autodesk și ce e pe ecran. Închiderea e doar
    /// cererea normală (programul poate întreba de salvare), niciodată forțată; proiectele se
    /// deschid din recentele lui Windows sau din dosarele permise, calea nu vine din cuvintele utilizatorului.
    /// </summary>
    internal static class Comenzi
    {
        /// <summary>Proiectele recente de arhitectură, din jurnalul Windows — doar astea se deschid.</summary>
        public static List<Tuple<string, string, string, DateTime>> ProiecteRecente()
        {
            // Each tuple holds the short id, the file name, the program kind and the shortcut's
            // last write time.
            var proiecte = new List<Tuple<string, string, string, DateTime>>();
            var cai = new Dictionary<string, string>();
            try
            {
                string recente = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
                // WScript.Shell resolves .lnk targets. The COM object is released in finally after
                // all shortcuts are read.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                try
                {
                    // Only the 300 most recently written shortcuts are examined, newest first, so
                    // the list comes out in recency order.
                    foreach (var lnk in new DirectoryInfo(recente).GetFiles("*.lnk")
                                            .OrderByDescending(f => f.LastWriteTime).Take(300))
                    {
                        // Windows pune „.pln.lnk”; extensia reală e cea dinainte de „.lnk”.
                        string baza = Path.GetFileNameWithoutExtension(lnk.Name);
                        string fel;
                        // Example: 'plan.pln.lnk' gives base 'plan.pln' and extension '.pln'.
                        // Shortcuts whose inner extension is not in Extensii are skipped, and the
                        // match ignores case.
                        if (!Extensii.TryGetValue(Path.GetExtension(baza), out fel)) continue;
                        string tinta;
                        try
                        {
                            dynamic legatura = shell.CreateShortcut(lnk.FullName);
                            tinta = legatura.TargetPath;
                        }
                        catch (Exception) { continue; }
                        // A shortcut that cannot be resolved, or whose target file is gone, is
                        // dropped. Every listed id therefore pointed to an existing file at scan
                        // time.
                        if (string.IsNullOrEmpty(tinta) || !File.Exists(tinta)) continue;
                        string id = Id(tinta);
                        // Several shortcuts to one file share an id, and only the newest is kept.
                        if (cai.ContainsKey(id)) continue;            // duplicat al aceluiași fișier
                        cai[id] = tinta;
                        proiecte.Add(Tuple.Create(id, Path.GetFileName(tinta), fel, lnk.LastWriteTime));
                        if (proiecte.Count >= 25) break;
                    }
                }
                finally { Marshal.FinalReleaseComObject((object)shell); }
            }
            catch (Exception e) { Jurnal.Eroare("comenzi.recente", e); }
            // The whole map is replaced on each call, even after an exception. Only ids from the
            // latest scan, up to any failure, resolve in Porneste.
            _cai = cai;
            return proiecte;
        }

        // Id-ul scurt iese în afară; calea reală rămâne aici.
        private static string Id(string cale)
        {
            // The path is lower-cased before hashing, so spellings that differ only in case share
            // an id. The id is 'p' plus the first 12 lowercase hex digits of SHA-256, 13
            // characters in all.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return "p" + BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(cale.ToLowerInvariant())))
                    .Replace("-", "").Substring(0, 12).ToLowerInvariant();
        }

        private static readonly Dictionary<string, string> Extensii = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".pln", "archicad" }, { ".pla", "archicad" }, { ".tpl", "archicad" },
            { ".rvt", "revit" }, { ".rfa", "revit" }, { ".dwg", "autocad" }, { ".dxf", "autocad" }
        };
        /// <summary>
        /// Id-to-path map shared with Porneste. It stays empty until ProiecteRecente runs.
        /// </summary>
        private static Dictionary<string, string> _cai = new Dictionary<string, string>();

        public static List<Process> Procese(ProgramCad p)
        {
            string exe = Programe.Exe(p);
            var lista = new List<Process>();
            foreach (Process pr in Process.GetProcessesByName(Programe.Proces(p)))
            {
                string cale = null;
                try { cale = pr.MainModule?.FileName; } catch (Exception) { }
                // A process is kept when its executable path matches Programe.Exe, or when either
                // path is unknown, as when reading MainModule throws. Only a process with a known,
                // different path is disposed and dropped.
                if (cale == null || exe == null || string.Equals(cale, exe, StringComparison.OrdinalIgnoreCase))
                    lista.Add(pr);
                else pr.Dispose();
            }
            return lista;
        }

        // ---- pornire ---------------------------------------------------------

        public static Dictionary<string, object> Porneste(ProgramCad p, string proiect)
        {
            string exe = Programe.Exe(p);
            if (exe == null) return Rez(false, "Nu găsesc programul " + p.Nume + " pe disc.");

            string cale = null;
            if (!string.IsNullOrEmpty(proiect))
            {
                // The id is looked up first among recent projects, then in DosarePermise. An
                // unknown id leaves cale null and gives the missing-project message.
                if (!_cai.TryGetValue(proiect, out cale)) cale = DosarePermise.CaleFisier(proiect);
                if (cale == null || !File.Exists(cale))
                    return Rez(false, "Proiectul nu mai e pe calculator.");
                string fel;
                // The file's extension must map to the same kind as the program, so a project is
                // never opened in a program of another kind.
                if (!Extensii.TryGetValue(Path.GetExtension(cale), out fel) || fel != p.Fel)
                    return Rez(false, "Proiectul " + Path.GetFileName(cale) + " nu se deschide în " + p.Nume + ".");
            }

            var deja = Procese(p);
            // Without a project, a running instance is enough and nothing new starts. With a
            // project, the program is launched with the file even if instances already run.
            if (deja.Count > 0 && cale == null)
            {
                deja.ForEach(x => x.Dispose());
                return Rez(true, p.Nume + " rulează deja.");
            }
            deja.ForEach(x => x.Dispose());

            // The path is quoted so a path with spaces stays one argument. The working directory
            // is the program's own folder.
            var psi = new ProcessStartInfo(exe, cale != null ? "\"" + cale + "\"" : "") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            // The started Process is disposed at once; the method does not wait for startup.
            Process.Start(psi)?.Dispose();
            return Rez(true, p.Nume + " pornește" + (cale != null ? " cu " + Path.GetFileName(cale) : "")
                + ". Durează de obicei între 20 de secunde și două minute.");
        }

        // ---- închidere -------------------------------------------------------

        public static Dictionary<string, object> Inchide(ProgramCad p)
        {
            var procese = Procese(p);
            if (procese.Count == 0) return Rez(true, p.Nume + " nu rulează.");

            // Pornit, dar încă fără fereastră: cererea normală de închidere n-are unde ajunge,
            // deci nu se face nimic.
            if (procese.All(x => { try { x.Refresh(); return x.MainWindowHandle == IntPtr.Zero; } catch (InvalidOperationException) { return false; } }))
            {
                // Reached only when every instance is still alive and has no main window. Refresh
                // is required because Process caches MainWindowHandle. An instance that throws
                // because it has exited counts as not windowless.
                procese.ForEach(x => x.Dispose());
                return Rez(false, p.Nume + " încă pornește (nu și-a deschis fereastra). Închide-l după ce s-a deschis.");
            }

            // CloseMainWindow sends the ordinary close request, and the program may stay open to
            // ask about saving.
            foreach (Process pr in procese)
                try { pr.CloseMainWindow(); } catch (InvalidOperationException) { }

            // Pragul de răbdare: 15 secunde, apoi întrebarea.
            var limita = DateTime.UtcNow.AddSeconds(15);
            // Polls every 500 ms until all instances exit or 15 seconds pass. An instance whose
            // state can no longer be read counts as exited.
            while (DateTime.UtcNow < limita && procese.Any(x => { try { return !x.HasExited; } catch (InvalidOperationException) { return false; } }))
                Thread.Sleep(500);

            // Example: with two instances, one exits in time and one shows a save prompt. That
            // gives vii = 1 and the waiting result below.
            int vii = procese.Count(x => { try { return !x.HasExited; } catch (InvalidOperationException) { return false; } });
            procese.ForEach(x => x.Dispose());
            if (vii == 0) return Rez(true, p.Nume + " s-a închis.");

            var rez = Rez(false, p.Nume + " n-a închis: întreabă ceva pe ecran (de obicei dacă salvează proiectul). "
                + "Nu l-am închis forțat; răspunde pe calculator sau cere o captură a ecranului.");
            // The extra flag lets callers tell a program waiting on the user apart from other
            // failures.
            rez["asteapta_raspuns"] = true;
            return rez;
        }

        // ---- văzut ------------------------------------------------------------

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        private struct RECT { public int L, T, R, B; }

        /// <summary>
        /// Captura fără cursor: fereastra însăși, prin PrintWindow — doar fereastra, fără ce e deasupra.
        /// Lățimea se reduce la cel mult 1600 de pixeli (Jpeg), cadrul rămâne întreg.
        /// </summary>
        public static byte[] Ecran(ProgramCad p, out string motiv)
        {
            motiv = "";
            var procese = Procese(p);
            try
            {
                // Takes the first instance that has a main window. MainWindowHandle is read here
                // without Refresh.
                Process pr = procese.FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
                if (pr == null) { motiv = p.Nume + " nu are o fereastră deschisă."; return null; }
                IntPtr h = pr.MainWindowHandle;
                // A minimized window is refused rather than restored.
                if (IsIconic(h)) { motiv = "Fereastra lui " + p.Nume + " e minimizată; nu o mut fără să-ți spun."; return null; }
                RECT r;
                // A failed size query, or a window under 50 pixels on either side, is refused.
                if (!GetWindowRect(h, out r) || r.R - r.L < 50 || r.B - r.T < 50) { motiv = "Fereastra nu se poate măsura."; return null; }

                using (var bmp = new Bitmap(r.R - r.L, r.B - r.T, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        IntPtr dc = g.GetHdc();
                        bool ok;
                        // Flag 2 asks for full content, so the window's own pixels are drawn even
                        // where other windows cover it. The HDC is released before the bitmap is
                        // encoded.
                        try { ok = PrintWindow(h, dc, 2); }   // PW_RENDERFULLCONTENT
                        finally { g.ReleaseHdc(dc); }
                        if (!ok) { motiv = "Windows n-a dat captura ferestrei."; return null; }
                    }
                    // Example: a 3200 x 1800 window gives f = 0.5 and a 1600 x 900 JPEG, while a
                    // 1280-wide window keeps its size.
                    return Jpeg(bmp, 1600);
                }
            }
            finally { procese.ForEach(x => x.Dispose()); }
        }

        private static byte[] Jpeg(Bitmap b, int latimeMax)
        {
            // Scales by width only, and height follows the same factor. A resized copy is always
            // drawn, even at factor 1, and encoded at quality 80.
            double f = Math.Min(1.0, (double)latimeMax / b.Width);
            using (var mic = new Bitmap(b, new Size((int)(b.Width * f), (int)(b.Height * f))))
            using (var ms = new System.IO.MemoryStream())
            {
                var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                var iesire = new System.Drawing.Imaging.EncoderParameters(1);
                iesire.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
                mic.Save(ms, jpeg, iesire);
                return ms.ToArray();
            }
        }

        private static Dictionary<string, object> Rez(bool ok, string mesaj) => new Dictionary<string, object> { { "ok", ok }, { "mesaj", mesaj } };
    }
}

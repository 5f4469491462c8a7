/*
 * Fetches a catalog of add-on packages, picks the entry that fits a detected program by its kind
 * and year, downloads it under local application data, checks its SHA-256 against the catalog,
 * then installs it in the way that kind needs. The catalog sits in two static fields for ten
 * minutes and is shared by every caller. The local path reports with a plain string, while the
 * remote path returns an ok/mesaj dictionary and can also push its final text through a callback.
 * Both paths refuse to start while the program's process is running, open "allplan" packages
 * through the shell, copy the .apx file for "archicad" under elevation, and run instaleaza.ps1 for
 * any other kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Add-on-urile: catalogul publicat pe site, descărcarea verificată
    /// și instalarea în programul potrivit.
    /// </summary>
    static class AddOnuri
    {
        /// <summary>Catalogul citit de la /desktop/catalog.json, ținut 10 minute.</summary>
        static Dictionary<string, object> _catalog;
        /// <summary>
        /// UTC time of the last successful fetch. A failed fetch throws before this or _catalog is
        /// written, so the old catalog stays in memory but is not served once ten minutes have
        /// passed.
        /// </summary>
        static DateTime _catalogLa;

        public static async Task<Dictionary<string, object>> CatalogAsync()
        {
            // A catalog fetched 9 minutes ago is returned as is; at 10 minutes or more it is
            // fetched again.
            if (_catalog != null && DateTime.UtcNow - _catalogLa < TimeSpan.FromMinutes(10)) return _catalog;
            var raspuns = await Api.FaraJeton("GET", Config.Site + "/desktop/catalog.json", null);
            // Code 0 is reported as the site being out of reach, and any other non-200 code is
            // shown in the message. Both cases throw, so callers must catch;
            // InstaleazaDeLaDistantaAsync turns this into ok=false.
            if (raspuns.Cod != 200)
                throw new InvalidOperationException(raspuns.Cod == 0
                    ? "Nu ajung la brivetro.example."
                    : "Catalogul add-on-urilor nu e disponibil acum (" + raspuns.Cod + ").");
            _catalog = JsonCititor.Obiect(raspuns.Corp);
            _catalogLa = DateTime.UtcNow;
            return _catalog;
        }

        /// <summary>Pachetul potrivit pentru programul ăsta, sau null.</summary>
        public static Pachet Alege(Dictionary<string, object> catalog, ProgramCad p)
        {
            // Walks programe, then the entry for p.Fel, then its pachete list. A missing key or an
            // unexpected type at any level returns null rather than throwing.
            if (!catalog.TryGetValue("programe", out var pg) || !(pg is Dictionary<string, object> programe)) return null;
            if (!programe.TryGetValue(p.Fel, out var pr) || !(pr is Dictionary<string, object> versiuni)) return null;
            // Program-level version, used only when the chosen package carries none of its own.
            string versiuneProgram = JsonCititor.Text(versiuni, "versiune");

            if (!versiuni.TryGetValue("pachete", out var pc) || !(pc is List<object> pachete)) return null;
            foreach (var x in pachete.OfType<Dictionary<string, object>>())
            {
                // Only windows entries count, and the first match in list order wins.
                if (JsonCititor.Text(x, "platforma") != "windows") continue;
                // "archicad" compares the "ac" key and "revit" compares "an"; a missing key never
                // equals p.An. Any other kind uses an inclusive range with missing bounds taken as
                // 0 and 9999, so de_la 2022 with no pina_la matches 2024 but not 2021.
                bool potriveste = p.Fel == "archicad"
                    ? JsonCititor.Intreg(x, "ac") == p.An
                    : p.Fel == "revit"
                    ? JsonCititor.Intreg(x, "an") == p.An
                    : (JsonCititor.Intreg(x, "de_la") ?? 0) <= p.An && p.An <= (JsonCititor.Intreg(x, "pina_la") ?? 9999);
                if (!potriveste) continue;
                return new Pachet
                {
                    Cale = JsonCititor.Text(x, "cale"),
                    Sha256 = JsonCititor.Text(x, "sha256"),
                    Versiune = JsonCititor.Text(x, "versiune") is string v && v.Length > 0 ? v : versiuneProgram
                };
            }
            return null;
        }

        /// <summary>Descarcă, verifică și instalează add-on-ul pentru program.</summary>
        public static async Task<string> InstaleazaAsync(ProgramCad p, Pachet pachet)
        {
            // This check runs before anything is downloaded, so a refusal leaves no files behind.
            if (Ruleaza(p.Fel)) return "Închide întâi " + p.Nume + ", apoi apasă din nou Instalează.";

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "pachete");
            Directory.CreateDirectory(dir);
            // The name comes from the last segment of the catalog path, and a file of the same
            // name is overwritten by the download.
            var nume = Path.GetFileName(pachet.Cale);
            var fisier = Path.Combine(dir, nume);

            var stare = await DescarcaAsync(Config.Site + pachet.Cale, fisier);
            if (stare.Length > 0) return stare;
            // Sha returns lowercase hex, so the comparison ignores case in case the catalog value
            // is uppercase. On a mismatch the file is deleted, so it is not left for the shell or
            // the extractor.
            if (!string.Equals(Sha(fisier), pachet.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fisier);
                Jurnal.Scrie("addon: amprenta gresita la " + nume);
                return "Pachetul descărcat nu e cel publicat de Brivetro (amprenta nu se potrivește). Nu l-am instalat.";
            }
            Jurnal.Scrie("addon: descarcat si verificat " + nume + " pentru " + p.Nume);

            // Allplan: pachetul se deschide în program.
            if (p.Fel == "allplan")
            {
                // The shell hands the file to its registered handler and this returns without
                // waiting, so the message describes a step that is still pending.
                Process.Start(new ProcessStartInfo(fisier) { UseShellExecute = true });
                return "Allplan deschide pachetul: confirmă instalarea în Plugin Manager.";
            }

            // Celelalte vin ca arhivă .zip.
            var desfacut = Path.Combine(dir, p.Fel + "-" + p.An);
            // A kind-and-year folder left by an earlier install is removed first, because
            // ExtractToDirectory throws when a target file already exists.
            if (Directory.Exists(desfacut)) Directory.Delete(desfacut, true);
            ZipFile.ExtractToDirectory(fisier, desfacut);

            if (p.Fel == "archicad")
            {
                // Archicad: DALTELOR.apx se copiază în dosarul lui de add-on-uri.
                return InstaleazaArchicad(p, desfacut);
            }
            // Runs the script in a visible window; an empty string tells the caller there was no
            // error.
            return await RuleazaScriptulAsync(desfacut);
        }

        /// <summary>La cererea de la distanță: instalează add-on-ul și întoarce rezultatul.</summary>
        public static async Task<Dictionary<string, object>> InstaleazaDeLaDistantaAsync(ProgramCad p, Action<string> gata)
        {
            if (Ruleaza(p.Fel)) return Rez(false,
                "Închide întâi " + p.Nume + ", apoi cere din nou instalarea add-on-ului.");

            Pachet pachet;
            // Catalog errors, including the throw from CatalogAsync, become ok=false with the
            // exception text.
            try { pachet = Alege(await CatalogAsync(), p); }
            catch (Exception ex) { return Rez(false, ex.Message); }
            if (pachet == null) return Rez(false,
                "Pentru " + p.Nume + " nu e încă publicat un add-on Brivetro.");

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "pachete");
            Directory.CreateDirectory(dir);
            var fisier = Path.Combine(dir, Path.GetFileName(pachet.Cale));
            var eroare = await DescarcaAsync(Config.Site + pachet.Cale, fisier);
            if (eroare.Length > 0) return Rez(false, eroare);

            if (!string.Equals(Sha(fisier), pachet.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fisier);
                Jurnal.Scrie("addon (distanta): amprenta gresita la " + Path.GetFileName(fisier));
                return Rez(false, "Pachetul descărcat nu e cel publicat de Brivetro (amprenta nu se potrivește). Nu l-am instalat.");
            }
            Jurnal.Scrie("addon (distanta): descarcat si verificat " + Path.GetFileName(fisier) + " pentru " + p.Nume);

            if (p.Fel == "allplan")
            {
                // Allplan instalează pachetul singur: îl deschidem în el.
                Process.Start(new ProcessStartInfo(fisier) { UseShellExecute = true });
                return Rez(true, "Pachetul e pe calculator și l-am deschis în Allplan: instalarea se confirmă acolo, în Plugin Manager.");
            }

            var desfacut = Path.Combine(dir, p.Fel + "-" + p.An);
            if (Directory.Exists(desfacut)) Directory.Delete(desfacut, true);
            ZipFile.ExtractToDirectory(fisier, desfacut);

            if (p.Fel == "archicad")
            {
                // Copierea cere acordul de administrator, așa că rulează în fundal
                // și răspunsul pleacă imediat.
                Task.Run(() =>
                {
                    // Runs on a thread-pool thread after the response below has already been
                    // returned, so gata is invoked off the caller's thread and only once the copy
                    // finishes or fails.
                    var rez = InstaleazaArchicad(p, desfacut);
                    Jurnal.Scrie("addon (distanta): archicad " + p.An + " -> " + rez);
                    gata?.Invoke(rez);
                });
                // Here ok=true only means the package is verified; the real outcome arrives later
                // through gata.
                return Rez(true,
                    "Pachetul e verificat. Pe calculator, Windows cere acum acordul " +
                    "de administrator: cineva trebuie să apese „Da”, apoi add-on-ul intră în Archicad " + p.An + ".");
            }

            // Revit și AutoCAD: scriptul din pachet, fără fereastră.
            var rezultat = await RuleazaScriptulAscunsAsync(desfacut);
            // gata gets only the text, while the success flag travels in the returned dictionary.
            gata?.Invoke(rezultat.Item2);
            return Rez(rezultat.Item1, rezultat.Item2);
        }

        /// <summary>Rulează instaleaza.ps1 fără consolă și citește rezultatul din ieșirea lui.</summary>
        private static async Task<Tuple<bool, string>> RuleazaScriptulAscunsAsync(string desfacut)
        {
            var script = Path.Combine(desfacut, "instaleaza.ps1");
            if (!File.Exists(script))
                return Tuple.Create(false, "Pachetul nu are instalatorul (instaleaza.ps1).");

            // NonInteractive, together with the redirected streams, keeps the script from stopping
            // on a prompt no one can see.
            var startInfo = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = desfacut,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };

            using (var pr = Process.Start(startInfo))
            {
                // Closing stdin makes any read inside the script hit end-of-stream instead of
                // waiting for input.
                pr.StandardInput.Close();
                // Both streams start draining before the wait, so a full pipe buffer cannot stall
                // the script.
                var iesire = pr.StandardOutput.ReadToEndAsync();
                var erori = pr.StandardError.ReadToEndAsync();
                // Waits at most 90 seconds. A script still running then is not killed, and its
                // output, which ends only when it exits, is not awaited: the install is not
                // reported as done.
                if (!await Task.Run(() => pr.WaitForExit(90000)))
                    return Tuple.Create(false, "Instalatorul lucrează încă după 90 de secunde; verifică add-on-ul în program.");

                string txt = (await iesire) + "\n" + (await erori);
                Jurnal.Scrie("addon (distanta): " + txt.Replace("\r", " ").Replace("\n", " ").Trim());

                // The script's result comes from its text, and its exit code is not checked. A
                // line containing "n-a mers" means failure even if "e instalat" also appears;
                // otherwise the first "e instalat" line is returned; with neither, the result is
                // success with a generic message.
                var eroare = txt.Split('\n').FirstOrDefault(l => l.Contains("n-a mers"));
                if (eroare != null) return Tuple.Create(false, eroare.Trim());
                var bine = txt.Split('\n').FirstOrDefault(l => l.Contains("e instalat"));
                return bine != null ? Tuple.Create(true, bine.Trim()) : Tuple.Create(true, "Instalarea s-a terminat.");
            }
        }

        /// <summary>
        /// The shape used for every remote reply: "ok" holds a bool and "mesaj" holds the text
        /// shown to the user.
        /// </summary>
        private static Dictionary<string, object> Rez(bool ok, string mesaj)
        {
            return new Dictionary<string, object> { { "ok", ok }, { "mesaj", mesaj } };
        }

        /// <summary>
        /// The window is visible, the wait has no time limit and the exit code is ignored, so only
        /// a missing script produces an error text.
        /// </summary>
        private static async Task<string> RuleazaScriptulAsync(string desfacut)
        {
            var script = Path.Combine(desfacut, "instaleaza.ps1");
            if (!File.Exists(script)) return "Pachetul nu are instalatorul (instaleaza.ps1).";

            var startInfo = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"")
            { UseShellExecute = true, WorkingDirectory = desfacut };
            using (var pr = Process.Start(startInfo))
                await Task.Run(() => pr.WaitForExit());
            return "";
        }

        /// <summary>
        /// Pune DALTELOR.apx în dosarul <c>Add-Ons\DALTELOR</c> al lui Archicad, cu acordul
        /// de administrator. Dacă locul lui Archicad nu e cunoscut, îl pune în Documents,
        /// de unde se adaugă manual din Options › Add-On Manager.
        /// </summary>
        private static string InstaleazaArchicad(ProgramCad p, string desfacut)
        {
            // Searches the extracted tree at any depth and takes the first match.
            var apx = Directory.GetFiles(desfacut, "DALTELOR.apx", SearchOption.AllDirectories).FirstOrDefault();
            if (apx == null) return "Pachetul nu conține DALTELOR.apx.";

            // Without a known, existing install folder, the file goes to Documents, where no
            // elevation is needed. The copy overwrites, and the folder is opened in the shell for
            // the user.
            if (string.IsNullOrEmpty(p.Loc) || !Directory.Exists(p.Loc))
            {
                string docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DALTELOR-Archicad-" + p.An);
                Directory.CreateDirectory(docs);
                File.Copy(apx, Path.Combine(docs, "DALTELOR.apx"), true);
                Process.Start(new ProcessStartInfo(docs) { UseShellExecute = true });
                return "Am pus DALTELOR.apx în " + docs + ". În Archicad " + p.An
                     + ": Options › Add-On Manager › Edit List of Available Add-Ons › Add… și alege-l.";
            }

            var dosar = Path.Combine(p.Loc, "Add-Ons", "DALTELOR");
            // Ps wraps each path in single quotes, so PowerShell does no expansion; a path like
            // C:\a'b becomes 'C:\a''b'.
            var script = "New-Item -ItemType Directory -Force -Path " + Ps(dosar) + " | Out-Null; "
                       + "Copy-Item -Force -LiteralPath " + Ps(apx) + " -Destination " + Ps(Path.Combine(dosar, "DALTELOR.apx"));
            try
            {
                var startInfo = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"");
                startInfo.UseShellExecute = true;
                // The "runas" verb needs UseShellExecute and shows the elevation prompt. If it is
                // declined, Process.Start throws the Win32Exception caught below.
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Waits with no time limit; a nonzero exit code is turned into a message that
                // names the target folder.
                using (var pr = Process.Start(startInfo)) { pr.WaitForExit(); if (pr.ExitCode != 0) return "Copierea în " + dosar + " n-a mers (cod " + pr.ExitCode + ")."; }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return "Fără acordul de administrator nu pot pune add-on-ul în dosarul lui Archicad.";
            }
            return "DALTELOR e instalat pentru Archicad " + p.An + ". La pornire, Archicad îl încarcă singur (Options › DALTELOR).";
        }

        /// <summary>Descarcă fișierul; întoarce "" sau textul erorii.</summary>
        public static async Task<string> DescarcaAsync(string url, string fisier)
        {
            using (var cerere = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // When DALTELOR_SITE_GAZDA is set, it overrides the Host header while the URL stays
                // unchanged.
                var gazda = Environment.GetEnvironmentVariable("DALTELOR_SITE_GAZDA");
                // A blank or whitespace-only value is ignored, and the value is trimmed before
                // use.
                if (!string.IsNullOrWhiteSpace(gazda)) cerere.Headers.Host = gazda.Trim();
                // Without a completion option, SendAsync returns only after the whole body has
                // been read. Network exceptions are not caught here and reach the caller.
                using (var r = await Api.Http.SendAsync(cerere))
                {
                    // A non-success status returns its numeric code and writes no file.
                    if (!r.IsSuccessStatusCode) return "Pachetul nu s-a descărcat (" + (int)r.StatusCode + ").";
                    // File.Create truncates any existing file with this name.
                    using (var f = File.Create(fisier)) await r.Content.CopyToAsync(f);
                }
            }
            return "";
        }

        /// <summary>Descarcă pachetul într-un dosar dat și îi verifică amprenta.</summary>
        public static async Task<string> DescarcaSiVerificaAsync(Pachet pachet, string dosar)
        {
            // Reports the hash result as text and does not delete a file that fails the check.
            Directory.CreateDirectory(dosar);
            var fisier = Path.Combine(dosar, Path.GetFileName(pachet.Cale));
            var eroare = await DescarcaAsync(Config.Site + pachet.Cale, fisier);
            if (eroare.Length > 0) return eroare;
            return string.Equals(Sha(fisier), pachet.Sha256, StringComparison.OrdinalIgnoreCase) ? "amprenta OK" : "AMPRENTA GRESITA";
        }

        /// <summary>
        /// Produces a PowerShell single-quoted literal with each embedded quote doubled.
        /// </summary>
        static string Ps(string cale) { return "'" + cale.Replace("'", "''") + "'"; }

        /// <summary>
        /// Returns 64 lowercase hex characters without dashes, the form the catalog comparisons
        /// expect.
        /// </summary>
        static string Sha(string fisier)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(fisier))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Names are given without .exe; "allplan" and unknown kinds have no names, so they always
        /// return false and are never blocked.
        /// </summary>
        public static bool Ruleaza(string fel)
        {
            string[] nume;
            switch (fel)
            {
                case "archicad": nume = new[] { "Archicad", "ARCHICAD" }; break;
                case "revit": nume = new[] { "Revit" }; break;
                case "autocad": nume = new[] { "acad" }; break;
                case "allplan": nume = new string[0]; break;
                default: nume = new string[0]; break;
            }
            return nume.Any(n => Process.GetProcessesByName(n).Length > 0);
        }

        /// <summary>
        /// Cale is a site-relative path that gets appended to Config.Site; Sha256 is the expected
        /// hex digest.
        /// </summary>
        public sealed class Pachet { public string Cale, Sha256, Versiune; }
    }
}

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Actualizările. Programul nou se descarcă în fundal, se verifică și,
    /// când e pregătit, se instalează atunci când fereastra nu e la vedere.
    /// </summary>
    static class Actualizare
    {
        /// <summary>
        /// The first tick comes one minute after start, and every later tick six hours apart,
        /// because the handler sets the interval to six hours before it checks.
        /// </summary>
        static DispatcherTimer _ceas;
        static string _pregatit;            // calea instalatorului verificat, gata de pus
        static string _versiunePregatita;

        /// <summary>Anunță că a apărut o versiune nouă, verificată.</summary>
        public static event Action<string> Pregatita;

        /// <summary>Pornește verificările periodice.</summary>
        public static void Porneste(Window fereastra)
        {
            _ceas = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _ceas.Tick += async (s, e) =>
            {
                _ceas.Interval = TimeSpan.FromHours(6);
                try { await VerificaAsync(); } catch (Exception ex) { Jurnal.Eroare("actualizare.verifica", ex); }
                // Installs only while the window is hidden, so a visible user is never
                // interrupted; a failed check leaves _pregatit null and nothing runs.
                if (_pregatit != null && !fereastra.IsVisible) Instaleaza(ascuns: true);
            };
            _ceas.Start();

            // Se face și când se ascunde fereastra.
            fereastra.IsVisibleChanged += (s, e) =>
            {
                // Covers the case where the update became ready while the window was on screen:
                // hiding it afterwards starts the install without waiting up to six hours.
                if (_pregatit != null && !fereastra.IsVisible) Instaleaza(ascuns: true);
            };
        }

        /// <summary>Descarcă versiunea nouă, dacă există, și o pregătește.</summary>
        public static async Task VerificaAsync()
        {
            // Once an installer is ready, no further downloads happen until Instaleaza clears
            // _pregatit.
            if (_pregatit != null) return;

            var catalog = await AddOnuri.CatalogAsync();
            if (!catalog.TryGetValue("aplicatii", out var a) || !(a is System.Collections.Generic.Dictionary<string, object> ap) ||
                !ap.TryGetValue("windows", out var w) || !(w is System.Collections.Generic.Dictionary<string, object> win)) return;

            string versiune = JsonCititor.Text(win, "versiune");
            // Only a strictly newer version counts. If either string fails Version.TryParse, there
            // is no update, so a malformed catalog entry never triggers a download.
            if (!Version.TryParse(versiune, out var nou) || !Version.TryParse(Config.Versiune, out var acum) || nou <= acum) return;

            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "actualizare");
            System.IO.Directory.CreateDirectory(dir);
            // Deletes older installers first. A file that is locked is left behind and does not
            // stop the check.
            foreach (var vechi in System.IO.Directory.GetFiles(dir, "*.exe"))
                try { System.IO.File.Delete(vechi); } catch (System.IO.IOException) { }

            var fisier = System.IO.Path.Combine(dir, "BriveTro-Setup-" + versiune + ".exe");
            Jurnal.Scrie("actualizare: descarc " + versiune);
            var eroare = await AddOnuri.DescarcaAsync(Config.Site + JsonCititor.Text(win, "cale"), fisier);
            if (eroare.Length > 0) { Jurnal.Scrie("actualizare: " + eroare); return; }

            // The hash runs on a worker thread so a large installer does not block the UI thread.
            // The comparison ignores case because Sha returns lowercase hex.
            if (!string.Equals(await Task.Run(() => Sha(fisier)), JsonCititor.Text(win, "sha256"), StringComparison.OrdinalIgnoreCase))
            { System.IO.File.Delete(fisier); Jurnal.Scrie("actualizare: amprenta gresita, instalatorul sters"); return; }

            // Both the fingerprint and the signature must pass. On either failure the file is
            // deleted, so _pregatit only ever points to a file that was checked.
            var sem = await Task.Run(() => { string motiv; return (Semnatura.EaNoastra(fisier, out motiv), motiv); });
            if (!sem.Item1) { System.IO.File.Delete(fisier); Jurnal.Scrie("actualizare: REFUZATA, " + sem.Item2); return; }

            _pregatit = fisier;
            _versiunePregatita = versiune;
            Jurnal.Scrie("actualizare: " + versiune + " verificata, gata de instalat");
            Pregatita?.Invoke(versiune);
        }

        public static bool EGata => _pregatit != null;
        public static string VersiuneaGata => _versiunePregatita;

        /// <summary>Îi spune instalatorului să pună versiunea nouă peste cea veche.</summary>
        public static void Instaleaza(bool ascuns)
        {
            // The file may have been removed since the check. In that case nothing starts, the
            // application keeps running and the next check downloads the installer again.
            if (_pregatit == null || !System.IO.File.Exists(_pregatit)) { _pregatit = null; return; }
            Jurnal.Scrie("actualizare: instalez " + _versiunePregatita + (ascuns ? " (linga ceas)" : ""));
            Process.Start(new ProcessStartInfo(_pregatit,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /ACTUALIZARE=" + (ascuns ? "ascuns" : "vizibil"))
            { UseShellExecute = false });
            // Cleared before exit so a second hide or tick cannot start the installer twice.
            _pregatit = null;
            // Exit is queued on the dispatcher rather than called here, so it runs after the
            // current handler returns while the installer replaces the files.
            Application.Current.Dispatcher.BeginInvoke(new Action(Program.Iesi));
        }

        static string Sha(string fisier)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var f = System.IO.File.OpenRead(fisier))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }
}

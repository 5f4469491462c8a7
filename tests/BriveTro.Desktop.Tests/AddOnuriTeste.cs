/*
 * Exercises the add-on catalog, SHA-256 checks on downloads, installing add-ons, and application
 * updates, all served by the shared portal in Proba. Each test writes its site files with
 * Proba.FisierSite, which returns the lowercase hex hash of the bytes. It then writes a catalog
 * with Proba.Catalog, which also clears the catalog AddOnuri keeps in memory, so the next call
 * reads the new file. The assertions compare the exact Romanian texts that AddOnuri and
 * Actualizare return for good, wrong and missing packages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Catalogul de pe site (proba --catalog), instalarea din fereastra Programe și actualizarea.</summary>
    public class AddOnuriTeste
    {
        /// <summary>
        /// Folder under local application data where InstaleazaAsync keeps verified packages; the
        /// Archicad test looks here to see whether a package was kept or unpacked.
        /// </summary>
        private static readonly string Pachete = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "pachete");

        /// <summary>
        /// Builds a zip in memory with one text entry, so the package bytes and their hash are
        /// known to the test.
        /// </summary>
        private static byte[] Zip(string nume, string continut)
        {
            using (var ms = new MemoryStream())
            {
                // The archive is disposed before ms.ToArray, because ZipArchive writes its central
                // directory only on dispose; reading the stream earlier would give an unreadable
                // zip.
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                using (var s = new StreamWriter(z.CreateEntry(nume).Open()))
                    s.Write(continut);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds a program record with only kind, year and a name such as "revit 2025"; Loc stays
        /// unset unless a test sets it.
        /// </summary>
        private static ProgramCad Cad(string fel, int an) => new ProgramCad { Fel = fel, An = an, Nume = fel + " " + an };

        [Fact]
        public async Task CatalogulAlegePachetulSiVerificaAmprenta()
        {
            // bun is the hash of the archicad-27 zip. The catalog also gives it to autocad, whose
            // zip has different content, so autocad must fail verification.
            string bun = Proba.FisierSite("archicad-27.zip", Zip("DALTELOR.apx", "apx"));
            Proba.FisierSite("autocad.zip", Zip("instaleaza.ps1", "ps1"));
            // Archicad packages match on "ac", Revit on "an", and AutoCAD on the range
            // de_la..pina_la. The Archicad hash is uppercased to show that the comparison ignores
            // case. The Revit package has no sha256 and its file is never written.
            Proba.Catalog("{\"programe\":{"
                + "\"archicad\":{\"versiune\":\"1.4\",\"pachete\":[{\"platforma\":\"mac\",\"ac\":27,\"cale\":\"/desktop/mac.zip\"},"
                + "{\"platforma\":\"windows\",\"ac\":27,\"cale\":\"/desktop/archicad-27.zip\",\"sha256\":\"" + bun.ToUpperInvariant() + "\"}]},"
                + "\"revit\":{\"versiune\":\"1.2\",\"pachete\":[{\"platforma\":\"windows\",\"an\":2025,\"cale\":\"/desktop/revit-2025.zip\",\"versiune\":\"1.3\"}]},"
                + "\"autocad\":{\"versiune\":\"1.1\",\"pachete\":[{\"platforma\":\"windows\",\"de_la\":2024,\"pina_la\":2026,\"cale\":\"/desktop/autocad.zip\",\"sha256\":\"" + bun + "\"}]}}}");
            var cat = await AddOnuri.CatalogAsync();

            // For Archicad 27 the Windows entry is chosen over the mac one, and it takes the
            // program's version 1.4 because the entry gives none.
            var archicad = AddOnuri.Alege(cat, Cad("archicad", 27));
            Assert.Equal("/desktop/archicad-27.zip", archicad.Cale);
            Assert.Equal("1.4", archicad.Versiune);
            Assert.Null(AddOnuri.Alege(cat, Cad("archicad", 26)));
            // The package's own versiune, 1.3, wins over the program's 1.2.
            Assert.Equal("1.3", AddOnuri.Alege(cat, Cad("revit", 2025)).Versiune);
            Assert.Null(AddOnuri.Alege(cat, Cad("revit", 2024)));
            // 2024 lies inside 2024..2026; 2027 is past the range, and tekla has no catalog entry
            // at all.
            var autocad = AddOnuri.Alege(cat, Cad("autocad", 2024));
            Assert.Equal("/desktop/autocad.zip", autocad.Cale);
            Assert.Null(AddOnuri.Alege(cat, Cad("autocad", 2027)));
            Assert.Null(AddOnuri.Alege(cat, Cad("tekla", 2026)));

            string dosar = Path.Combine(Proba.Dosar, "catalog");
            // Archicad's uppercase hash matches. AutoCAD's hash belongs to another file. The Revit
            // file is missing, so the portal answers 404 and that code appears in the text.
            Assert.Equal("amprenta OK", await AddOnuri.DescarcaSiVerificaAsync(archicad, dosar));
            Assert.Equal("AMPRENTA GRESITA", await AddOnuri.DescarcaSiVerificaAsync(autocad, dosar));
            Assert.Equal("Pachetul nu s-a descărcat (404).", await AddOnuri.DescarcaSiVerificaAsync(AddOnuri.Alege(cat, Cad("revit", 2025)), dosar));
        }

        [Fact]
        public async Task CatalogulCareLipsesteDaTextulErorii()
        {
            // Touching Proba.Portal makes sure the shared portal is running before catalog.json is
            // deleted.
            Assert.NotNull(Proba.Portal);
            // With catalog.json deleted the portal answers 404, which CatalogAsync turns into an
            // InvalidOperationException whose message carries the code.
            Proba.Catalog(null);
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => AddOnuri.CatalogAsync());
            Assert.Equal("Catalogul add-on-urilor nu e disponibil acum (404).", e.Message);
        }

        [Fact]
        public async Task InstalareaArchicadRefuzaAmprentaGresitaSiDesfacePachetulVerificat()
        {
            string sha = Proba.FisierSite("archicad-28.zip", Zip("Add-On/DALTELOR.apx", "apx 28"));
            var p = Cad("archicad", 28);
            // A fresh folder serves as the Archicad 28 install location.
            p.Loc = Directory.CreateDirectory(Path.Combine(Proba.Dosar, "Archicad 28")).FullName;

            // A 64-character fingerprint that differs from the real hash must be refused before
            // anything is kept.
            string rez = await AddOnuri.InstaleazaAsync(p, new AddOnuri.Pachet { Cale = "/desktop/archicad-28.zip", Sha256 = new string('0', 64) });
            Assert.Equal("Pachetul descărcat nu e cel publicat de Brivetro (amprenta nu se potrivește). Nu l-am instalat.", rez);
            Assert.False(File.Exists(Path.Combine(Pachete, "archicad-28.zip")));

            // Copierea cu acordul de administrator (runas) cere Windows: aici Process.Start refuză,
            // iar InstaleazaArchicad dă textul pentru acordul refuzat.
            rez = await AddOnuri.InstaleazaAsync(p, new AddOnuri.Pachet { Cale = "/desktop/archicad-28.zip", Sha256 = sha });
            // With the right hash the package is unpacked under Pachete/archicad-28, keeping the
            // Add-On subfolder from the zip, before the administrator copy step is attempted.
            Assert.Equal("apx 28", File.ReadAllText(Path.Combine(Pachete, "archicad-28", "Add-On", "DALTELOR.apx")));
            Assert.Equal("Fără acordul de administrator nu pot pune add-on-ul în dosarul lui Archicad.", rez);
        }

        [Fact]
        public async Task InstalareaDinChatCitesteScriptulSiNuAsteaptaMaiMultDe90DeSecunde()
        {
            string sha = Proba.FisierSite("revit-chat.zip", Zip("instaleaza.ps1", "ps1"));
            // The catalog offers Revit 2025 a package whose hash matches, so the install reaches
            // the script.
            Proba.Catalog("{\"programe\":{\"revit\":{\"versiune\":\"1.2\",\"pachete\":[{\"platforma\":\"windows\",\"an\":2025,\"cale\":\"/desktop/revit-chat.zip\",\"sha256\":\"" + sha + "\"}]}}}");
            // powershell.exe de probă: după DALTELOR_PROBA_PAUZA secunde scrie rândul instalatorului.
            string bin = Directory.CreateDirectory(Path.Combine(Proba.Dosar, "bin")).FullName, cale = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\nsleep $DALTELOR_PROBA_PAUZA\necho 'DALTELOR e instalat pentru Revit 2025.'\n");
            // chmod marks the script as executable so the process start can run it through its
            // shebang line.
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "powershell.exe") + "\"").WaitForExit();
            // bin goes first on PATH, so powershell.exe resolves to the script; the finally block
            // puts the old PATH back.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + cale);
            try
            {
                Environment.SetEnvironmentVariable("DALTELOR_PROBA_PAUZA", "0");
                var rez = await AddOnuri.InstaleazaDeLaDistantaAsync(Cad("revit", 2025), null);
                Assert.Equal(true, rez["ok"]);
                // The message is the script's output line, which shows that the agent reads what
                // the installer prints.
                Assert.Equal("DALTELOR e instalat pentru Revit 2025.", rez["mesaj"]);

                // Scriptul care lucrează încă după 90 s nu ține cererea pe loc și nu trece drept reușit.
                Environment.SetEnvironmentVariable("DALTELOR_PROBA_PAUZA", "100");
                // The script sleeps 100 s, so finishing under 95 s shows the 90 s limit cut the
                // wait short, with a few seconds of slack.
                var ceas = Stopwatch.StartNew();
                rez = await AddOnuri.InstaleazaDeLaDistantaAsync(Cad("revit", 2025), null);
                Assert.True(ceas.Elapsed < TimeSpan.FromSeconds(95));
                Assert.Equal(false, rez["ok"]);
            }
            finally { Environment.SetEnvironmentVariable("PATH", cale); }
        }

        [Fact]
        public async Task ActualizareaCuAmprentaGresitaSeStergeIarVersiuneaEgalaNuSeDescarca()
        {
            // Folder where Actualizare keeps a downloaded installer, named
            // BriveTro-Setup-<versiune>.exe.
            string dosar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "actualizare");
            string sha = Proba.FisierSite("setup.exe", Encoding.ASCII.GetBytes("MZ instalator"));

            // A newer version whose hash cannot match setup.exe: the file must not remain, and no
            // update is marked ready.
            Proba.Catalog("{\"aplicatii\":{\"windows\":{\"versiune\":\"99.0.0\",\"cale\":\"/desktop/setup.exe\",\"sha256\":\"" + new string('1', 64) + "\"}}}");
            await Actualizare.VerificaAsync();
            Assert.False(File.Exists(Path.Combine(dosar, "BriveTro-Setup-99.0.0.exe")));
            Assert.False(Actualizare.EGata);

            // Amprenta e bună: dacă s-ar descărca, ar ajunge la semnătura Windows.
            Proba.Catalog("{\"aplicatii\":{\"windows\":{\"versiune\":\"" + Config.Versiune + "\",\"cale\":\"/desktop/setup.exe\",\"sha256\":\"" + sha + "\"}}}");
            // A catalog version equal to Config.Versiune must not trigger a download.
            await Actualizare.VerificaAsync();
            Proba.Catalog("{\"aplicatii\":{\"windows\":{\"versiune\":\"0.9\",\"cale\":\"/desktop/setup.exe\",\"sha256\":\"" + sha + "\"}}}");
            // A 0.9 entry with the same valid hash is not downloaded either.
            await Actualizare.VerificaAsync();
            Assert.False(File.Exists(Path.Combine(dosar, "BriveTro-Setup-" + Config.Versiune + ".exe")));
            Assert.False(File.Exists(Path.Combine(dosar, "BriveTro-Setup-0.9.exe")));
            Assert.False(Actualizare.EGata);
        }
    }
}

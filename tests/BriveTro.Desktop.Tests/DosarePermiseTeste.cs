/*
 * Tests DosarePermise, the folders that chat may read. It checks which roots Adauga refuses and
 * how search works across roots. It also checks listing by id and turning ids back into paths, and
 * that ids stop resolving once their root is removed. Proiecte builds the small tree these tests
 * use, and AgentTeste uses it too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Dosarele pe care chatul le poate citi: fereastra Programe, proba --fisiere, comenzile din chat.</summary>
    public class DosarePermiseTeste
    {
        /// <summary>
        /// Builds Casa Pop/Memoriu tehnic.docx (7 bytes), Casa Pop/plan.pln and oferta.txt; the
        /// random six-character suffix keeps each call's folder separate.
        /// </summary>
        internal static string Proiecte()
        {
            string d = Path.Combine(Proba.Dosar, "Proiecte-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(Path.Combine(d, "Casa Pop"));
            File.WriteAllText(Path.Combine(d, "Casa Pop", "Memoriu tehnic.docx"), "memoriu");
            File.WriteAllText(Path.Combine(d, "Casa Pop", "plan.pln"), "plan");
            File.WriteAllText(Path.Combine(d, "oferta.txt"), "oferta");
            return d;
        }

        /// <summary>
        /// Parses the JSON and returns the list under cheie as objects; the cast throws if any item
        /// isn't an object.
        /// </summary>
        private static List<Dictionary<string, object>> Lista(string json, string cheie) =>
            ((List<object>)JsonCititor.Obiect(json)[cheie]).Cast<Dictionary<string, object>>().ToList();

        [Fact]
        public void AdaugaScoateSiRefuzurile()
        {
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string appdata = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Program")).FullName;
            // Refused in turn: a drive root, the whole profile, a folder under AppData, a folder
            // that doesn't exist, and a path that isn't an existing folder.
            Assert.StartsWith("Un disc întreg", DosarePermise.Adauga(Path.GetPathRoot(Proba.Dosar)));
            Assert.StartsWith("Profilul tău întreg", DosarePermise.Adauga(profil));
            Assert.StartsWith("Dosarele AppData", DosarePermise.Adauga(appdata));
            Assert.StartsWith("Nu găsesc dosarul", DosarePermise.Adauga(Path.Combine(Proba.Dosar, "nu-exista")));
            Assert.StartsWith("Nu găsesc dosarul", DosarePermise.Adauga(Path.Combine(Proba.Site, "catalog.json")));

            string d = Proiecte();
            // Adding the same folder again with a trailing separator also succeeds, and the roots
            // still contain it once.
            Assert.Equal("", DosarePermise.Adauga(d));
            Assert.Equal("", DosarePermise.Adauga(d + Path.DirectorySeparatorChar));
            Assert.Single(DosarePermise.Radacini(), d);
            DosarePermise.Scoate(d);
            Assert.DoesNotContain(d, DosarePermise.Radacini());
            // The profile was refused above, so it never became a root.
            Assert.DoesNotContain(profil, DosarePermise.Radacini());
        }

        [Fact]
        public void CautaListeazaSiCaleaIdului()
        {
            string d = Proiecte();
            DosarePermise.Adauga(d);
            try
            {
                // Secvența probei --fisiere.
                var gasite = Lista(DosarePermise.Cauta("memoriu", new string[0]), "fisiere");
                var memoriu = Assert.Single(gasite);
                Assert.Equal("Memoriu tehnic.docx", JsonCititor.Text(memoriu, "nume"));
                Assert.Equal("Casa Pop", JsonCititor.Text(memoriu, "loc"));
                Assert.Equal(false, memoriu["dosar"]);
                // The size is the byte count of "memoriu", and loc is the folder relative to the
                // root.
                Assert.Equal(7, JsonCititor.Intreg(memoriu, "marime"));
                Assert.Matches("^f[0-9a-f]{13}$", JsonCititor.Text(memoriu, "id"));
                Assert.Equal(Path.Combine(d, "Casa Pop", "Memoriu tehnic.docx"), DosarePermise.CaleFisier(JsonCititor.Text(memoriu, "id")));
                // An id that was never issued gives null.
                Assert.Null(DosarePermise.CaleFisier("f0000000000000"));

                // An empty id lists the roots; each root's id then lists its children, a folder
                // first and then the file.
                var radacina = Lista(DosarePermise.Listeaza(""), "intrari").Single(x => JsonCititor.Text(x, "nume") == Path.GetFileName(d));
                var intrari = Lista(DosarePermise.Listeaza(JsonCititor.Text(radacina, "id")), "intrari");
                Assert.Equal(new[] { "Casa Pop", "oferta.txt" }, intrari.Select(x => JsonCititor.Text(x, "nume")));
                Assert.Equal(true, intrari[0]["dosar"]);
                var casa = Lista(DosarePermise.Listeaza(JsonCititor.Text(intrari[0], "id")), "intrari");
                Assert.Equal(new[] { "Memoriu tehnic.docx", "plan.pln" }, casa.Select(x => JsonCititor.Text(x, "nume")));

                // Toate cuvintele, și în calea de sub dosar; filtrele țin doar extensiile lor.
                var pln = Lista(DosarePermise.Cauta("casa POP", new[] { "pln" }), "fisiere");
                Assert.Equal("plan.pln", JsonCititor.Text(Assert.Single(pln), "nume"));
                // Every word must match the same file; no single path holds both memoriu and
                // oferta.
                Assert.Empty(Lista(DosarePermise.Cauta("memoriu oferta", new string[0]), "fisiere"));

                DosarePermise.Scoate(d);
                // After removal, search finds nothing, the old id gives no path, and the old root
                // id lists no entries.
                Assert.Empty(Lista(DosarePermise.Cauta("memoriu", new string[0]), "fisiere"));
                Assert.Null(DosarePermise.CaleFisier(JsonCititor.Text(memoriu, "id")));
                Assert.Empty(Lista(DosarePermise.Listeaza(JsonCititor.Text(radacina, "id")), "intrari"));
            }
            finally { DosarePermise.Scoate(d); }
        }
    }
}

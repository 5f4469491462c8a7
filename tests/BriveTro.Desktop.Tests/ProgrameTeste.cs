/*
 * Checks what Programe.Gaseste reports for CAD programs listed among uninstall entries in the
 * current user's registry. CuIntrari writes temporary entries, runs a test body while they exist
 * and deletes them afterwards. The test also creates add-on files on disk so the support and
 * add-on flags can be observed. The expected results depend on each entry's display name, its
 * install location and which add-on files are present.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Programele CAD găsite (proba --programe și fereastra Programe), din intrările de dezinstalare.</summary>
    public class ProgrameTeste
    {
        /// <summary>
        /// Registry path, relative to HKCU, under which the temporary entries are written.
        /// </summary>
        private const string Dezinstalare = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>Scrie intrările în registrul lui Mono (HKCU), rulează testul, apoi le scoate.</summary>
        internal static void CuIntrari(Action test, params (string nume, string loc)[] intrari)
        {
            // CreateSubKey opens the key if it already exists, so any entries already there stay
            // next to the test ones.
            using (var rk = Registry.CurrentUser.CreateSubKey(Dezinstalare))
            {
                // Each tuple becomes a subkey named BriveTroProba plus its index; for example, the
                // third tuple becomes BriveTroProba2.
                for (int i = 0; i < intrari.Length; i++)
                    using (var k = rk.CreateSubKey("BriveTroProba" + i))
                    {
                        k.SetValue("DisplayName", intrari[i].nume);
                        // A null location leaves InstallLocation unset, which lets tests cover
                        // entries that have no folder.
                        if (intrari[i].loc != null) k.SetValue("InstallLocation", intrari[i].loc);
                    }
                try { test(); }
                finally
                {
                    // Passing false makes a missing subkey no error, and the finally block removes
                    // the entries even when the test body throws.
                    for (int i = 0; i < intrari.Length; i++) rk.DeleteSubKeyTree("BriveTroProba" + i, false);
                }
            }
        }

        [Fact]
        public void GasesteFelulAnulSuportulSiAddonul()
        {
            string archicad = Path.Combine(Proba.Dosar, "GRAPHISOFT", "Archicad 27");
            Directory.CreateDirectory(Path.Combine(archicad, "Add-Ons", "DALTELOR"));
            File.WriteAllText(Path.Combine(archicad, "Add-Ons", "DALTELOR", "DALTELOR.apx"), "apx");
            // Per-year add-in folder under roaming application data; the file written here is what
            // should mark the 2025 entry as having its add-on, while the 2019 entry has none.
            string revit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", "2025");
            Directory.CreateDirectory(revit);
            File.WriteAllText(Path.Combine(revit, "BriveTro.addin"), "<RevitAddIns/>");
            try
            {
                CuIntrari(() =>
                {
                    var gasite = Programe.Gaseste();
                    // The expected order differs from the order in which the entries were written,
                    // and the non-CAD entry is expected to be left out.
                    Assert.Equal(new[] { "archicad 27", "revit 2025", "revit 2019", "autocad 2025" }, gasite.Select(p => p.Fel + " " + p.An));

                    Assert.Equal("Archicad 27", gasite[0].Nume);
                    Assert.Equal(archicad, gasite[0].Loc);
                    Assert.True(gasite[0].Suportat);
                    Assert.True(gasite[0].AddonGasit);
                    Assert.EndsWith("DALTELOR.apx", gasite[0].Unde);

                    Assert.True(gasite[1].Suportat);
                    Assert.True(gasite[1].AddonGasit);
                    Assert.False(gasite[2].Suportat);
                    Assert.False(gasite[2].AddonGasit);
                    // Unde is expected to be an empty string rather than null when no add-on was
                    // found.
                    Assert.Equal("", gasite[2].Unde);

                    // Civil 3D cade pe AutoCAD-ul aceluiași an; rămâne calea cea mai lungă.
                    Assert.Equal("AutoCAD 2025 / Civil 3D", gasite[3].Nume);
                    // The two 2025 entries merge into one, and the longer of their install paths
                    // is kept.
                    Assert.Equal(@"C:\Program Files\Autodesk\AutoCAD 2025\C3D", gasite[3].Loc);
                },
                ("Archicad 27 R1 INT", archicad),
                ("Autodesk Revit 2025", null),
                ("Revit 2019", null),
                ("AutoCAD 2025 - English", @"C:\Program Files\Autodesk\AutoCAD 2025"),
                ("Autodesk Civil 3D 2025 - English", @"C:\Program Files\Autodesk\AutoCAD 2025\C3D"),
                ("Notepad++", @"C:\Program Files\Notepad++"));
            }
            finally { File.Delete(Path.Combine(revit, "BriveTro.addin")); }
        }
    }
}

/*
 * Finds installed CAD programs of the five kinds in Tipare by reading the DisplayName and
 * InstallLocation values of registry uninstall entries, and produces one ProgramCad per kind and
 * year. Gaseste matches each name against Tipare, merges repeats, fills empty allplan locations
 * from the separate Prg entries, and sorts the list. Only then does it call CautaAddon, because
 * the archicad add-on search needs the final Loc. Exe and Proces derive an executable path and a
 * process name from an entry's Fel, An and Loc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BriveTro.Desktop
{
    internal static class Programe
    {
        // Tiparele se verifică în ORDINE și prima potrivire câștigă — respectiv
        // „Civil 3D 20xx" cade pe AutoCAD.
        private static readonly (string Fel, Regex Reg)[] Tipare =
        {
            ("archicad", new Regex(@"^archicad (\d{2}) r\d", RegexOptions.IgnoreCase)),
            ("revit", new Regex(@"^(?:autodesk )?revit (20\d\d)$", RegexOptions.IgnoreCase)),
            ("autocad", new Regex(@"^(?:autodesk )?autocad (20\d\d)(?: - .*)?$", RegexOptions.IgnoreCase)),
            ("autocad", new Regex(@"^autodesk civil 3d (20\d\d)(?: - .*)?$", RegexOptions.IgnoreCase)),
            ("allplan", new Regex(@"^allplan (20\d\d)$", RegexOptions.IgnoreCase)),
            ("tekla", new Regex(@"^tekla structures (20\d\d)\b", RegexOptions.IgnoreCase)),
        };

        /// <summary>
        /// Names like "Allplan-2025-Prg" are not listed as programs; Gaseste keeps only their
        /// InstallLocation, by year, as a fallback.
        /// </summary>
        private static readonly Regex AllplanPrg = new Regex(@"^allplan-(20\d\d)-prg$", RegexOptions.IgnoreCase);

        // Versiunile suportate: Archicad 25–30; Revit 2024–2027; AutoCAD 2024–2027;
        // Allplan 2025+; Tekla 2026+.
        private static bool Suportat(string fel, int an) => fel switch
        {
            "archicad" => an >= 25 && an <= 30,
            "revit" => an >= 2024 && an <= 2027,
            "autocad" => an >= 2024 && an <= 2027,
            "allplan" => an >= 2025,
            "tekla" => an >= 2026,
            _ => false,
        };

        public static List<ProgramCad> Gaseste()
        {
            // Keyed by kind plus year, e.g. "autocad2025", so one product seen in several views,
            // or as both autocad and civil 3d, becomes one entry.
            var gasite = new Dictionary<string, ProgramCad>();
            var prg = new Dictionary<int, string>();
            // Both machine-wide lists (64-bit and WOW6432Node) and the per-user list are read.
            // Each is opened through the 64-bit view, so the WOW6432Node path is addressed
            // explicitly rather than through redirection.
            var vederi = new (RegistryKey baza, string cale)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            };
            foreach (var (baza, cale) in vederi)
            {
                RegistryKey rk;
                try
                {
                    // A view that cannot be opened is skipped instead of ending the scan.
                    rk = RegistryKey.OpenBaseKey(baza == Registry.LocalMachine
                        ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                        RegistryView.Registry64).OpenSubKey(cale);
                }
                catch (Exception)
                {
                    continue;
                }
                if (rk == null)
                    continue;
                using (rk)
                {
                    foreach (var nume in rk.GetSubKeyNames())
                    {
                        using var sub = rk.OpenSubKey(nume);
                        // A subkey that fails to open yields an empty name and is skipped, so sub
                        // is non-null past this check.
                        var display = (sub?.GetValue("DisplayName") as string ?? "").Trim();
                        if (display.Length == 0)
                            continue;
                        var pm = AllplanPrg.Match(display);
                        if (pm.Success)
                        {
                            var locp = (sub.GetValue("InstallLocation") as string ?? "").Trim();
                            if (locp.Length > 0)
                                prg[int.Parse(pm.Groups[1].Value)] = locp;
                            continue;
                        }
                        // Patterns run in order and the break below stops at the first match, so
                        // one registry entry feeds at most one program.
                        foreach (var (fel, reg) in Tipare)
                        {
                            var m = reg.Match(display);
                            if (!m.Success)
                                continue;
                            var an = int.Parse(m.Groups[1].Value);
                            var cheie = fel + an;
                            var loc = (sub.GetValue("InstallLocation") as string ?? "").Trim();
                            if (!gasite.TryGetValue(cheie, out var p))
                            {
                                p = new ProgramCad
                                {
                                    Fel = fel, An = an,
                                    Nume = Eticheta(fel, an),
                                    Suportat = Suportat(fel, an),
                                };
                                gasite[cheie] = p;
                            }
                            // Worked case: "AutoCAD 2025" is found first, then "Autodesk Civil 3D
                            // 2025" lands on the same key and renames it "AutoCAD 2025 / Civil
                            // 3D". The Contains check keeps a second civil entry from adding the
                            // suffix twice.
                            if (display.IndexOf("civil 3d", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                !p.Nume.Contains("Civil"))
                                p.Nume += " / Civil 3D";
                            // Același program găsit de mai multe ori: rămâne calea cea mai lungă.
                            if (loc.Length > 0 && (p.Loc == null || loc.Length > p.Loc.Length))
                                p.Loc = loc;
                            break;
                        }
                    }
                }
            }
            // Runs after every view is scanned, so the Prg fallback works whichever entry came
            // first, and it never replaces a location found directly.
            foreach (var p in gasite.Values)
                if (p.Fel == "allplan" && string.IsNullOrEmpty(p.Loc) && prg.TryGetValue(p.An, out var locp))
                    p.Loc = locp;
            // Kinds come in Ordine order, then newest year first, e.g. revit 2026 before revit
            // 2025.
            var lista = gasite.Values.OrderBy(p => Ordine(p.Fel)).ThenByDescending(p => p.An).ToList();
            foreach (var p in lista)
                CautaAddon(p);
            return lista;
        }

        // Calea executabilului programului, dacă există pe disc.
        public static string? Exe(ProgramCad p)
        {
            if (string.IsNullOrEmpty(p.Loc))
                return null;
            string? exe = p.Fel switch
            {
                "archicad" => Path.Combine(p.Loc, "Archicad.exe"),
                "revit" => Path.Combine(p.Loc, "Revit.exe"),
                "autocad" => Path.Combine(p.Loc, "acad.exe"),
                "allplan" => Path.Combine(p.Loc, "Prg", $"Allplan_{p.An}.exe"),
                "tekla" => new Func<string?>(() =>
                {
                    // Subfolders of Loc whose names start with the year, e.g. 2026.1 and 2026.0,
                    // are tried in descending string order; the first with bin\TeklaStructures.exe
                    // wins.
                    try
                    {
                        // Cea mai nouă instalare Tekla a acelui an.
                        foreach (var d in Directory
                            .GetDirectories(p.Loc, p.An + "*")
                            .OrderByDescending(x => x))
                        {
                            var cand = Path.Combine(d, "bin", "TeklaStructures.exe");
                            if (File.Exists(cand))
                                return cand;
                        }
                    }
                    catch (IOException) { /* disc / rețea picat în zbor */ }
                    catch (UnauthorizedAccessException) { /* dosar fără drept de citire */ }
                    return null;
                })(),
                _ => null,
            };
            // Each branch ends in an existence check, so a registry location pointing at a removed
            // folder gives null.
            return exe != null && File.Exists(exe) ? exe : null;
        }

        /// <summary>
        /// These are the executable file names from Exe without .exe. The allplan one includes the
        /// year, e.g. "Allplan_2025", and any kind not listed falls to the tekla name.
        /// </summary>
        public static string Proces(ProgramCad p) => p.Fel switch
        {
            "archicad" => "Archicad",
            "revit" => "Revit",
            "autocad" => "acad",
            "allplan" => $"Allplan_{p.An}",
            _ => "TeklaStructures",
        };

        // Caută add-on-ul instalat pentru program și ține minte unde l-a găsit.
        private static void CautaAddon(ProgramCad p)
        {
            var appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            List<string> locuri = p.Fel switch
            {
                "archicad" => new List<string>(),
                "revit" => new List<string>
                {
                    Path.Combine(appdata, @"Autodesk\Revit\Addins", p.An.ToString(), "BriveTro.addin"),
                    // Dosarul comun (CommonApplicationData), nu o cale scrisă cu mâna.
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\Revit\Addins", p.An.ToString(), "BriveTro.addin"),
                },
                "autocad" => new List<string>
                {
                    Path.Combine(appdata, @"Autodesk\ApplicationPlugins\BriveTro.bundle\Contents", p.An.ToString(), "BriveTro.AutoCad.dll"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Autodesk\ApplicationPlugins\BriveTro.bundle\Contents", p.An.ToString(), "BriveTro.AutoCad.dll"),
                },
                "allplan" => new List<string>
                {
                    Path.Combine(docs, @"Nemetschek\Allplan", p.An.ToString(), @"Usr\Local\Library\AllepPlugins\brivetro"),
                    Path.Combine(docs, @"Nemetschek\Allplan", p.An.ToString(), @"Usr\Local\Library\Daltelor\DaltelorAllplan.pyp"),
                },
                "tekla" => new List<string> { Path.Combine(local, @"BriveTro\Tekla\BriveTro.Tekla.exe") },
                _ => new List<string>(),
            };
            // Added after the switch because the first candidate needs a non-empty Loc; the
            // install folder is tried before the Documents copy.
            if (p.Fel == "archicad")
            {
                if (!string.IsNullOrEmpty(p.Loc))
                    locuri.Add(Path.Combine(p.Loc, "Add-Ons", "DALTELOR", "DALTELOR.apx"));
                locuri.Add(Path.Combine(docs, $"DALTELOR-Archicad-{p.An}", "DALTELOR.apx"));
            }
            // The first existing candidate wins, and Directory.Exists covers the allplan plug-in
            // folder. With no match, AddonGasit is false and Unde is empty, not null.
            var gasit = locuri.FirstOrDefault(c => File.Exists(c) || Directory.Exists(c));
            p.AddonGasit = gasit != null;
            p.Unde = gasit ?? "";
        }

        /// <summary>
        /// The index in this fixed list is the sort key, and every kind produced by Tipare appears
        /// in it.
        /// </summary>
        private static int Ordine(string fel) => Array.IndexOf(new[] { "archicad", "revit", "autocad", "allplan", "tekla" }, fel);

        private static string Eticheta(string fel, int an) => fel switch
        {
            "archicad" => "Archicad " + an,
            "revit" => "Revit " + an,
            "autocad" => "AutoCAD " + an,
            "allplan" => "Allplan " + an,
            _ => "Tekla Structures " + an,
        };
    }
}

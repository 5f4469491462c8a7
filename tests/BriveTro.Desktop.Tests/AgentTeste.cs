/*
 * Runs the agent against the shared portal, as the desktop program does, and drives it with chat
 * commands through Proba.Comanda, which posts a command and polls for its result. One AgentPornit
 * instance serves every test in the class; it connects, subscribes to the agent's events and
 * starts the agent, recording announcements and relayed replies for later checks. The tests cover
 * the program and project lists, the permission gate on starting and closing programs, file search
 * and retrieval, status and unknown commands, revocation, and the Windows startup entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Agentul pornit ca în Program.Main, conectat la portalul de probă.</summary>
    public sealed class AgentPornit : IDisposable
    {
        /// <summary>
        /// Every text raised by Agent.Anunta; it is locked because the handler may add while a test
        /// reads.
        /// </summary>
        public readonly List<string> Anunturi = new List<string>();
        /// <summary>
        /// Title, text and conversation id from each Agent.AnuntaRaspuns.
        /// </summary>
        public readonly List<(string, string, int)> Raspunsuri = new List<(string, string, int)>();

        /// <summary>
        /// Connects first so the agent has a device key, and subscribes before Porneste so events
        /// raised at startup are recorded.
        /// </summary>
        public AgentPornit()
        {
            Proba.Conecteaza();
            Agent.Anunta += t => { lock (Anunturi) Anunturi.Add(t); };
            Agent.AnuntaRaspuns += (titlu, text, conv) => { lock (Raspunsuri) Raspunsuri.Add((titlu, text, conv)); };
            Agent.Porneste();
        }

        /// <summary>
        /// Stops the agent and turns chat permission off; the permission is kept in the registry,
        /// so leaving it on would carry over.
        /// </summary>
        public void Dispose()
        {
            Agent.Opreste();
            Agent.Permise = false;
        }
    }

    public class AgentTeste : IClassFixture<AgentPornit>
    {
        private readonly AgentPornit _agent;

        public AgentTeste(AgentPornit agent)
        {
            _agent = agent;
            // Alte teste pot lăsa calculatorul deconectat.
            if (Proba.Cere(HttpMethod.Get, "/mobil/eu").StatusCode != HttpStatusCode.OK) Proba.Conecteaza();
        }

        [Fact]
        public void ProgrameleSiProiecteleRecente()
        {
            ProgrameTeste.CuIntrari(() =>
            {
                var programe = (List<object>)Proba.Comanda("{\"comanda\":\"programe\"}")["programe"];
                // With one installed entry, "Autodesk Revit 2025", the agent reports exactly one
                // program, named Revit 2025 and marked as supported.
                var revit = (Dictionary<string, object>)Assert.Single(programe);
                Assert.Equal("Revit 2025", JsonCititor.Text(revit, "nume"));
                Assert.Equal(true, revit["suportat"]);
            }, ("Autodesk Revit 2025", null));
            // Fără dosarul Recent al lui Windows lista e goală.
            Assert.Empty((List<object>)Proba.Comanda("{\"comanda\":\"proiecte\"}")["proiecte"]);
        }

        [Fact]
        public void PornireaSiInchidereaCerPermisiunea()
        {
            ProgrameTeste.CuIntrari(() =>
            {
                // With permission off, both porneste and inchide are refused with a hint about the
                // setting.
                Agent.Permise = false;
                foreach (var c in new[] { "porneste", "inchide" })
                {
                    var refuz = Proba.Comanda("{\"comanda\":\"" + c + "\",\"argumente\":{\"fel\":\"revit\",\"an\":2025}}");
                    Assert.Equal(false, refuz["ok"]);
                    Assert.Contains("Permite comenzi din chat", JsonCititor.Text(refuz, "mesaj"));
                }

                Agent.Permise = true;
                // Closing a Revit that isn't running counts as success.
                var inchide = Proba.Comanda("{\"comanda\":\"inchide\",\"argumente\":{\"fel\":\"revit\",\"an\":2025}}");
                Assert.Equal(true, inchide["ok"]);
                Assert.Equal("Revit 2025 nu rulează.", JsonCititor.Text(inchide, "mesaj"));
                // Starting it fails because the entry given to CuIntrari has no location on disk.
                var lipsa = Proba.Comanda("{\"comanda\":\"porneste\",\"argumente\":{\"fel\":\"revit\",\"an\":2025}}");
                Assert.Equal("Nu găsesc programul Revit 2025 pe disc.", JsonCititor.Text(lipsa, "mesaj"));
                // Year 2024 has no entry, so the agent gives the generic not-found text.
                Assert.Equal("Nu găsesc programul cerut pe calculator.",
                    JsonCititor.Text(Proba.Comanda("{\"comanda\":\"inchide\",\"argumente\":{\"fel\":\"revit\",\"an\":2024}}"), "mesaj"));
            }, ("Autodesk Revit 2025", null));
        }

        [Fact]
        public void PermisiuneaRamaneDupaRepornire()
        {
            // Permission set before a restart must survive Opreste and Porneste, and is stored as
            // 1 in ComenziDinChat under Software\BriveTro.
            Agent.Permise = true;
            Agent.Opreste();
            Agent.Porneste();
            Assert.True(Agent.Permise);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\BriveTro"))
                Assert.Equal(1, k.GetValue("ComenziDinChat"));
            Agent.Permise = false;
            Assert.False(Agent.Permise);
        }

        [Fact]
        public void CautaListeazaSiIaUnFisierDinDosarelePermise()
        {
            string d = DosarePermiseTeste.Proiecte();
            DosarePermise.Adauga(d);
            try
            {
                // "casa" matches the subfolder name in the file's path, and the .docx filter
                // leaves only the memo.
                var fisiere = (List<object>)Proba.Comanda("{\"comanda\":\"cauta\",\"argumente\":{\"text\":\"casa\",\"filtre\":[\".docx\"]}}")["fisiere"];
                string id = JsonCititor.Text((Dictionary<string, object>)Assert.Single(fisiere), "id");
                // An empty id lists the permitted roots, shown by folder name.
                var radacini = (List<object>)Proba.Comanda("{\"comanda\":\"listeaza\",\"argumente\":{\"id\":\"\"}}")["intrari"];
                Assert.Contains(radacini, r => JsonCititor.Text((Dictionary<string, object>)r, "nume") == Path.GetFileName(d));

                // ia returns the name and base64 content, and the agent announces the file it
                // sent.
                var luat = Proba.Comanda("{\"comanda\":\"ia\",\"argumente\":{\"id\":\"" + id + "\"}}");
                Assert.Equal("Memoriu tehnic.docx", JsonCititor.Text(luat, "nume"));
                Assert.Equal("memoriu", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(JsonCititor.Text(luat, "base64"))));
                Assert.True(Proba.Asteapta(() => { lock (_agent.Anunturi) return _agent.Anunturi.Any(a => a.Contains("Memoriu tehnic.docx")); }));

                DosarePermise.Scoate(d);
                // After the root is removed, the same id is refused.
                Assert.Equal(false, Proba.Comanda("{\"comanda\":\"ia\",\"argumente\":{\"id\":\"" + id + "\"}}")["ok"]);
            }
            finally { DosarePermise.Scoate(d); }
        }

        [Fact]
        public void StareaRaspunsulGataSiComandaNecunoscuta()
        {
            var stare = Proba.Comanda("{\"comanda\":\"stare\"}");
            Assert.Equal(Config.Versiune, JsonCititor.Text(stare, "versiune"));
            Assert.Equal(false, stare["actualizare_gata"]);

            var necunoscuta = Proba.Comanda("{\"comanda\":\"formateaza-discul\"}");
            Assert.Equal(false, necunoscuta["ok"]);
            Assert.Equal("Comandă necunoscută: formateaza-discul", JsonCititor.Text(necunoscuta, "mesaj"));

            // Posting to /proba/raspuns makes the portal push a reply, which the agent raises
            // through AnuntaRaspuns.
            Proba.Cere(HttpMethod.Post, "/proba/raspuns", "{\"titlu\":\"Casa Pop\",\"text\":\"Scara e conformă.\",\"conv\":42}");
            Assert.True(Proba.Asteapta(() => { lock (_agent.Raspunsuri) return _agent.Raspunsuri.Contains(("Casa Pop", "Scara e conformă.", 42)); }));
        }

        [Fact]
        public void DupaRevocareDeconectareaSeAnuntaODataSiComenzileMergDupaReconectare()
        {
            // Firele agentului oprite de alte teste se termină după cererea lor (cel mult 2 s).
            Thread.Sleep(3000);
            int deconectari = 0;
            Action numara = () => Interlocked.Increment(ref deconectari);
            Api.Deconectat += numara;
            try
            {
                // Contul revocă calculatorul din afara programului; cheia rămâne păstrată pe el.
                Assert.Equal(HttpStatusCode.OK, Proba.Cere(HttpMethod.Post, "/mobil/deconectare", "{}").StatusCode);
                // Deconectat must fire within 5 s; the 5 s pause then checks that it isn't raised
                // again while the agent keeps running.
                Assert.True(Proba.Asteapta(() => deconectari > 0, 5));
                Thread.Sleep(5000);
                Assert.Equal(1, deconectari);
            }
            finally { Api.Deconectat -= numara; }
            // Reconnects for the tests that follow, and checks that commands work again.
            Proba.Conecteaza();
            Assert.Equal(Config.Versiune, JsonCititor.Text(Proba.Comanda("{\"comanda\":\"stare\"}"), "versiune"));
        }

        [Fact]
        public void PornireaCuWindowsScrieSiScoateValoareaRun()
        {
            // The old setting is saved and restored so the machine is left as it was.
            bool inainte = Tava.PornesteCuWindows;
            try
            {
                Tava.PornesteCuWindows = true;
                // The Run value "Brivetro" ends with the --ascuns argument after the quoted path.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.EndsWith("\" --ascuns", (string)k.GetValue("Brivetro"));
                Assert.True(Tava.PornesteCuWindows);
                Tava.PornesteCuWindows = false;
                Assert.False(Tava.PornesteCuWindows);
            }
            finally { Tava.PornesteCuWindows = inainte; }
        }
    }
}

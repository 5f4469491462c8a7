using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BriveTro.Desktop
{
    /// <summary>
    /// O singură fereastră Brivetro: dacă programul e pornit a doua oară (de pildă
    /// dintr-un link al site-ului), argumentul ajunge la fereastra deja deschisă,
    /// în loc să pornească altă copie.
    ///
    /// Prima instanță ține un Mutex cu nume fix și ascultă pe un NamedPipe (numele
    /// include utilizatorul, ca să nu se încurce doi useri pe același calculator);
    /// celelalte se conectează, trimit argumentul și ies.
    /// </summary>
    internal static class Instanta
    {
        private static readonly string Nume = "BriveTro.Desktop." + Environment.UserName;
        private static Mutex _mutex;

        /// <returns><c>true</c> dacă am devenit prima instanță; altfel argumentul
        /// a fost trimis primei instanțe (care e deja pe ecran), iar apelantul
        /// trebuie să închidă fereastra curentă fără să o arate.</returns>
        public static bool EPrima(string argument)
        {
            bool prima;
            // The mutex is kept in a static field for the life of the process; if it were
            // collected, a later launch could also become "first".
            _mutex = new Mutex(true, @"Local\" + Nume, out prima);
            if (prima)
                return true;

            try
            {
                // The pipe name carries the user name, so a second launch only reaches the first
                // instance of the same Windows user.
                using (var client = new NamedPipeClientStream(".", Nume, PipeDirection.Out))
                {
                    // Waits at most 3 seconds, for example while the first instance has not yet
                    // started listening; timeout or pipe errors are only logged, and the caller
                    // still exits.
                    client.Connect(3000);
                    // A null argument is sent as zero bytes; the connection alone still reaches
                    // the listener.
                    var octeti = Encoding.UTF8.GetBytes(argument ?? "");
                    client.Write(octeti, 0, octeti.Length);
                }
            }
            catch (TimeoutException ex)
            {
                Jurnal.Scrie("instanta: n-am ajuns la prima instanta (" + ex.GetType().Name + ")");
            }
            catch (IOException ex)
            {
                Jurnal.Scrie("instanta: n-am ajuns la prima instanta (" + ex.GetType().Name + ")");
            }
            return false;
        }

        /// <summary>
        /// Ascultă argumentele celorlalte lansări (conducta are capacitate 1:
        /// câte un client pe rând — lansările sunt sporadice). Dacă
        /// conducta se strică, ascultarea se reface singură după o clipă.
        /// </summary>
        public static void Asculta(Action<string> primit)
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // A new server object is created on each pass, so after a client has
                        // disconnected the pipe is listening again for the next launch.
                        using (var server = new NamedPipeServerStream(Nume, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                        {
                            server.WaitForConnection();
                            using (var ms = new MemoryStream())
                            {
                                // Reads until the client closes its end, so a message is exactly
                                // everything a single launch wrote.
                                server.CopyTo(ms);
                                // Anything over 4096 bytes is dropped without calling the
                                // callback; continue still disposes the stream and the server.
                                if (ms.Length > 4096L)
                                    continue;   // argumente nerealist de lungi: le ignor
                                // The callback runs on this background thread; any UI work in it
                                // has to be marshalled to the UI thread.
                                primit(Encoding.UTF8.GetString(ms.ToArray()));
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        Jurnal.Scrie("instanta: conducta " + ex.Message);
                        // The short pause keeps a pipe that keeps failing from looping at full
                        // speed.
                        Thread.Sleep(500);
                    }
                }
            })
            { IsBackground = true, Name = "daltelor-instanta" }.Start();
        }

        /// <summary>
        /// Înregistrează în HKCU schema de link a programului, cu calea exe-ului
        /// curent, ca linkurile site-ului să deschidă această fereastră. Apelurile
        /// repetate rescriu aceleași valori.
        /// </summary>
        public static void InregistreazaProtocolul()
        {
            try
            {
                // The current exe location is written on each call, so after the program moves,
                // the next start points links to the new path.
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                using (var cheie = Registry.CurrentUser.CreateSubKey(@"Software\Classes\ro.brivetro.app"))
                {
                    cheie.SetValue("", "URL:Brivetro");
                    cheie.SetValue("URL Protocol", "");
                    using (var icon = cheie.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", "\"" + exe + "\",0");
                    using (var cmd = cheie.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }
            catch (Exception ex)
            {
                Jurnal.Eroare("instanta.protocol", ex);
            }
        }
    }
}

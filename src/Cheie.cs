/*
 * Keeps the device token and the extension key in Windows Credential Manager as generic
 * credentials encoded as UTF-8. Citeste, Scrie and Sterge are the raw read, write and delete
 * operations on a target name. The properties above them fix which target and user name each
 * secret uses. DALTELOR_MCP moves the extension key to another target and lets a test value
 * override the device token. DinText reduces a pasted link or code to the bare token.
 */
using System;
using System.Runtime.InteropServices;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Jetonul dispozitivului și cheia extensiei, în Credential Manager — niciodată într-un fișier.
    /// </summary>
    internal static class Cheie
    {
        public const string TintaDispozitiv = "Brivetro/dispozitiv";

        /// <summary>
        /// Setting DALTELOR_MCP to any non-blank value moves the extension key to a separate target.
        /// Writes and reads then use that target consistently.
        /// </summary>
        public static string TintaAddon =>
            // Capul de proba al MCP (DALTELOR_MCP): altă țintă pentru cheie.
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALTELOR_MCP")) ? "DALTELOR/brivetro.ro" : "DALTELOR/proba-desktop";

        /// <summary>
        /// Generic credentials with local-machine persistence, so the secret is kept across logon
        /// sessions on this computer.
        /// </summary>
        private const int CRED_TYPE_GENERIC = 1;
        private const int CRED_PERSIST_LOCAL_MACHINE = 2;

        /// <summary>
        /// Mirrors the native CREDENTIALW layout field by field with Unicode strings. The order
        /// must match, or PtrToStructure and CredWrite would read the wrong fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr buffer);

        public static string Citeste(string tinta)
        {
            // A missing target or a failed read gives an empty string, not null, so callers can
            // test Length directly.
            if (!CredRead(tinta, CRED_TYPE_GENERIC, 0, out IntPtr p) || p == IntPtr.Zero) return "";
            // The buffer returned by CredRead is freed in finally on every path, including the
            // early return for an empty blob.
            try
            {
                var c = Marshal.PtrToStructure<CREDENTIAL>(p);
                if (c.CredentialBlob == IntPtr.Zero || c.CredentialBlobSize <= 0) return "";
                byte[] octeti = new byte[c.CredentialBlobSize];
                Marshal.Copy(c.CredentialBlob, octeti, 0, octeti.Length);
                // Trim drops surrounding whitespace, so a key stored with a trailing line break
                // compares by its content.
                return System.Text.Encoding.UTF8.GetString(octeti).Trim();
            }
            finally { CredFree(p); }
        }

        public static bool Scrie(string tinta, string utilizator, string valoare)
        {
            // A null value is written as a zero-length blob, which Citeste reads back as empty.
            byte[] octeti = System.Text.Encoding.UTF8.GetBytes(valoare ?? "");
            // The unmanaged blob is only needed for the CredWrite call. It is freed in finally
            // whether the write succeeds or not.
            IntPtr ptr = Marshal.AllocHGlobal(octeti.Length);
            try
            {
                Marshal.Copy(octeti, 0, ptr, octeti.Length);
                var c = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = tinta,
                    UserName = utilizator,
                    CredentialBlobSize = octeti.Length,
                    CredentialBlob = ptr,
                    Persist = CRED_PERSIST_LOCAL_MACHINE
                };
                return CredWrite(ref c, 0);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>
        /// The result of CredDelete is ignored, so deleting a target that does not exist passes
        /// silently.
        /// </summary>
        public static void Sterge(string tinta) => CredDelete(tinta, CRED_TYPE_GENERIC, 0);

        // ---- jetonul dispozitivului și cheia extensiei ----

        public static string Dispozitiv
        {
            get
            {
                // In test mode a non-blank DALTELOR_JETON_PROBA takes precedence over the stored
                // device token. Otherwise the value falls back to Credential Manager.
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALTELOR_MCP")))
                {
                    string b = Environment.GetEnvironmentVariable("DALTELOR_JETON_PROBA");
                    if (!string.IsNullOrWhiteSpace(b)) return b.Trim();
                }
                return Citeste(TintaDispozitiv);
            }
        }
        /// <summary>
        /// Writes always go to the fixed device target, whatever the test variables say.
        /// </summary>
        public static bool ScrieDispozitiv(string jeton) => Scrie(TintaDispozitiv, "brivetro", jeton);
        public static void StergeDispozitiv() => Sterge(TintaDispozitiv);

        /// <summary>
        /// Counts a key as present only when it is longer than 10 characters, so an empty value
        /// counts as absent. It checks whichever target TintaAddon selects at that moment.
        /// </summary>
        public static bool AreCheieAddon => Citeste(TintaAddon).Length > 10;
        public static bool ScrieCheieAddon(string cheia) => Scrie(TintaAddon, "daltelor", cheia);

        /// <summary>
        /// Jetonul MCP din link sau cod: poate fi lipit
        /// "https://…/mcp/daltelor-…/sse", rămâne jetonul.
        /// </summary>
        public static string DinText(string text)
        {
            string rest = (text ?? "").Trim();
            int idx = rest.IndexOf("/mcp/", StringComparison.OrdinalIgnoreCase);
            // idx + 5 skips the five characters of '/mcp/', matched without regard to case. Text
            // without the marker is only cut at the first '/', '?', '#' or space.
            if (idx >= 0) rest = rest.Substring(idx + 5);
            int cut = rest.IndexOfAny(new[] { '/', '?', '#', ' ' });
            if (cut >= 0) rest = rest.Substring(0, cut);
            return rest;
        }
    }
}

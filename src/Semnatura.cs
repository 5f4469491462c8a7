/*
 * Accepts an update file only if Windows validates its Authenticode signature and the signing
 * certificate's subject begins with the expected name. EaNoastra runs the two checks in that
 * order, so the certificate is read only from files whose signature already passed, and it reports
 * the rejection reason through motiv. ValidaDupaWindows marshals the WinTrust structures into
 * unmanaged memory, calls WinVerifyTrust, and frees the memory in every case.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BriveTro.Desktop
{
    /// <summary>Verifică semnătura Authenticode a setup-ului de actualizare, local:
    /// actualizarea nu se instalează dacă nu e semnată de noi.</summary>
    internal static class Semnatura
    {
        // Subiectul certificatului cu care e semnat setup-ul.
        public const string Semnatar = "CN=Braleto LTD Nicosia sucursala Apahida";

        // WINTRUST cu GUID-ul generic de verificare Authenticode.
        private static readonly Guid ActiuneGenerica = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid actiune, IntPtr date);

        /// <summary>
        /// Field order and types must match the native structures, since they are copied with
        /// sequential layout; cbStruct carries each structure's own size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>True dacă fișierul e semnat de noi. motiv spune de ce a fost respins,
        /// "" când a trecut.</summary>
        public static bool EaNoastra(string fisier, out string motiv)
        {
            if (!ValidaDupaWindows(fisier, out var cod))
            {
                // The code is printed as eight hex digits, e.g. 5 becomes 0x00000005.
                motiv = "semnatura nu e valida (0x" + cod.ToString("X8") + ")";
                return false;
            }
            try
            {
                // Certificatul care a semnat fișierul.
                var cu = new X509Certificate2(X509Certificate.CreateFromSignedFile(fisier));
                // Virgula de după subiect oprește un nume mai lung cu același început.
                if (!cu.Subject.StartsWith(Semnatar + ",", StringComparison.Ordinal))
                {
                    motiv = "semnat de altcineva: " + cu.Subject;
                    return false;
                }
            }
            catch (Exception ex)
            {
                motiv = "certificatul nu se poate citi: " + ex.Message;
                return false;
            }
            motiv = "";
            return true;
        }

        /// <summary>
        /// Returns true only when WinVerifyTrust answers 0; any other value is handed back in cod.
        /// </summary>
        private static bool ValidaDupaWindows(string fisier, out uint cod)
        {
            // Fără verificare de revocare online.
            var f = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = fisier,
            };
            // Both blocks are allocated before the try, and the finally frees them whatever
            // WinVerifyTrust does.
            var p = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            var d = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            try
            {
                Marshal.StructureToPtr(f, p, false);
                var dt = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = p,
                    dwStateAction = 0, // WTD_STATEACTION_IGNORE
                };
                Marshal.StructureToPtr(dt, d, false);
                // No window handle is passed, and with the UI choice set to none no dialog is
                // shown.
                cod = WinVerifyTrust(IntPtr.Zero, ActiuneGenerica, d);
                return cod == 0;
            }
            finally
            {
                // DestroyStructure must run before FreeHGlobal because it frees the unmanaged copy
                // of the path string that StructureToPtr made for pcwszFilePath. WINTRUST_DATA
                // holds no strings, so its block only needs freeing.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(p);
                Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(d);
            }
        }
    }
}

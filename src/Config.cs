using System;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Versiunea programului și adresele la care vorbește. Fiecare adresă se poate muta
    /// cu o variabilă de mediu (de pildă spre portalul de probă de pe 127.0.0.1).
    /// </summary>
    internal static class Config
    {
        /// <summary>Versiunea din exe (Version din proiect), de forma 1.2.3.</summary>
        public static readonly string Versiune = typeof(Config).Assembly.GetName().Version.ToString(3);

        /// <summary>Site-ul public: /desktop/catalog.json, pachetele, instalatoarele.</summary>
        public static string Site => Adresa("DALTELOR_SITE", "https://brivetro.ro");

        /// <summary>Portalul contului: chatul (/asistent), conectarea (/dispozitiv), cheia add-on-urilor.</summary>
        public static string Portal => Adresa("DALTELOR_PORTAL", "https://cont.brivetro.example");

        /// <summary>Serverul apelurilor /mobil/...</summary>
        public static string Mcp => Adresa("DALTELOR_MCP", "https://brivetro.ro");

        // Adresa de bază, fără bara de la sfârșit.
        private static string Adresa(string variabila, string implicit_)
        {
            string v = Environment.GetEnvironmentVariable(variabila);
            return (string.IsNullOrWhiteSpace(v) ? implicit_ : v.Trim()).TrimEnd('/');
        }
    }
}

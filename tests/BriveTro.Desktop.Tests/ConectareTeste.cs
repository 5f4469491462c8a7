using System;
using System.Threading.Tasks;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Cheia add-on-urilor din cont: proba --cheie, „Ia cheia din cont” și pasul de după conectare.</summary>
    public class ConectareTeste
    {
        [Fact]
        public async Task CheiaAddonVineDinContSiStaInCredentialManager()
        {
            Proba.Conecteaza();
            Cheie.Sterge(Cheie.TintaAddon);

            Assert.Equal("", await Conectare.IaCheiaAddonAsync());
            Assert.True(Cheie.AreCheieAddon);
            Assert.StartsWith("mx_", Cheie.Citeste(Cheie.TintaAddon));
        }

        [Fact]
        public async Task FaraCheiaDispozitivuluiSauCuBiletRefuzatNuSePastreazaNimic()
        {
            Assert.NotNull(Proba.Portal);
            Cheie.Sterge(Cheie.TintaAddon);
            Cheie.StergeDispozitiv();
            Assert.Equal("Calculatorul nu e conectat la cont.", await Conectare.IaCheiaAddonAsync());
            Assert.False(Cheie.AreCheieAddon);

            // Un portal care n-a dat biletul îl refuză.
            Proba.Conecteaza();
            using (var altul = Proba.Porneste(Proba.Site))
            {
                Environment.SetEnvironmentVariable("DALTELOR_PORTAL", altul.Adresa);
                try
                {
                    string eroare = await Conectare.IaCheiaAddonAsync();
                    Assert.Equal("Biletul nu e bun sau a fost folosit.", eroare);
                    Assert.False(Cheie.AreCheieAddon);
                }
                finally { Environment.SetEnvironmentVariable("DALTELOR_PORTAL", Proba.Portal.Adresa); }
            }
        }
    }
}

/*
 * Checks Api's result codes: 0 when nothing answers, -1 without a device key, and the HTTP code
 * otherwise, with Deconectat raised when the device is disconnected. It also checks that
 * JsonCititor throws FormatException on broken JSON.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    public class ApiTeste
    {
        [Fact]
        public async Task FaraServerCodulE0()
        {
            // PortLiber returns a port it has just released, so no server listens there.
            var r = await Api.FaraJeton("GET", "http://127.0.0.1:" + Proba.PortLiber() + "/desktop/catalog.json", null);
            Assert.Equal(0, r.Cod);
            Assert.Equal("", r.Corp);
        }

        [Fact]
        public async Task FaraCheiaDispozitivuluiCodulEMinus1SiSeAnuntaDeconectarea()
        {
            Assert.NotNull(Proba.Portal);
            // With the device key deleted, CuJeton gives -1 and announces the disconnect.
            Cheie.StergeDispozitiv();
            int deconectari = 0;
            Action numara = () => deconectari++;
            Api.Deconectat += numara;
            try
            {
                var r = await Api.CuJeton("GET", "/mobil/eu", null);
                Assert.Equal(-1, r.Cod);
                Assert.True(deconectari >= 1);
            }
            finally { Api.Deconectat -= numara; }
        }

        [Fact]
        public async Task CheiaDispozitivuluiMergePanaLaDeconectare()
        {
            Proba.Conecteaza();
            int deconectari = 0;
            Action numara = () => deconectari++;
            Api.Deconectat += numara;
            try
            {
                // Logging out with the key succeeds; the same key then gets 401, which also raises
                // Deconectat.
                Assert.Equal(200, (await Api.CuJeton("POST", "/mobil/deconectare", "{}")).Cod);
                Assert.Equal(401, (await Api.CuJeton("GET", "/mobil/eu", null)).Cod);
                Assert.True(deconectari >= 1);
            }
            finally { Api.Deconectat -= numara; }
        }

        [Fact]
        public void JsonStricatAruncaFormatException()
        {
            Assert.Throws<FormatException>(() => JsonCititor.Obiect("{\"mesaj\":\"neterminat"));
            Assert.Throws<FormatException>(() => JsonCititor.Obiect("<html>502</html>"));
            // Conectare.MesajDin prinde exact asta și dă textul implicit.
            Assert.Equal("implicit", Conectare.MesajDin("<html>502</html>", "implicit"));
            Assert.Equal("Codul a expirat.", Conectare.MesajDin("{\"mesaj\":\"Codul a expirat.\"}", "implicit"));
        }
    }
}

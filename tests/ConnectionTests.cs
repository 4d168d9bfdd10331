using System.Threading;
using Support_Desktop;
using Xunit;

namespace SupportDesktop.Tests
{
    public class ConnectionTests : Desk
    {
        [Fact]
        public void StartShowsIdPasswordAndReadyStatus()
        {
            FIRSTUI f = Open();
            Assert.Matches(@"^\d{3} \d{3} \d{3}$", Text(f, "IDlabelTxt"));
            Assert.Matches(@"^[A-Za-z0-9]{3} [A-Za-z0-9]{3}$", Text(f, "PassLabelTXT"));
            Assert.Contains("ID: " + Text(f, "IDlabelTxt"), Log(f));
            Thread.Sleep(6000);
            Assert.Equal(1, Count(Log(f), "ID: "));
        }

        [Fact]
        public void WithoutRelayTheHostListensOnIpPortAndTakesADirectConnection()
        {
            var (host, advisor) = Connect(relay: false);
            Assert.Contains("Relay falló: ", Log(host));
            Assert.Equal("CONECTADO (LAN)", Text(host, "STATUSLABEL"));
            Assert.Equal("☑ Conectado a 127.0.0.1:" + Id(host).Split(':')[1], Text(advisor, "STATUSLABEL"));
        }

        [Fact]
        public void ConnectByIdStartsTheSessionAndItsTimerOnBothSides()
        {
            var (host, advisor) = Connect();
            Assert.Equal("ASESOR CONECTADO ☑", Text(host, "STATUSLABEL"));
            Assert.Equal("☑ Conectado a " + Id(host), Text(advisor, "STATUSLABEL"));
            WaitFor(() => Text(host, "SesionTime") != "00:00:00" && Text(advisor, "SesionTime") != "00:00:00", "tiempo de sesión");
        }

        [Fact]
        public void WrongPasswordsKeepTheHostIdTwiceThenReplaceIt()
        {
            FIRSTUI host = Open(), advisor = Open();
            string id = Id(host), pass = Pass(host);
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                advisor.AutoConnect(id, "mala" + attempt);
                Assert.Equal("Error de Autenticación", CloseMessageBox());
                WaitFor(() => Count(Log(host), "ID: ") == attempt + 1 && Text(host, "STATUSLABEL") == "LISTO 🟢", "nuevo registro");
                if (attempt < 3) Assert.Contains("(" + attempt + "/3)", Log(host));
                Assert.Equal(attempt < 3, Id(host) == id && Pass(host) == pass);
            }
        }

        [Fact]
        public void UnknownIdShowsTheMessageAndTheStatus()
        {
            FIRSTUI advisor = Open();
            advisor.AutoConnect("000000000", "abc123");
            WaitFor(() => Count(Log(advisor), "ID: ") == 2, "nuevo registro del asesor");
            Assert.Equal("ID Incorrecto", CloseMessageBox());
            WaitFor(() => Text(advisor, "STATUSLABEL") == "ID No Encontrado", "estado");
        }

        [Fact]
        public void ConnectButtonStaysBehindTheLicenceCheck()
        {
            FIRSTUI host = Open(), advisor = Open();
            Ui(() => { Get<System.Windows.Forms.TextBox>(advisor, "TextBOXID").Text = Id(host); Get<System.Windows.Forms.TextBox>(advisor, "PassBOXID").Text = Pass(host); });
            Click(advisor, "btnConnect");
            Assert.Equal("Licencia requerida", CloseMessageBox());
            Thread.Sleep(1500);
            Assert.False(Connected(host) || Connected(advisor));
        }

        [Fact]
        public void DisconnectEndsTheSessionAndBothSidesRegisterAgain()
        {
            var (host, advisor) = Connect();
            string hostId = Id(host);
            Click(advisor, "btnDisconnect");
            WaitFor(() => !Connected(host) && Text(host, "STATUSLABEL") == "LISTO 🟢" && Text(advisor, "STATUSLABEL") == "LISTO 🟢", "registro de nuevo");
            Assert.NotEqual(hostId, Id(host));
            Assert.False(Connected(advisor));
        }
    }
}

using GalleNor.Piattaforma;
using Xunit;

namespace GalleNor.Tests;

/// <summary>
/// Checks how ClientePiattaforma turns site answers into results or ErrorePiattaforma, and when it
/// keeps or drops its token.
/// </summary>
public class PiattaformaTest
{
    /// <summary>
    /// The profile the site returns. The expected callsign in the test shows the client does not
    /// add any prefix of its own.
    /// </summary>
    private const string Pilota = "{\"callsign\":\"NPV1234\",\"nome\":\"Mario\",\"cognome\":\"Rossi\",\"grado\":2}";

    [Fact]
    public async Task LaVersioneSiLeggeDalSitoEIRifiutiDiventanoErrori()
    {
        var sito = new SitoFinto();
        var cliente = new ClientePiattaforma(sito.Indirizzo, gestore: sito);
        sito.Risposte["Versione.ashx"] = _ => (200, "{\"stato\":\"aggiornamento\",\"versioneMinima\":\"1.0\",\"ultimaVersione\":\"2.0\",\"download\":\"https://x.example/\"}");
        var versione = await cliente.VerificaVersioneAsync(new Version(1, 5));
        Assert.Equal((VersioneValrefen.Aggiornamento, "2.0", "https://x.example/"), (versione.Stato, versione.UltimaVersione, versione.Download));

        // On an error status, the code and message are taken from the JSON body.
        sito.Risposte["Versione.ashx"] = _ => (500, "{\"errore\":\"guasto\",\"messaggio\":\"Sito in manutenzione.\"}");
        var errore = await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.VerificaVersioneAsync(new Version(1, 5)));
        Assert.Equal((500, "guasto", "Sito in manutenzione."), (errore.Stato, errore.Codice, errore.Message));

        // A 401 always becomes code "token", whatever the body says.
        sito.Risposte["Versione.ashx"] = _ => (401, "{\"errore\":\"altro\"}");
        errore = await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.VerificaVersioneAsync(new Version(1, 5)));
        Assert.Equal((401, "token"), (errore.Stato, errore.Codice));

        // With no response registered, SitoFinto throws. The client reports that as status 0 with
        // code "rete".
        sito.Risposte.Remove("Versione.ashx");
        errore = await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.VerificaVersioneAsync(new Version(1, 5)));
        Assert.Equal((0, "rete"), (errore.Stato, errore.Codice));
    }

    [Fact]
    public async Task AccessoProfiloEUscitaTengonoIlTokenSoloSeIlSitoAccetta()
    {
        var sito = new SitoFinto();
        // The client starts with the token "vecchio". A refused login must leave it unchanged.
        var cliente = new ClientePiattaforma(sito.Indirizzo, "vecchio", sito);
        sito.Risposte["Accesso.ashx"] = _ => (400, "{\"errore\":\"credenziali\",\"messaggio\":\"Password errata.\"}");
        var errore = await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.AccediAsync("1234", "x", "PC"));
        Assert.Equal(("Password errata.", "vecchio"), (errore.Message, cliente.Token));

        sito.Risposte["Accesso.ashx"] = _ => (200, "{\"token\":\"nuovo\",\"scadenza\":\"2027-01-01T00:00:00Z\",\"pilota\":" + Pilota + "}");
        var risposta = await cliente.AccediAsync("1234", "segreta", "PC");
        Assert.Equal(("nuovo", "NPV1234"), (cliente.Token, risposta.Pilota.Callsign));
        // The posted fields are exactly callsign, password and dispositivo, in that order.
        Assert.Equal("{\"callsign\":\"1234\",\"password\":\"segreta\",\"dispositivo\":\"PC\"}", sito.Di("Accesso.ashx")[^1]!.ToJsonString());

        sito.Risposte["Accesso.ashx"] = _ => (200, "{\"pilota\":" + Pilota + "}");
        Assert.Equal(2, (await cliente.ProfiloAsync()).Grado);
        sito.Risposte["Accesso.ashx"] = _ => (403, "{\"errore\":\"token\"}");
        Assert.True((await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.ProfiloAsync())).AccessoScaduto);

        // A failed logout keeps the token, and only a successful one clears it.
        sito.Risposte["Esci.ashx"] = _ => (500, "{}");
        await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.EsciAsync());
        Assert.Equal("nuovo", cliente.Token);
        sito.Risposte["Esci.ashx"] = _ => (200, "{}");
        await cliente.EsciAsync();
        Assert.Null(cliente.Token);

        // Without a token nothing is asked of the site.
        var richieste = sito.Richieste.Count;
        errore = await Assert.ThrowsAsync<ErrorePiattaforma>(() => cliente.ProfiloAsync());
        Assert.Equal((403, "token", richieste), (errore.Stato, errore.Codice, sito.Richieste.Count));
    }

    /// <summary>
    /// Status 0 (no connection) and 503 count as temporary, 403 means the login has expired, and
    /// 404 is neither.
    /// </summary>
    [Theory]
    [InlineData(0, true, false)]
    [InlineData(503, true, false)]
    [InlineData(403, false, true)]
    [InlineData(404, false, false)]
    public void GliErroriTemporaneiSiDistinguonoDallAccessoScaduto(int stato, bool temporaneo, bool scaduto)
    {
        var errore = new ErrorePiattaforma(stato, "x", "x");
        Assert.Equal((temporaneo, scaduto), (errore.Temporaneo, errore.AccessoScaduto));
    }
}

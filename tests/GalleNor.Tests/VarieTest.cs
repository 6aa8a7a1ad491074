/*
 * xUnit tests for several separate parts: settings validation and their fallback on a broken file,
 * a one-time airport database download, replay of a recorded flight, the daily UTC log, gate
 * choice from airport XML, and pending reports that skip bad files. The `Dati` helper supplies
 * fresh temporary folders, recorded samples and a replay simulator. The `Gestore` stub answers
 * HTTP calls without any network. Two tests touch process-wide state, the `XDG_CONFIG_HOME`
 * variable and the static `FsuipcSimulatore.DatabasePronto` flag, so they set it before use and
 * check it afterwards.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GalleNor.Acars;
using GalleNor.Impostazioni;
using GalleNor.Piattaforma;
using GalleNor.Report;
using GalleNor.Sessione;
using GalleNor.Simulatore;
using Xunit;

namespace GalleNor.Tests;

public class VarieTest
{
    [Fact]
    public void LeImpostazioniAccettanoSoloSitiHttpsEUnFileRottoValeIlPredefinito()
    {
        // An https address without a trailing slash gets one. Plain http or a value with no scheme
        // falls back to `SitoProva`.
        Assert.Equal("https://a.example/valrefen/", new ImpostazioniValrefen { Sito = "https://a.example/valrefen" }.IndirizzoSito.AbsoluteUri);
        Assert.Equal(ClientePiattaforma.SitoProva, new ImpostazioniValrefen { Sito = "http://a.example/" }.IndirizzoSito);
        Assert.Equal(ClientePiattaforma.SitoProva, new ImpostazioniValrefen { Sito = "a.example" }.IndirizzoSito);

        // The environment variable is shared by the whole process, so the old value is kept and
        // put back in `finally`. That way `Percorso` resolves under the temporary folder only
        // during this test.
        var prima = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var cartella = Dati.Cartella();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cartella);
        try
        {
            Assert.StartsWith(cartella, ImpostazioniValrefen.Percorso);
            new ImpostazioniValrefen { Sito = "https://a.example/", Ricordami = false }.Salva();
            Assert.False(ImpostazioniValrefen.Carica().Ricordami);
            // Corrupt JSON must not throw. `Carica` then returns defaults: an empty site, and
            // `Ricordami` and `EmergenzeCasuali` both true.
            File.WriteAllText(ImpostazioniValrefen.Percorso, "{ rotto");
            var caricate = ImpostazioniValrefen.Carica();
            Assert.Equal(("", true, true), (caricate.Sito, caricate.Ricordami, caricate.EmergenzeCasuali));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", prima);
        }
    }

    [Fact]
    public async Task IlDatabaseAeroportiSiScaricaUnaVoltaSenzaLaCartellaCheLoRacchiude()
    {
        var zip = new MemoryStream();
        // The archive entry sits under an `AirportDatabase/` folder, yet the test expects
        // `runways.csv` directly in `Cartella`. So extraction drops the enclosing folder.
        using (var archivio = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            using (var voce = new StreamWriter(archivio.CreateEntry("AirportDatabase/runways.csv").Open()))
                voce.Write("LIRF,16R");
        var scaricamenti = 0;
        var gestore = new Gestore(_ => { scaricamenti++; return new HttpResponseMessage { Content = new ByteArrayContent(zip.ToArray()) }; });
        var database = new DatabaseAeroporti(new HttpClient(gestore)) { Cartella = Path.Combine(Dati.Cartella(), "db") };
        // The static flag is cleared first, so the final assertion proves `PreparaAsync` set it.
        FsuipcSimulatore.DatabasePronto = false;

        await database.PreparaAsync(new Progress<string>(), default);
        // A second preparation with the files already present must not download again, so the
        // counter stays at 1.
        await database.PreparaAsync(new Progress<string>(), default);

        Assert.Equal("LIRF,16R", File.ReadAllText(Path.Combine(database.Cartella, "runways.csv")));
        Assert.Equal(1, scaricamenti);
        Assert.True(FsuipcSimulatore.DatabasePronto);
    }

    [Fact]
    public void UnVoloRegistratoSiRiproduceFinoAllaFine()
    {
        var campioni = Dati.Campioni();
        using var simulatore = Dati.Simulatore(campioni, Dati.Cartella());
        Assert.True(simulatore.ProvaConnessione());
        // Samples come back in recorded order, with time, altitude, ground state, position and N1
        // unchanged.
        foreach (var atteso in campioni)
        {
            var letto = simulatore.Leggi();
            Assert.Equal((atteso.Tempo, atteso.QuotaFt, atteso.ATerra, atteso.Luogo), (letto.Tempo, letto.QuotaFt, letto.ATerra, letto.Luogo));
            Assert.Equal(atteso.N1, letto.N1);
        }
        // Once the recording is used up, reading throws and the simulator reports itself
        // disconnected. It stays so, and a later read throws again.
        Assert.Throws<SimulatoreNonDisponibile>(simulatore.Leggi);
        Assert.False(simulatore.Connesso || simulatore.ProvaConnessione());
        Assert.Throws<SimulatoreNonDisponibile>(simulatore.Leggi);
    }

    [Fact]
    public void IlRegistroScriveNelFileDelGiornoConLOraUtc()
    {
        var cartella = Dati.Cartella();
        var registro = new Registro(cartella);
        var righe = new List<string>();
        registro.Riga += righe.Add;
        registro.Info("Avvio.");
        registro.Errore("Guasto", new InvalidOperationException("rotto"));

        // The file name uses today's UTC date. Lines raised through `Riga` match the file content
        // line for line.
        var file = File.ReadAllLines(Path.Combine(cartella, $"VALREFEN-{DateTime.UtcNow:yyyyMMdd}.log"));
        Assert.Equal(righe, file);
        Assert.Matches(new Regex(@"^\d\d:\d\d:\d\dZ INFO Avvio\.$"), file[0]);
        // An error line carries the label, then the exception type and its message.
        Assert.Contains("ERRORE Guasto: System.InvalidOperationException: rotto", file[1]);
    }

    [Fact]
    public void IGateSonoSoloQuelliAttiviDiOgniVoceDellAeroporto()
    {
        // ICAO codes are trimmed and compared without case, so both `LIMC` entries feed one
        // airport. Gates count only when `IsActive` is absent or true: A1 and B2 pass, while A2
        // ("0"), B1 ("no") and the blank number do not.
        var gate = GateAeroporti.Leggi(XDocument.Parse("""
            <Airports>
              <Airport><ICAOCode> limc </ICAOCode>
                <Gate><GateNumber>A1</GateNumber><IsActive>True</IsActive></Gate>
                <Gate><GateNumber>A2</GateNumber><IsActive>0</IsActive></Gate>
                <Gate><GateNumber> </GateNumber></Gate>
              </Airport>
              <Airport><ICAOCode>LIMC</ICAOCode><Gate><GateNumber>B1</GateNumber><IsActive>no</IsActive></Gate><Gate><GateNumber>B2</GateNumber></Gate></Airport>
              <Airport><Gate><GateNumber>C1</GateNumber></Gate></Airport>
              <Airport><ICAOCode>LIRF</ICAOCode><Gate><GateNumber>D1</GateNumber><IsActive>false</IsActive></Gate></Airport>
            </Airports>
            """));
        // A fixed seed makes the 50 draws repeatable, so both active gates surely appear.
        var caso = new Random(3);

        Assert.Equal(2, gate.Aeroporti);
        Assert.Equal(["A1", "B2"], Enumerable.Range(0, 50).Select(_ => gate.Scegli("Limc", caso)!).Distinct().Order());
        // An airport with only inactive gates, or one never listed, gives null.
        Assert.Null(gate.Scegli("LIRF", caso));
        Assert.Null(gate.Scegli("EGLL", caso));
    }

    [Fact]
    public void IReportInAttesaSaltanoIFileIlleggibiliESenzaVolo()
    {
        var archivio = new ArchivioLocale(Dati.Cartella());
        archivio.SalvaReport(new DatiReport { IdFlight = 3, Callsign = "ELTAFEN1234" });
        File.WriteAllText(archivio.PercorsoReport(4), "{ rotto");
        // File 4 is unreadable JSON and file 5 parses but has no flight. Both are skipped, leaving
        // only report 3.
        File.WriteAllText(archivio.PercorsoReport(5), "{}");

        var report = Assert.Single(archivio.ReportInAttesa());
        Assert.Equal((3, "ELTAFEN1234"), (report.IdFlight, report.Callsign));
    }

    /// <summary>
    /// The stub returns whatever the given function builds for each request. This lets a test count
    /// calls and serve an in-memory zip.
    /// </summary>
    private sealed class Gestore(Func<HttpRequestMessage, HttpResponseMessage> risposta) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage richiesta, CancellationToken ct) =>
            Task.FromResult(risposta(richiesta));
    }
}

using GalleNor.Piattaforma;
using GalleNor.Sessione;
using GalleNor.Simulatore;
using GalleNor.Volo;
using Xunit;

namespace GalleNor.Tests;

/// <summary>
/// Runs whole sessions in Banco. A recorded flight is replayed step by step, and the test checks
/// the phases, the site calls, the archived samples and the report the session writes.
/// </summary>
public class SessioneTest
{
    /// <summary>
    /// Gate B8 is marked inactive, so only B7 is a usable gate at LIMC.
    /// </summary>
    private const string Gate = "<Airports><Airport><ICAOCode>LIMC</ICAOCode><Gate><GateNumber>B7</GateNumber></Gate>"
        + "<Gate><GateNumber>B8</GateNumber><IsActive>false</IsActive></Gate></Airport></Airports>";

    /// <summary>
    /// A flight counts as parked once its report file for flight 42 exists in the archive.
    /// </summary>
    private static bool Parcheggiato(Banco b) => File.Exists(b.Archivio.PercorsoReport(42));

    /// <summary>
    /// Steps until the flight parks or the session cancels it. The 200-step limit is enough for the
    /// 25-sample recording.
    /// </summary>
    private static async Task Vola(Banco b) => await b.FinoA(_ => Parcheggiato(b) || b.Sessione.Stato.Messaggio.Contains("annullata"));

    [Fact]
    public async Task CaricaIlVoloPrenotatoSoloSenzaReportInAttesa()
    {
        await using var senza = new Banco();
        await senza.Passo();
        Assert.Equal(FaseSessione.SenzaVolo, senza.Sessione.Stato.Fase);
        Assert.StartsWith("Nessun volo prenotato", senza.Sessione.Stato.Messaggio);

        await using var con = new Banco(volo: Dati.Volo());
        await con.Passo();
        Assert.Equal(FaseSessione.AttesaSimulatore, con.Sessione.Stato.Fase);
        Assert.Equal(Dati.Volo(), con.Sessione.Stato.Volo);

        // A report for flight 42 that is still waiting blocks the same flight from being loaded
        // again.
        await using var giaVolato = new Banco(volo: Dati.Volo());
        giaVolato.Archivio.SalvaReport(new Report.DatiReport { IdFlight = 42 });
        await giaVolato.Passo();
        Assert.Null(giaVolato.Sessione.Stato.Volo);
        Assert.Contains("deve ancora essere inviato", giaVolato.Sessione.Stato.Messaggio);
    }

    [Fact]
    public async Task UnVoloRegistratoDalPosteggioAlParcheggio()
    {
        var campioni = Dati.Campioni();
        // At first the engines are still running at the stand.
        var sim = Dati.Simulatore([campioni[2], .. campioni], Dati.Cartella());
        await using var b = new Banco(sim, Dati.Volo(), new ReteFissa("IVAO"));
        b.Sito.Risposte["ELTAFENAirportOptions.xml"] = _ => (200, Gate);
        var fasi = new List<Fase>();
        // Records each flight phase the first time it appears, so the list shows the order in
        // which phases were reached.
        b.Sessione.StatoCambiato += s => { if (s.FaseVolo is { } f && !fasi.Contains(f)) fasi.Add(f); };

        await b.FinoA(s => s.Fase == FaseSessione.AttesaMotoriSpenti);
        await b.Passo();
        Assert.Equal(FaseSessione.AttesaMotoriSpenti, b.Sessione.Stato.Fase);
        Assert.StartsWith("Spegni i motori", b.Sessione.Stato.Messaggio);
        await Vola(b);

        Assert.Equal([Fase.Partenza, Fase.Rullaggio, Fase.Decollo, Fase.InVolo, Fase.AvvicinamentoFinale,
            Fase.Atterraggio, Fase.Contatto, Fase.Corsa], fasi);
        // Only states 3, 4 and 5 are sent. The loaded flight's starting state is not posted.
        Assert.Equal([3, 4, 5], b.Sito.Stati());
        Assert.Equal(["benvenuto", "gate"], b.Sito.Di("Acars.ashx").Select(c => (string)c!["tipo"]!));
        Assert.Equal("B7", (string)b.Sito.Di("Acars.ashx")[1]!["gate"]!);
        Assert.Contains(b.Sito.Di("Stato.ashx"), c => c!["posizione"] is not null);
        Assert.Contains(b.Sito.Di("Stato.ashx"), c => (string?)c!["rete"] == "IVAO");
        Assert.Equal(campioni.Count, File.ReadLines(b.Archivio.PercorsoCampioni(42)).Count());

        var r = b.Archivio.CaricaReport(42)!;
        Assert.Equal((campioni[3].Tempo, campioni[^1].Tempo), (r.OffBlockTime, r.OnBlockTime));
        // The consumption 3140 kg is off-block fuel minus on-block fuel: 7990 − 4850.
        Assert.Equal((7990, 7900, 4900, 4850, 3140), (r.OffBlockFuel, r.TakeOffFuel, r.LandingFuel, r.OnBlockFuel, r.FuelConsumption));
        Assert.Equal((-180, 1.3, "LIMC", "35R", "B7"), (r.LandingVSpeed, r.TouchDownGForce, r.ArrivedAirport, r.ArrivalRunway, r.ArrivalGateAssigned));
        // Every sample in the first approach segment descends at -800 fpm, so the variance is 0.
        Assert.Equal((-800, 0), (r.ApproachVSpeed1stAverage, r.ApproachVSpeed1stVariance));
        Assert.True(r.ApproachAngle3rdSegment > 0);
        Assert.Equal(("LIRF", "G12", "16R", "IVAO"), (r.DepartedAirport, r.DepartureGate, r.DepartureRunway, r.OnlineNetwork));
        Assert.Equal(FaseSessione.SenzaVolo, b.Sessione.Stato.Fase);
    }

    [Fact]
    public async Task UnElicotteroCheSiAlzaInVerticaleRegistraIlVolo()
    {
        var campioni = Dati.Campioni(elicottero: true);
        await using var b = new Banco(Dati.Simulatore(campioni, Dati.Cartella()), Dati.Volo(motori: Motori.Elicottero));
        await Vola(b);

        var r = b.Archivio.CaricaReport(42)!;
        // The helicopter's off-block is index 3, the sample where it lifts off. Its takeoff speed
        // is that sample's 150 kt indicated airspeed.
        Assert.Equal(campioni[3].Tempo, r.OffBlockTime);
        Assert.Equal(150, r.TakeoffSpeed);
        Assert.Equal(-180, r.LandingVSpeed);
    }

    [Theory]
    [InlineData("LIML", 0, "spostati all'aeroporto di partenza")]
    [InlineData("LIRF", 0.5, "Volo troppo breve")]
    public async Task UnVoloNonValidoSiFermaERitornaPrenotato(string partenza, double minuti, string motivo)
    {
        // Starting from LIML puts the aircraft at the wrong airport. A half-minute cruise makes
        // the block time too short for the 60-minute flight.
        await using var b = new Banco(Dati.Simulatore(Dati.Campioni(partenza, minuti), Dati.Cartella()), Dati.Volo());
        await b.FinoA(s => s.Fase == FaseSessione.InRegistrazione);
        await b.FinoA(s => s.Fase == FaseSessione.SenzaVolo);

        Assert.Contains(motivo, b.Sessione.Stato.Messaggio);
        // Cancelling the flight sends state 2, so the flight is booked again.
        Assert.Equal(2, b.Sito.Stati()[^1]);
        Assert.False(Parcheggiato(b));
    }

    [Fact]
    public async Task OgniVoloInviaLaSuaRete()
    {
        var campioni = Dati.Campioni();
        // Two recordings are replayed back to back. The accepted report lets the second flight
        // load, and each flight has to post its own network.
        await using var b = new Banco(Dati.Simulatore([.. campioni, .. campioni], Dati.Cartella()), Dati.Volo(), new ReteFissa("VATSIM"));
        b.Sito.Risposte["Report.ashx"] = _ => (200, "{\"ok\":true,\"valido\":true,\"punti\":10,\"minuti\":40}");
        await Vola(b);
        await b.FinoA(s => s.Fase == FaseSessione.InRegistrazione);
        await b.Passo();
        await b.Passo();

        Assert.Equal(2, b.Sito.Di("Stato.ashx").Count(c => (string?)c!["rete"] == "VATSIM"));
    }

    [Theory]
    [InlineData(TipoEmergenza.MedicalEmergency, "emergenza_medica")]
    [InlineData(TipoEmergenza.AirportClosed, "aeroporto_chiuso")]
    public async Task UnEmergenzaScattaUnaVoltaInVolo(TipoEmergenza tipo, string telex)
    {
        // Searches for the first seed whose draw for this flight gives the wanted emergency type.
        // That seed is then used as the session's Random.
        var seme = Enumerable.Range(0, 200).First(s => Emergenze.Estrai(Dati.Volo(), new Random(s)).Tipo == tipo);
        var voce = new VoceFinta();
        await using var b = new Banco(Dati.Simulatore(Dati.Campioni(minutiCrociera: 45), Dati.Cartella()), Dati.Volo(), caso: new Random(seme), voce: voce);
        string? mostrata = null;
        b.Sessione.StatoCambiato += s => mostrata ??= s.Emergenza;
        await Vola(b);

        var r = b.Archivio.CaricaReport(42)!;
        Assert.Equal(tipo.ToString(), r.EmergencyType);
        // Only an airport closure makes the diversion mandatory. Only a medical emergency is
        // spoken, as one phrase.
        Assert.Equal(tipo == TipoEmergenza.AirportClosed ? "True" : "False", r.DiversionMandatory);
        Assert.Single(b.Sito.Di("Acars.ashx"), c => (string?)c!["tipo"] == telex);
        Assert.Equal(tipo == TipoEmergenza.MedicalEmergency ? 1 : 0, voce.Frasi.Count);
        Assert.NotNull(mostrata);
    }

    [Fact]
    public async Task ConIMotoriForzatiSpentiIlVoloParcheggia()
    {
        var campioni = Dati.Campioni();
        // The final engines-off sample is replaced with three copies of the slow taxi sample at
        // B7. The engines therefore never stop on their own.
        campioni = [.. campioni[..^1], campioni[^2], campioni[^2], campioni[^2]];
        await using var b = new Banco(Dati.Simulatore(campioni, Dati.Cartella()), Dati.Volo());
        await b.FinoA(s => s.PuoForzareSpegnimento);
        // While the engines are running, parking does not happen without ForzaSpegnimento.
        await b.Passo();
        Assert.False(Parcheggiato(b));

        b.Sessione.ForzaSpegnimento();
        await b.Passo();
        Assert.True(Parcheggiato(b));
    }

    [Fact]
    public async Task FermareLaRegistrazioneRiprenotaIlVolo()
    {
        await using var b = new Banco(Dati.Simulatore(Dati.Campioni(), Dati.Cartella()), Dati.Volo());
        // Cancelling during taxi posts state 2, and the loaded flight is dropped.
        await b.FinoA(s => s.FaseVolo == Fase.Rullaggio);
        b.Sessione.AnnullaRegistrazione();
        await b.Passo();

        Assert.Equal(2, b.Sito.Stati()[^1]);
        Assert.Equal(FaseSessione.SenzaVolo, b.Sessione.Stato.Fase);
        Assert.Null(b.Sessione.Stato.Volo);
    }

    [Fact]
    public async Task EliminareUnReportRiprenotaIlVolo()
    {
        await using var b = new Banco();
        b.Archivio.SalvaReport(new Report.DatiReport { IdFlight = 9 });
        await b.Passo();
        // Deleting a waiting report rebooks its flight: flight 9 is posted with state 2, even
        // though no flight is loaded.
        b.Sessione.EliminaReport(9);
        await b.Passo();

        Assert.Empty(b.Archivio.ReportInAttesa());
        Assert.Equal(9, (int)b.Sito.Di("Stato.ashx")[^1]!["idVolo"]!);
        Assert.Equal(2, b.Sito.Stati()[^1]);
        Assert.Equal(0, b.Sessione.Stato.ReportInAttesa);
    }

    [Fact]
    public async Task FermareLaSessioneChiudeIlFileDeiCampioni()
    {
        // The communications loop is off, so EseguiAsync runs the session in real time on its own.
        await using var b = new Banco(Dati.Simulatore(Dati.Campioni(), Dati.Cartella()), Dati.Volo(), comunicazioni: false);
        using var arresto = new CancellationTokenSource();
        var esecuzione = b.Sessione.EseguiAsync(arresto.Token);
        for (int i = 0; i < 100 && b.Sessione.Stato.Fase != FaseSessione.InRegistrazione; i++) await Task.Delay(100);
        var campioni = b.Archivio.PercorsoCampioni(42);
        // While recording, the session holds the samples file, so opening it exclusively fails.
        Assert.Throws<IOException>(() => new FileStream(campioni, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());

        arresto.Cancel();
        await esecuzione;
        // After cancellation the file has been released, and an exclusive open succeeds.
        new FileStream(campioni, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    private sealed class VoceFinta : IVoce
    {
        public readonly List<string> Frasi = [];
        public void Parla(string testo) => Frasi.Add(testo);
    }
}

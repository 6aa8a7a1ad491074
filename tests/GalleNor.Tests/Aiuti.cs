/*
 * Test doubles and fixtures for the session tests. SitoFinto replaces the network under every
 * HttpClient the tests build, so the platform client, the network detector and the gate download
 * all reach it. OrologioFinto and ReteFissa fix the clock and the network that the session sees.
 * Dati supplies a booked flight and a recorded flight, and writes that recording to a file for
 * SimulatoreRegistrato to replay. Banco joins these into a SessioneVolo and moves it one step at a
 * time: each step runs the session, waits for the site calls that step started, and only then
 * moves the clock.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using GalleNor.Acars;
using GalleNor.Piattaforma;
using GalleNor.Rete;
using GalleNor.Report;
using GalleNor.Sessione;
using GalleNor.Simulatore;

namespace GalleNor.Tests;

/// <summary>
/// The airline's site as the tests need it: each path answers through a function of the request
/// body, and every request is kept.
/// </summary>
public sealed class SitoFinto : HttpMessageHandler
{
    /// <summary>
    /// The host is never resolved, because SendAsync answers every request itself.
    /// </summary>
    public readonly Uri Indirizzo = new("https://sito.example/");
    public readonly List<(string Percorso, JsonNode? Corpo)> Richieste = [];
    /// <summary>
    /// A response is chosen only by the last path segment. Tests add keys such as "whazzup" or
    /// "ELTAFENAirportOptions.xml" for other hosts. By default Stato.ashx echoes back the posted
    /// stato, or 0 when it is missing, and Volo.ashx reports that no flight is booked.
    /// </summary>
    public readonly Dictionary<string, Func<JsonNode?, (int Stato, string Json)>> Risposte = new()
    {
        ["Stato.ashx"] = c => (200, $"{{\"valido\":true,\"stato\":{c?["stato"]?.ToJsonString() ?? "0"}}}"),
        ["Acars.ashx"] = _ => (200, "{}"),
        ["Volo.ashx"] = _ => (404, "{\"errore\":\"nessun_volo\",\"messaggio\":\"Nessun volo.\"}"),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage richiesta, CancellationToken ct)
    {
        // The request body is parsed as JSON. A body that is not JSON throws here, before the
        // request is recorded.
        var corpo = richiesta.Content is null ? null : JsonNode.Parse(await richiesta.Content.ReadAsStringAsync(ct));
        // For example, "/Handlers/Valrefen/Stato.ashx" is keyed as "Stato.ashx".
        var percorso = richiesta.RequestUri!.AbsolutePath.Split('/')[^1];
        lock (Richieste) Richieste.Add((percorso, corpo));
        // A path with no response throws as a network failure, which the client sees as an
        // unreachable site.
        if (!Risposte.TryGetValue(percorso, out var risposta))
            throw new HttpRequestException("nessuna risposta per " + percorso);
        var (stato, json) = risposta(corpo);
        return new HttpResponseMessage((HttpStatusCode)stato) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    public List<JsonNode?> Di(string percorso)
    {
        // Returns the bodies in the order they were sent. A request without content appears as
        // null.
        lock (Richieste) return Richieste.Where(r => r.Percorso == percorso).Select(r => r.Corpo).ToList();
    }

    public List<int> Stati() =>
        Di("Stato.ashx").Where(c => c?["stato"] is not null).Select(c => (int)c!["stato"]!).ToList();
}

/// <summary>
/// Only GetUtcNow is overridden. A test moves time by assigning Ora.
/// </summary>
public sealed class OrologioFinto(DateTime inizio) : TimeProvider
{
    public DateTime Ora = inizio;
    public override DateTimeOffset GetUtcNow() => new(Ora, TimeSpan.Zero);
}

/// <summary>
/// Gives the same network for every flight. Tests can change Rete between steps.
/// </summary>
public sealed class ReteFissa(string? rete) : IRilevatoreRete
{
    public string? Rete = rete;
    public Task<string?> RilevaAsync(VoloAssegnato volo, CancellationToken ct) => Task.FromResult(Rete);
}

public static class Dati
{
    public static readonly DateTime T0 = new(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc);

    public static string Cartella()
    {
        // Each call makes a new folder named by a GUID under the temp path, so parallel tests
        // never share files. The folders are not deleted.
        var c = Path.Combine(Path.GetTempPath(), "GalleNorTest", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(c);
        return c;
    }

    /// <summary>
    /// The booked flight has id 42, state 2, and a planned time of 60 minutes unless the caller
    /// sets ete. It departs LIRF and arrives LIMC, and its pilot's two network ids are "123456" and
    /// "987654".
    /// </summary>
    public static VoloAssegnato Volo(int id = 42, int ete = 60, string motori = Motori.Jet, int tipo = VoloAssegnato.TipoOperativo) => new(
        id, 2, tipo, T0, ete, 150, 240, "DCT", 7,
        new Piattaforma.Rete(1, "IVAO"), new Compagnia(1, "Garbeza"),
        new PilotaVolo("ELTAFEN1234", "Mario", "Rossi", "123456", "987654"),
        new Aeroporto("LIRF", "Roma Fiumicino", Quota: 15, Latitudine: 41.80, Longitudine: 12.25),
        new Aeroporto("LIMC", "Milano Malpensa", Quota: 768, Latitudine: 45.63, Longitudine: 8.72),
        new Aeroporto("LIML", "Milano Linate", Latitudine: 45.45, Longitudine: 9.28),
        new Aereo(3, "A320", "Airbus A320", "I-BIKE", new Motori(2, motori), 1, 40, 0, null, null, null, null, 120, "kg"),
        new Carico(150, 12000, 2000, 60000, 8000, 5000, "KG"));

    /// <summary>
    /// A whole flight at 5 s a sample, from stand (engines off at <paramref name="partenza"/>) to
    /// parking: taxi, takeoff, cruise near the arrival, descent, approach, touchdown, roll, engines
    /// off. <paramref name="minutiCrociera"/> is the jump in time during cruise; a helicopter
    /// lifts off without moving.
    /// </summary>
    public static List<Campione> Campioni(string partenza = "LIRF", double minutiCrociera = 30, bool elicottero = false)
    {
        var lista = new List<Campione>();
        var t = T0;
        // Agg moves the clock forward first and then stamps the sample with it. Agg(0, ...)
        // therefore dates the first sample T0, and each later sample lands the given number of
        // seconds after the previous one.
        void Agg(double secondi, Campione c) { t = t.AddSeconds(secondi); lista.Add(c with { Tempo = t }); }
        var fermo = new Campione
        {
            ATerra = true, QuotaFt = 15, CarburanteKg = 8000, ZfwKg = 60000, NomeAereo = "A320 Sim",
            Latitudine = 41.80, Longitudine = 12.25, FattoreCarico = 1, Luogo = new Luogo(partenza, null!, null, "G12"),
        };
        // For an aeroplane the samples run in this order: indexes 0–1 sit at the stand with
        // engines off, index 2 starts the engines, index 3 is the first movement at 15 kt with
        // 7990 kg of fuel, and index 4 is on runway 16R. That gives 25 samples in all. A
        // helicopter skips the runway sample, so it has 24.
        double[] acceso = [60, 60];
        Agg(0, fermo);
        Agg(5, fermo);
        Agg(5, fermo with { N1 = acceso });
        // For a helicopter, index 3 is already airborne at 80 ft radio altitude with no ground
        // speed.
        Agg(5, elicottero ? fermo with { N1 = acceso, ATerra = false, RadioaltimetroFt = 80, QuotaFt = 95 }
                          : fermo with { N1 = acceso, VelocitaSuoloKt = 15, CarburanteKg = 7990 });
        if (!elicottero)
            Agg(5, fermo with { N1 = acceso, VelocitaSuoloKt = 20, CarburanteKg = 7980, Luogo = new Luogo(partenza, "16R", 3900, null!) });
        var volo = fermo with { ATerra = false, Luogo = null!, N1 = [95, 95], VelocitaIndicataKt = 150 };
        Agg(5, volo with { RadioaltimetroFt = 120, QuotaFt = 135, CarburanteKg = 7950 });
        Agg(5, volo with { RadioaltimetroFt = 600, QuotaFt = 615, CarburanteKg = 7900, VariometroFpm = 2500 });
        var crociera = volo with { QuotaFt = 9000, RadioaltimetroFt = 8000, Latitudine = 45.40, Longitudine = 8.90, CarburanteKg = 6000, VelocitaIndicataKt = 280 };
        // This single sample jumps minutiCrociera minutes ahead and moves the aircraft close to
        // LIMC. The cruise length therefore changes only the elapsed time, not the number of
        // samples.
        Agg(minutiCrociera * 60, crociera);
        // Five samples descend 400 ft each at -4800 fpm, from 9000 ft down to 7000 ft.
        for (int i = 1; i <= 5; i++) Agg(5, crociera with { QuotaFt = 9000 - 400 * i, VariometroFpm = -4800 });
        // Approach: 300 ft every 5 s through the three segments, then touchdown.
        var avvicinamento = crociera with { Latitudine = 45.60, Longitudine = 8.72, VelocitaSuoloKt = 140, VelocitaIndicataKt = 140, VariometroFpm = -800, CarburanteKg = 5000 };
        foreach (var (quota, ra) in new[] { (3500.0, 2700.0), (3200, 2400), (2800, 2000), (2300, 1500), (1700, 900), (1400, 630), (1100, 330), (900, 130) })
            Agg(5, avvicinamento with { QuotaFt = quota, RadioaltimetroFt = ra });
        var terra = avvicinamento with
        {
            ATerra = true, QuotaFt = 768, RadioaltimetroFt = 0, VariometroContattoFpm = -180, FattoreCaricoContatto = 1.3,
            CarburanteKg = 4900, Luogo = new Luogo("LIMC", "35R", 3920, null!),
        };
        Agg(5, terra);
        Agg(5, terra with { VelocitaIndicataKt = 60, VelocitaSuoloKt = 60 });
        Agg(5, terra with { VelocitaIndicataKt = 10, VelocitaSuoloKt = 10, Luogo = new Luogo("LIMC", null!, null, "B7") });
        // Only this last sample stops the engines, at 4850 kg of fuel at gate B7.
        Agg(5, terra with { N1 = [0, 0], VelocitaIndicataKt = 0, VelocitaSuoloKt = 0, CarburanteKg = 4850, Luogo = new Luogo("LIMC", null!, null, "B7") });
        return lista;
    }

    /// <summary>Writes the samples with <see cref="RegistroCampioni"/> and replays them.</summary>
    public static SimulatoreRegistrato Simulatore(IEnumerable<Campione> campioni, string cartella)
    {
        var percorso = Path.Combine(cartella, "registrato.jsonl");
        // The using block disposes the writer before DaFile opens the file, so the replay reads a
        // complete, closed file.
        using (var registro = new RegistroCampioni(percorso))
            foreach (var c in campioni) registro.Scrivi(c);
        return SimulatoreRegistrato.DaFile(percorso);
    }
}

/// <summary>
/// A session joined as MainWindow joins it, with the fake site, a replayed simulator, a temporary
/// archive and a clock that moves with the samples.
/// </summary>
public sealed class Banco : IAsyncDisposable
{
    public readonly SitoFinto Sito = new();
    public readonly string Cartella = Dati.Cartella();
    public readonly OrologioFinto Orologio = new(Dati.T0);
    public readonly ArchivioLocale Archivio;
    public readonly ClientePiattaforma Cliente;
    public readonly SessioneVolo Sessione;
    private readonly CancellationTokenSource arresto = new();
    private readonly Task comunicazioni;

    public Banco(ISimulatore? simulatore = null, VoloAssegnato? volo = null, IRilevatoreRete? rete = null,
        Random? caso = null, IVoce? voce = null, bool comunicazioni = true)
    {
        Archivio = new ArchivioLocale(Cartella);
        Cliente = new ClientePiattaforma(Sito.Indirizzo, "token", Sito);
        // Setting a flight replaces the "no flight" answer, so the first step loads this flight.
        if (volo is not null)
            Sito.Risposte["Volo.ashx"] = _ => (200, new JsonObject { ["volo"] = System.Text.Json.JsonSerializer.SerializeToNode(volo) }.ToJsonString());
        var opzioni = new OpzioniSessione
        {
            EmergenzeCasuali = caso is not null,
            Caso = caso ?? new Random(1),
            Voce = voce,
            CaricaGate = ct => GateAeroporti.ScaricaAsync(new HttpClient(Sito), Sito.Indirizzo, ct),
        };
        Sessione = new SessioneVolo(Cliente, simulatore ?? new SimulatoreRegistrato([]), rete ?? new ReteFissa(null),
            Archivio, new Registro(Cartella), Orologio, "1.0.0.0", opzioni);
        // With comunicazioni false, no background communications loop runs. A test that does this
        // drives the session through EseguiAsync instead.
        this.comunicazioni = comunicazioni ? Sessione.ComunicazioniAsync(arresto.Token) : Task.CompletedTask;
    }

    /// <summary>One step, then the communications it started, with the clock moved on.</summary>
    public async Task Passo(double secondi = 5)
    {
        // The clock moves only after the step's site calls have finished, so those calls see the
        // same time as the step. The default of 5 s matches the spacing between Dati.Campioni
        // samples.
        Sessione.Passo();
        await Sessione.AttendiComunicazioniAsync();
        Orologio.Ora = Orologio.Ora.AddSeconds(secondi);
    }

    /// <summary>Steps until the condition holds or the steps run out.</summary>
    public async Task FinoA(Func<StatoSessione, bool> condizione, int passi = 200)
    {
        // The condition is checked before each step. If it never holds, the loop stops quietly
        // after passi steps, so the caller's own asserts must catch the failure.
        for (int i = 0; i < passi && !condizione(Sessione.Stato); i++) await Passo();
    }

    public async ValueTask DisposeAsync()
    {
        arresto.Cancel();
        // Only the cancellation from arresto is swallowed. Any other failure of the communications
        // loop surfaces when the Banco is disposed.
        try { await comunicazioni; } catch (OperationCanceledException) { }
    }
}

// Stand-in for the virtual airline's web platform, which can't be had here: the endpoints under
// Handlers/Valrefen/ that VALREFEN calls, and the gate list at the site's root. Its pilots, flights,
// versions and gates come from dati.json beside it; tokens, flight states, telexes and reports are
// kept in memory while it runs.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

// Every call that carries a token runs inside ConPilota under the one lock, so pilots, flights,
// tokens, telexes and outcomes are changed by one request at a time; Versione.ashx and the gate
// list only read. An expired token is removed the first time it is presented. A flight is open
// only while its state is 2 to 5 and it has no stored outcome. Reporting a flight a second time
// returns the first outcome with giaChiuso set, and the points are not added again.
var dati = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "dati.json")))!.AsObject();
var piloti = dati["piloti"]!.AsArray().Select(p => p!.AsObject()).ToList();
var voli = dati["voli"]!.AsArray().Select(v => v!.AsObject()).ToList();
var token = new Dictionary<string, (JsonObject Pilota, DateTime Scadenza)>();
var telex = new List<JsonObject>();
var esiti = new Dictionary<int, JsonObject>();
var blocco = new object();

var app = WebApplication.CreateBuilder(args).Build();
var handler = app.MapGroup("/Handlers/Valrefen");

static IResult Errore(int stato, string codice, string messaggio) =>
    Results.Json(new { errore = codice, messaggio }, statusCode: stato);

// The token's pilot, or null for a missing, unknown or expired token.
JsonObject? Pilota(HttpRequest richiesta)
{
    var chiave = richiesta.Headers["X-VALREFEN-Token"].ToString();
    if (!token.TryGetValue(chiave, out var sessione)) return null;
    if (sessione.Scadenza > DateTime.UtcNow) return sessione.Pilota;
    token.Remove(chiave);
    return null;
}

static object Profilo(JsonObject p) =>
    new { callsign = "NPV" + (string)p["callsign"]!, nome = (string)p["nome"]!, cognome = (string)p["cognome"]!, grado = (int)p["grado"]! };

// The pilot's flight with this id that is booked or in progress, or null.
JsonObject? VoloAperto(JsonObject pilota, int idVolo) => voli.FirstOrDefault(v =>
    (int)v["idVolo"]! == idVolo && (string)v["pilota"]! == (string)pilota["callsign"]! && !esiti.ContainsKey(idVolo)
    && (int)v["stato"]! is >= 2 and <= 5);

IResult ConPilota(HttpRequest richiesta, Func<JsonObject, IResult> azione)
{
    lock (blocco)
    {
        var pilota = Pilota(richiesta);
        return pilota is null ? Errore(403, "token", "Accesso scaduto: fai di nuovo il login.") : azione(pilota);
    }
}

handler.MapGet("/Versione.ashx", (string versione) =>
{
    if (!Version.TryParse(versione, out var installata))
        return Errore(400, "versione", "Versione non riconosciuta.");
    var stato = installata < Version.Parse((string)dati["versioneMinima"]!) ? "non_valida"
        : installata < Version.Parse((string)dati["ultimaVersione"]!) ? "aggiornamento" : "valida";
    return Results.Json(new { stato, versioneMinima = dati["versioneMinima"], ultimaVersione = dati["ultimaVersione"], download = dati["download"] });
});

handler.MapPost("/Accesso.ashx", (JsonObject corpo) =>
{
    lock (blocco)
    {
        var pilota = piloti.FirstOrDefault(p => (string)p["callsign"]! == (string?)corpo["callsign"]
                                                && (string)p["password"]! == (string?)corpo["password"]);
        if (pilota is null)
            return Errore(401, "credenziali", "Callsign o password errati.");
        var nuovo = RandomNumberGenerator.GetHexString(40, lowercase: true);
        var scadenza = DateTime.UtcNow.AddDays((int)dati["giorniToken"]!);
        token[nuovo] = (pilota, scadenza);
        return Results.Json(new { token = nuovo, scadenza, pilota = Profilo(pilota) });
    }
});

handler.MapGet("/Accesso.ashx", (HttpRequest r) => ConPilota(r, p => Results.Json(new { pilota = Profilo(p) })));

handler.MapPost("/Esci.ashx", (HttpRequest r) => ConPilota(r, _ =>
{
    token.Remove(r.Headers["X-VALREFEN-Token"].ToString());
    return Results.Json(new { });
}));

handler.MapGet("/Volo.ashx", (HttpRequest r) => ConPilota(r, p =>
{
    var volo = voli.FirstOrDefault(v => (string)v["pilota"]! == (string)p["callsign"]! && (int)v["stato"]! == 2 && !esiti.ContainsKey((int)v["idVolo"]!));
    if (volo is null)
        return Errore(404, "nessun_volo", "Nessun volo prenotato.");
    var risposta = volo.DeepClone().AsObject();
    risposta["pilota"] = new JsonObject
    {
        ["callsign"] = "ELTAFEN" + (string)p["callsign"]!, ["nome"] = p["nome"]!.DeepClone(), ["cognome"] = p["cognome"]!.DeepClone(),
        ["ivaoVid"] = p["ivaoVid"]!.DeepClone(), ["vatsimCid"] = p["vatsimCid"]!.DeepClone(),
    };
    // The departure time of day in the data is today's.
    risposta["orarioPartenza"] = DateTime.UtcNow.Date + TimeSpan.Parse((string)volo["orarioPartenza"]!);
    return Results.Json(new { volo = risposta });
}));

handler.MapPost("/Stato.ashx", (HttpRequest r, JsonObject corpo) => ConPilota(r, p =>
{
    var volo = VoloAperto(p, (int?)corpo["idVolo"] ?? 0);
    if (volo is null)
        return Errore(409, "volo_non_valido", "Il volo non e' prenotato a tuo nome.");
    foreach (var chiave in new[] { "stato", "rete", "simulatore", "posizione" })
        if (corpo.ContainsKey(chiave))
            volo[chiave == "stato" ? chiave : chiave + "Attuale"] = corpo[chiave]?.DeepClone();
    return Results.Json(new { valido = true, stato = (int)volo["stato"]! });
}));

handler.MapPost("/Acars.ashx", (HttpRequest r, JsonObject corpo) => ConPilota(r, p =>
{
    if (dati["acarsConfigurato"]?.GetValue<bool>() != true)
        return Errore(503, "acars_non_configurato", "ACARS non configurato.");
    var messaggio = corpo.DeepClone().AsObject();
    messaggio["pilota"] = p["callsign"]!.DeepClone();
    messaggio["ora"] = DateTime.UtcNow;
    telex.Add(messaggio);
    return Results.Json(new { });
}));

handler.MapPost("/Report.ashx", (HttpRequest r, JsonObject corpo) => ConPilota(r, p =>
{
    var idVolo = (int?)corpo["idVolo"] ?? 0;
    var volo = voli.FirstOrDefault(v => (int)v["idVolo"]! == idVolo && (string)v["pilota"]! == (string)p["callsign"]!);
    if (volo is null)
        return Errore(404, "volo_non_valido", $"Il volo {idVolo} non e' a tuo nome.");
    if (esiti.TryGetValue(idVolo, out var chiuso))
    {
        var ripetuto = chiuso.DeepClone().AsObject();
        ripetuto["giaChiuso"] = true;
        return Results.Json(ripetuto);
    }
    if (VoloAperto(p, idVolo) is null)
        return Errore(409, "volo_non_valido", $"Il volo {idVolo} non e' prenotato ne' in corso.");
    var report = corpo["report"] as JsonObject;
    if (report?["OffBlockTime"]?.GetValue<DateTime>() is not { } offBlock || report["OnBlockTime"]?.GetValue<DateTime>() is not { } onBlock
        || offBlock == default || onBlock <= offBlock)
        return Errore(400, "report_non_valido", "Il report non ha gli orari di off-block e on-block.");

    // Valid when the block time reaches 60% of the planned flight time; a point a valid minute.
    var minuti = (int)Math.Round((onBlock - offBlock).TotalMinutes);
    var valido = minuti >= 0.6 * (int)volo["ete"]!;
    var punti = valido ? minuti : 0;
    p["punti"] = (int)p["punti"]! + punti;
    int? nuovoGrado = dati["gradi"]!.AsArray()
        .Where(g => (int)g!["grado"]! > (int)p["grado"]! && (int)g["punti"]! <= (int)p["punti"]!)
        .Select(g => (int?)(int)g!["grado"]!).Max();
    if (nuovoGrado is not null) p["grado"] = nuovoGrado;

    var esito = new JsonObject
    {
        ["ok"] = true, ["stato"] = (int)volo["stato"]!, ["valido"] = valido, ["punti"] = punti,
        ["minuti"] = minuti, ["nuovoGrado"] = nuovoGrado, ["giaChiuso"] = false,
    };
    esiti[idVolo] = esito;
    volo["report"] = report.DeepClone();
    return Results.Json(esito);
}));

app.MapGet("/ELTAFENAirportsData/ELTAFENAirportOptions.xml", () => Results.Text(
    new XElement("Airports", dati["gate"]!.AsArray().Select(a => new XElement("Airport",
        new XElement("ICAOCode", (string)a!["icao"]!),
        a["gate"]!.AsArray().Select(g => new XElement("Gate",
            new XElement("GateNumber", (string)g!["numero"]!),
            new XElement("IsActive", (bool)g["attivo"]! ? "true" : "false")))))).ToString(),
    "application/xml"));

app.Run("https://localhost:44372");

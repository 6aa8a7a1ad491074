/*
 * Decides which online network the assigned flight's pilot is using by trying three checks in a
 * fixed order and returning the first that matches. Two checks query public web services through
 * the injected HttpClient, and the third reads a local JSON file. Each check turns its expected
 * failures into false, so a failing check just moves the cascade on to the next one. Cancellation
 * requested by the caller is not swallowed by the network checks and ends the detection.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using GalleNor.Piattaforma;

namespace GalleNor.Rete;

/// <summary>Che rete è quella in cui è connesso il pilota del volo, dal suo VID/CID. Cascata:
/// IVAO → VATSIM → SayIntentions → nessuna.
/// Dubbio o errore di rilevamento → nessuna rete.</summary>
public sealed class RilevatoreRete : IRilevatoreRete
{
    /// <summary>Il whazzup di IVAO: dentro `clients.pilots[]` i piloti connessi con `userId`.</summary>
    public static readonly Uri WhazzupIvao = new("https://api.ivao.aero/v2/tracker/whazzup");
    private HttpClient http;

    public RilevatoreRete(HttpClient http)
    {
        this.http = http;
        // init on the property lets an object initializer replace this default folder after the
        // constructor has run.
        CartellaSayIntentions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SayIntentionsAI");
    }

    public string CartellaSayIntentions { get; init; }

    /// <summary>
    /// These codes are the values RilevaAsync returns.
    /// </summary>
    public const string Ivao = "IVAO", Vatsim = "VATSIM", SayIntentions = "SAYINT";

    /// <summary>
    /// SuVatsimAsync fills {0} with the numeric CID.
    /// </summary>
    public const string StatoVatsim = "https://api.vatsim.net/v2/members/{0}/status";

    /// <summary>La prima rete in cui il pilota risulta connesso, altrimenti null.</summary>
    public async Task<string?> RilevaAsync(VoloAssegnato volo, CancellationToken ct)
    {
        // The order sets priority: a pilot found on IVAO is reported as IVAO even if also
        // connected elsewhere, and the later checks do not run.
        if (await SuIvaoAsync(volo.Pilota.IvaoVid, ct))
            return Ivao;
        if (await SuVatsimAsync(volo.Pilota.VatsimCid, ct))
            return Vatsim;
        if (SuSayIntentions(volo))
            return SayIntentions;
        return null;
    }

    /// <summary>`clients.pilots[].userId` (long) == vid.</summary>
    private async Task<bool> SuIvaoAsync(string? vid, CancellationToken ct)
    {
        // A blank, non-numeric, zero or negative id skips the request; spaces around it are
        // trimmed, so " 123 " is looked up as 123.
        if (!long.TryParse(vid?.Trim(), out var id) || id <= 0)
            return false;
        try
        {
            // The whole whazzup feed is streamed and parsed on every call; nothing is cached
            // between detections.
            await using var stream = await http.GetStreamAsync(WhazzupIvao, ct);
            using var doc = await JsonDocument.ParseAsync(stream, default, ct);
            // A missing clients or pilots key throws KeyNotFoundException, and a non-array throws
            // InvalidOperationException; both are caught below. Entries without a numeric userId
            // are skipped.
            foreach (var p in doc.RootElement.GetProperty("clients").GetProperty("pilots").EnumerateArray())
                if (p.TryGetProperty("userId", out var u) && u.TryGetInt64(out var uid) && uid == id)
                    return true;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or KeyNotFoundException
                                   or InvalidOperationException
                                   || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
        }
        // Reached when no entry matches or when a request, parse or timeout failure was caught; a
        // cancellation the caller requested fails the filter and propagates.
        return false;
    }

    /// <summary>`/v2/members/{cid}/status`: un 200 vale come connesso.</summary>
    private async Task<bool> SuVatsimAsync(string? cid, CancellationToken ct)
    {
        // Same id rule as for IVAO: a blank, non-numeric or non-positive CID makes no request.
        if (!long.TryParse(cid?.Trim(), out var numero) || numero <= 0)
            return false;
        try
        {
            using var risposta = await http.GetAsync(string.Format(StatoVatsim, numero), ct);
            // Any status other than 200, other 2xx codes included, counts as not connected.
            return risposta.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return false;
        }
    }

    private bool SuSayIntentions(VoloAssegnato volo)
    {
        var file = Path.Combine(CartellaSayIntentions, "flight.json");
        try
        {
            // Compares UTC calendar days, so a file written at 23:50 UTC yesterday is ignored even
            // if it is only minutes old.
            if (!File.Exists(file) || File.GetLastWriteTimeUtc(file).Date != DateTime.UtcNow.Date)
                return false; // solo il file di oggi
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            // Missing keys or unreadable JSON throw and become false in the catch-all below.
            var dettagli = doc.RootElement.GetProperty("flight_details");
            var corrente = dettagli.GetProperty("current_flight");
            var callsign = dettagli.GetProperty("callsign_icao").GetString() ?? "";
            // For example, "ELTAFEN123" becomes "123", and any other callsign is used whole.
            var cuore = volo.Pilota.Callsign.StartsWith("ELTAFEN", StringComparison.OrdinalIgnoreCase)
                ? volo.Pilota.Callsign["ELTAFEN".Length..] : volo.Pilota.Callsign;
            // && binds tighter than ||: this holds if the file's callsign equals the flight
            // callsign (only when that is set), or if it contains the pilot's callsign core
            // anywhere, ignoring case.
            var identificativo = !string.IsNullOrEmpty(volo.CallsignVolo)
                                 && string.Equals(callsign.Trim(), volo.CallsignVolo, StringComparison.OrdinalIgnoreCase)
                                 || callsign.Contains(cuore, StringComparison.OrdinalIgnoreCase);
            // Both origin and destination must match the assigned ICAO codes; a null value in the
            // file compares unequal.
            var coppia = string.Equals(corrente.GetProperty("flight_origin").GetString(), volo.Partenza.Icao, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(corrente.GetProperty("flight_destination").GetString(), volo.Arrivo.Icao, StringComparison.OrdinalIgnoreCase);
            // Detection needs both the identity and the route to agree.
            return identificativo && coppia;
        }
        catch (Exception) { return false; }
    }
}

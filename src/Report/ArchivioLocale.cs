/*
 * Keeps flight reports on disk as one indented JSON file per flight id, all inside a single folder
 * chosen at construction, and builds the path of each flight's sample file next to them.
 * DatiReport is the serialized shape of a report. SalvaReport writes its text through a temporary
 * file, CaricaReport and ReportInAttesa read it back, and EliminaReport removes it. File names
 * come from the flight id padded to five digits, so save, load and delete for the same id always
 * meet the same file.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalleNor.Report;

/// <summary>L'archivio su disco dei report nella loro forma json (ELTAFENFlight00000.json) e dei campioni
/// di volo in <b>json-lines</b> (Campioni00000.jsonl).</summary>
public sealed class ArchivioLocale
{
    /// <summary>
    /// Fixed at construction; every path below is built inside it.
    /// </summary>
    public string Cartella { get; }

    /// <summary>
    /// Without an argument, the folder is Documents\VALREFEN\LogData.
    /// </summary>
    public ArchivioLocale(string? cartella = null) =>
        Cartella = cartella ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VALREFEN", "LogData");

    /// <summary>
    /// For example, idVolo 42 gives ELTAFENFlight00042.json.
    /// </summary>
    public string PercorsoReport(int idVolo) => Path.Combine(Cartella, $"ELTAFENFlight{Numero(idVolo)}.json");

    /// <summary>
    /// Uses the same five-digit naming as the report, so a flight's samples and its report share
    /// the number; only the path is built here.
    /// </summary>
    public string PercorsoCampioni(int idVolo) => Path.Combine(Cartella, $"Campioni{Numero(idVolo)}.jsonl");

    /// <summary>Un file temporaneo nella stessa posizione, spostato sul finale — una caduta a metà
    /// non lascia mai un report monco dove verrebbe letto per buono.</summary>
    public void SalvaReport(DatiReport report)
    {
        // Creates the folder if it is missing, so the first save works on a fresh machine; an
        // existing folder is left as is.
        Directory.CreateDirectory(Cartella);
        var percorso = PercorsoReport(report.IdFlight);
        // The temporary file sits beside the final one and ends in .tmp, so it never matches the
        // ELTAFENFlight*.json pattern that ReportInAttesa scans.
        var tmp = percorso + ".tmp";
        File.WriteAllText(tmp, report.InTesto());
        // overwrite: true replaces a report already saved for the same id, so saving a flight
        // twice keeps only the latest content.
        File.Move(tmp, percorso, overwrite: true);
    }

    /// <summary>
    /// Returns null only when no file exists for the id; a file that exists but is not valid JSON
    /// makes the deserializer throw instead.
    /// </summary>
    public DatiReport? CaricaReport(int idVolo)
    {
        var percorso = PercorsoReport(idVolo);
        return File.Exists(percorso) ? DatiReport.DaTesto(File.ReadAllText(percorso)) : null;
    }

    /// <summary>I report rimasti sul disco.
    /// Illeggibili o incompleti (senza l'idVolo) si ignorano.</summary>
    public IEnumerable<DatiReport> ReportInAttesa()
    {
        // A missing folder yields an empty sequence, where EnumerateFiles would otherwise throw.
        if (!Directory.Exists(Cartella)) yield break;
        // Reading is deferred: each file is opened only when the caller asks for the next element.
        foreach (var percorso in Directory.EnumerateFiles(Cartella, "ELTAFENFlight*.json"))
        {
            DatiReport? report = null;
            // Any exception from reading or parsing leaves report null, so a bad file skips only
            // itself and the scan goes on.
            try { report = DatiReport.DaTesto(File.ReadAllText(percorso)); }
            catch (Exception) { }
            // The pattern also rejects null. A file holding the JSON literal null is skipped, as
            // is one whose IdFlight is missing (left at 0) or negative.
            if (report is { IdFlight: > 0 }) yield return report;
        }
    }

    public void EliminaReport(int idVolo)
    {
        var percorso = PercorsoReport(idVolo);
        // Deleting an id that has no file does nothing.
        if (File.Exists(percorso)) File.Delete(percorso);
    }

    /// <summary>
    /// Pads to at least five digits, e.g. 7 gives 00007, while 123456 is written in full as 123456.
    /// </summary>
    private static string Numero(int idVolo) => idVolo.ToString("00000", CultureInfo.InvariantCulture);
}

/// <summary>Il report del volo <b>nella sua forma json</b> — il file ELTAFENFlight00000.json nella
/// cartella LogData.</summary>
public sealed class DatiReport
{
    /// <summary>
    /// Properties are serialized under their exact names with no naming policy, so renaming one
    /// changes its JSON key and stops reading that value from files already on disk.
    /// </summary>
    public int IdFlight { get; set; }
    public string Callsign { get; set; } = "";
    public string EngineType { get; set; } = "";
    public string AircraftSimName { get; set; } = "";
    public int EngineCount { get; set; }
    public DateTime OffBlockTime { get; set; }
    public DateTime OnBlockTime { get; set; }
    public string DepartedAirport { get; set; } = "";
    public string ArrivedAirport { get; set; } = "";
    public string DiversionAirportICAO { get; set; } = "";
    public string DepartureGate { get; set; } = "";
    public string DepartureRunway { get; set; } = "";
    public int TakeoffN1Engine1 { get; set; }
    public int TakeoffN1Engine2 { get; set; }
    public int Propeller1TakeoffRPM { get; set; }
    public int Engine1MaxN1 { get; set; }
    public int Engine2MaxN1 { get; set; }
    public int Propeller1MaxRPM { get; set; }
    public int FuelConsumption { get; set; }
    public string ArrivalRunway { get; set; } = "";
    public string ArrivalGate { get; set; } = "";
    public string ArrivalGateAssigned { get; set; } = "";
    public bool IsOnline { get; set; }
    public int VSpeedMax { get; set; }
    public int VSpeedMin { get; set; }
    public double MaxGForce { get; set; }
    public double MinGForce { get; set; }
    public double TouchDownGForce { get; set; }
    public int TakeOffWindSpeed { get; set; }
    public int TakeOffWindDirection { get; set; }
    public int ZeroFuelWeight { get; set; }
    public int LandingVSpeed { get; set; }
    public int LandingVisibility { get; set; }
    public int LandingWindSpeed { get; set; }
    public int LandingWindDirection { get; set; }
    public int LandingBearing { get; set; }
    public int TakeoffBearing { get; set; }
    public int OverspeedTime { get; set; }
    public int ExcessiveGTime { get; set; }
    public int ExcessiveVSpeedTime { get; set; }
    public int ExcessiveAoB { get; set; }
    public int ExcessivePitchAngle { get; set; }
    public int EngineWearSeconds { get; set; }
    public int StallTime { get; set; }
    public int TakeOffFuel { get; set; }
    public int LandingFuel { get; set; }
    public int OffBlockFuel { get; set; }
    public int OnBlockFuel { get; set; }
    public int TakeoffSpeed { get; set; }
    public int LandingSpeed { get; set; }
    public int MaxIAS { get; set; }
    public double MaxMach { get; set; }
    public double ApproachVSpeed1stAverage { get; set; }
    public double ApproachVSpeed1stVariance { get; set; }
    public double ApproachAngle1stSegment { get; set; }
    public double ApproachVSpeed2ndAverage { get; set; }
    public double ApproachVSpeed2ndVariance { get; set; }
    public double ApproachAngle2ndSegment { get; set; }
    public double ApproachVSpeed3rdAverage { get; set; }
    public double ApproachVSpeed3rdVariance { get; set; }
    public double ApproachAngle3rdSegment { get; set; }
    public int DepartureRunwayLength { get; set; }
    public int ArrivalRunwayLength { get; set; }
    /// <summary>
    /// When a key is absent from a file being read, these initializers stay in place, because the
    /// deserializer leaves unset properties untouched.
    /// </summary>
    public string EmergencyType { get; set; } = "NoEmergency";
    public string EmergencyTimestamp { get; set; } = "";
    /// <summary>Bool col contratto di stringa del .json: "True"/"False"</summary>
    public string DiversionMandatory { get; set; } = "False";
    public string VALREFENVersion { get; set; } = "";
    public string OnlineNetwork { get; set; } = "";
    public string FlightSimPlatform { get; set; } = "";

    /// <summary>Il report come oggetto json.</summary>
    public JsonNode InJson() =>
        JsonSerializer.SerializeToNode(this, Json)!;

    /// <summary>
    /// InTesto and InJson share one options instance, so the text on disk and the node form carry
    /// the same keys and values.
    /// </summary>
    public string InTesto() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// With default options, key matching is case-sensitive, so keys in the file must match
    /// property names exactly.
    /// </summary>
    public static DatiReport DaTesto(string json) =>
        JsonSerializer.Deserialize<DatiReport>(json, Json)!;

    /// <summary>
    /// A single static options instance, so System.Text.Json can reuse its cached type metadata
    /// across calls.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}

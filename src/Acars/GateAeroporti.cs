/*
 * Downloads an XML list of airports and builds a map from each ICAO code to the gate numbers that
 * are not switched off, so Scegli can pick one at random. ScaricaAsync fetches the file at
 * Percorso relative to the site address and passes the parsed document to Leggi. Vuoto is an empty
 * instance with the same case-insensitive lookup.
 */
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace GalleNor.Acars;

/// <summary>
/// Gate degli aeroporti, letti dal file XML pubblicato sul sito.
/// </summary>
public sealed class GateAeroporti
{
    public const string Percorso = "ELTAFENAirportsData/ELTAFENAirportOptions.xml";

    /// <summary>
    /// Keyed by trimmed, upper-cased ICAO code with a case-insensitive comparer; a list can be
    /// empty when an airport has no usable gates.
    /// </summary>
    private readonly Dictionary<string, List<string>> attivi;

    private GateAeroporti(Dictionary<string, List<string>> attivi)
    {
        this.attivi = attivi;
    }

    /// <summary>Aeroporti presenti nell'elenco.</summary>
    public int Aeroporti => attivi.Count;

    public static async Task<GateAeroporti> ScaricaAsync(
        HttpClient http, Uri sito, CancellationToken ct)
    {
        await using Stream flusso = await http.GetStreamAsync(new Uri(sito, Percorso), ct);
        XDocument doc = await XDocument.LoadAsync(flusso, LoadOptions.None, ct);
        return Leggi(doc);
    }

    /// <summary>Solo i gate marcati attivi: spegnerli è il modo per nascondere quelli
    /// rotti o in manutenzione.</summary>
    public static GateAeroporti Leggi(XDocument doc)
    {
        var attivi = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (XElement aeroporto in doc.Descendants("Airport"))
        {
            string icao = (aeroporto.Element("ICAOCode")?.Value ?? "").Trim().ToUpperInvariant();
            if (icao.Length == 0)
            {
                continue;
            }

            // A gate stays in unless IsActive reads false, 0 or no, so a gate with no IsActive
            // element counts as active; blank gate numbers are dropped.
            var liberi = aeroporto.Descendants("Gate")
                .Where(g => !Spento(g.Element("IsActive")?.Value))
                .Select(g => (g.Element("GateNumber")?.Value ?? "").Trim())
                .Where(n => n.Length > 0)
                .ToList();

            // An ICAO code that appears twice adds its gates to the first list instead of
            // replacing it, and duplicate numbers are kept.
            if (attivi.TryGetValue(icao, out List<string>? esistenti))
            {
                esistenti.AddRange(liberi);
            }
            else
            {
                attivi[icao] = liberi;
            }
        }

        return new GateAeroporti(attivi);
    }

    /// <summary>Numero di gate casuale tra quelli attivi, null se nessuno.</summary>
    public string? Scegli(string icao, Random caso)
    {
        // Only trims the code, because case is handled by the comparer; unknown airports and empty
        // lists both give null.
        return attivi.TryGetValue(icao.Trim(), out List<string>? gate) && gate.Count > 0
            ? gate[caso.Next(gate.Count)]
            : null;
    }

    private static bool Spento(string? valore)
    {
        string v = (valore ?? "").Trim().ToLowerInvariant();
        // Example: " FALSE " becomes "false" and switches the gate off, while "yes" or an empty
        // value leaves it on.
        return v is "false" or "0" or "no";
    }

    public static GateAeroporti Vuoto { get; } =
        new(new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
}

/*
 * Records Campione values as JSON lines and plays them back through the same ISimulatore interface
 * as the live simulator. RegistroCampioni appends one line per sample with AutoFlush, so each
 * sample reaches the file as soon as it is written. FileCampioni.Leggi reads lines lazily while
 * playback advances and skips blank ones. SimulatoreRegistrato hands out one sample per Leggi call
 * until the sequence ends.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GalleNor.Simulatore;

/// <summary>Un campione per riga, in JSON.</summary>
public static class FileCampioni
{
    /// <summary>
    /// WhenWritingDefault omits null, false and zero fields; deserializing gives those same
    /// defaults back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault };

    public static string Riga(Campione c) => JsonSerializer.Serialize(c, Json);

    public static Campione DaRiga(string riga) => JsonSerializer.Deserialize<Campione>(riga, Json)!;

    /// <summary>Tutti i campioni di un registro, dal primo all'ultimo, letti una riga alla volta.</summary>
    public static IEnumerable<Campione> Leggi(string percorso)
    {
        foreach (var riga in File.ReadLines(percorso))
            if (!string.IsNullOrWhiteSpace(riga))
                if (DaRiga(riga) is { } campione)
                    yield return campione;
    }
}

public sealed class RegistroCampioni : IDisposable
{
    private readonly StreamWriter scrittore;
    public RegistroCampioni(string percorso)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
        scrittore = new StreamWriter(percorso, append: true) { AutoFlush = true };
    }

    public void Scrivi(Campione c) => scrittore.WriteLine(FileCampioni.Riga(c));

    public void Dispose() => scrittore.Dispose();
}

public sealed class SimulatoreRegistrato : ISimulatore, IDisposable
{
    private readonly IEnumerator<Campione> cursore;
    private string nome;
    private bool finito;

    public SimulatoreRegistrato(IEnumerable<Campione> campioni, string nome = "Registrazione")
    {
        this.nome = nome;
        cursore = campioni.GetEnumerator();
    }

    public static SimulatoreRegistrato DaFile(string percorso)
        => new(FileCampioni.Leggi(percorso), Path.GetFileName(percorso));

    public bool Connesso => !finito;
    public string Nome => nome;
    public bool ProvaConnessione() => !finito;

    public Campione Leggi()
    {
        // Once the end is reached, finito stays true: Connesso and ProvaConnessione then report
        // false, and every further Leggi throws without touching the enumerator.
        if (finito || !cursore.MoveNext())
        {
            finito = true;
            throw new SimulatoreNonDisponibile("Fine della registrazione.");
        }
        return cursore.Current;
    }

    public void MostraMessaggio(string testo, int secondi)
    {
    }

    public void Dispose() => cursore.Dispose();
}

using System.Globalization;
using System.IO;
namespace GalleNor.Sessione;

/// <summary>Un file di log al giorno, con l'ora in UTC, nella cartella indicata.</summary>
public sealed class Registro
{
    private string cartella;
    private readonly object blocco;

    public Registro(string cartella)
    {
        this.cartella = cartella;
        blocco = new object();
    }

    /// <summary>Ogni riga scritta, in ordine, anche quando il file non si è potuto scrivere.</summary>
    public event Action<string>? Riga;

    public void Info(string testo) => Scrivi("INFO", testo);
    public void Avviso(string testo) => Scrivi("AVVISO", testo);
    public void Errore(string testo, Exception? e = null) => Scrivi("ERRORE", e is null ? testo : testo + ": " + e);

    private void Scrivi(string livello, string testo)
    {
        var ora = DateTime.UtcNow;
        // The time is in UTC, marked with "Z". The file name comes from the same instant, so a
        // line written near midnight lands in the file for its own date.
        var riga = ora.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z " + livello + " " + testo;
        try
        {
            // The lock serialises appends from different threads into the same daily file.
            lock (blocco)
            {
                Directory.CreateDirectory(cartella);
                File.AppendAllText(
                    Path.Combine(cartella, "VALREFEN-" + ora.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                    riga + Environment.NewLine);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // The event is raised outside the lock, and it is raised even when an IO or access error
        // stopped the write to the file.
        Riga?.Invoke(riga);
    }
}

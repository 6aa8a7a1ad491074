/*
 * Makes sure the FSUIPC airports database is on disk and loaded before flight data asks where the
 * aircraft is. PreparaAsync downloads and unpacks the archive only when the target folder is
 * absent or empty. It then rebuilds the database if its files are missing or out of date, loads it
 * if it is not loaded, and finally sets the shared FsuipcSimulatore.DatabasePronto flag that the
 * airport lookup checks. The download uses a uniquely named temporary zip and a sibling ".nuova"
 * folder, and both are removed afterwards whether or not the steps succeeded.
 */
using FSUIPC;
using System.IO;
using System.Net.Http;
namespace GalleNor.Simulatore;

/// <summary>Il database aeroporti: scaricato una volta e caricato all'avvio. Senza di lui non si sa
/// su quale aeroporto, pista o gate si trova l'aereo: <see cref="FsuipcSimulatore.DatabasePronto"/> resta
/// falso, il simulatore comunque non si ferma.</summary>
public sealed class DatabaseAeroporti(HttpClient http)
{
    public static readonly Uri Archivio = new("https://downloads.example/VALREFEN/AirportDatabase.zip");

    /// <summary>Dove sta il database.</summary>
    public string Cartella { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALREFEN", "AirportDatabase");

    public async Task PreparaAsync(IProgress<string> progresso, CancellationToken ct)
    {
        // A folder that exists but is empty counts as missing; any single entry in it skips the
        // download.
        if (!Directory.Exists(Cartella) || !Directory.EnumerateFileSystemEntries(Cartella).Any())
            await ScaricaAsync(progresso, ct);

        var db = FSUIPCConnection.AirportsDatabase;
        db.MakeRunwaysFolder = Cartella;

        if (!db.DatabaseFilesExist || !db.DatabaseUpToDate)
        {
            progresso.Report("Creazione del database aeroporti...");
            await db.RebuildDatabaseAsync(progresso);
        }
        if (!db.IsLoaded)
        {
            progresso.Report("Caricamento del database aeroporti...");
            // Load runs on a thread-pool thread; the token can only stop it before it starts, not
            // midway.
            await Task.Run(db.Load, ct);
        }
        // Lo si dichiara qui solo quando i file sono davvero caricati.
        FsuipcSimulatore.DatabasePronto = true;
        progresso.Report("Database aeroporti pronto.");
    }

    private async Task ScaricaAsync(IProgress<string> progresso, CancellationToken ct)
    {
        var temporaneo = Path.Combine(Path.GetTempPath(), "VALREFEN_AirportDatabase_" + Guid.NewGuid().ToString("N") + ".zip");
        var cartellaNuova = Cartella + ".nuova";
        try
        {
            // ResponseHeadersRead lets the body stream to disk in 80 KB chunks instead of being
            // buffered whole in memory first.
            using (var risposta = await http.GetAsync(Archivio, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                risposta.EnsureSuccessStatusCode();
                var totale = risposta.Content.Headers.ContentLength;
                await using var origine = await risposta.Content.ReadAsStreamAsync(ct);
                await using var destinazione = File.Create(temporaneo);
                var buffer = new byte[81920];
                long letti = 0, ultimoAvviso = 0;
                int n;
                while ((n = await origine.ReadAsync(buffer, ct)) > 0)
                {
                    await destinazione.WriteAsync(buffer.AsMemory(0, n), ct);
                    letti += n;
                    // Progress is reported at most once per MiB: after 3,200,000 bytes, letti /
                    // 1048576 gives "3 MB", and " di N MB" is added only when the server sent a
                    // Content-Length.
                    if (letti - ultimoAvviso >= 1024 * 1024)
                    {
                        ultimoAvviso = letti;
                        progresso.Report("Download del database aeroporti: " + letti / (1024 * 1024) + " MB"
                                         + (totale is { } t ? " di " + t / (1024 * 1024) + " MB" : ""));
                    }
                }
            }

            progresso.Report("Estrazione del database aeroporti...");
            if (Directory.Exists(cartellaNuova))
                Directory.Delete(cartellaNuova, recursive: true);
            await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(temporaneo, cartellaNuova), ct);

            // Lo zip può contenere i file direttamente o un'unica cartella che li racchiude.
            var radice = cartellaNuova;
            var dentro = Directory.GetDirectories(cartellaNuova);
            // Only a top level with no files and exactly one subfolder makes that subfolder the
            // root; otherwise the extracted folder itself is moved.
            if (Directory.GetFiles(cartellaNuova).Length == 0 && dentro.Length == 1)
                radice = dentro[0];

            // The old folder is deleted only after download and extraction have succeeded, so a
            // failure earlier leaves it untouched.
            if (Directory.Exists(Cartella))
                Directory.Delete(Cartella, recursive: true);
            Directory.CreateDirectory(Path.GetDirectoryName(Cartella)!);
            Directory.Move(radice, Cartella);
        }
        finally
        {
            // An IOException during cleanup is swallowed so that it does not replace an exception
            // from the steps above.
            try { if (File.Exists(temporaneo)) File.Delete(temporaneo); } catch (IOException) { }
            try { if (Directory.Exists(cartellaNuova)) Directory.Delete(cartellaNuova, recursive: true); } catch (IOException) { }
        }
    }
}

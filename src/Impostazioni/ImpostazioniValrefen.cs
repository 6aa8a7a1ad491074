using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalleNor.Impostazioni;

/// <summary>
/// Impostazioni del client.
/// Il token viene cifrato con DPAPI prima di toccare il disco, legato all'utente
/// di Windows corrente: rubare il file non sarebbe sufficiente da solo.
/// </summary>
public sealed class ImpostazioniValrefen
{
    public string Sito { get; set; } = "";
    public string Callsign { get; set; } = "";
    public bool Ricordami { get; set; } = true;
    public string TokenCifrato { get; set; } = "";

    /// <summary>Se proporre casualmente emergenze e guasti durante un volo.</summary>
    public bool EmergenzeCasuali { get; set; } = true;

    /// <summary>Se gli annunci vengono letti a voce alta.</summary>
    public bool VoceCabina { get; set; } = true;

    public static string Percorso => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VALREFEN",
        "impostazioni.json");

    /// <summary>
    /// DPAPI entropy must match between Protect and Unprotect. Changing these bytes makes every
    /// stored token unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("GalleNor.Token");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Uri IndirizzoSito
    {
        get
        {
            // Only absolute https addresses are accepted. Anything else falls back to SitoProva.
            if (Uri.TryCreate(Sito, UriKind.Absolute, out Uri? u)
                && u.Scheme == Uri.UriSchemeHttps)
            {
                // The trailing slash makes relative paths such as GateAeroporti.Percorso resolve
                // inside the site path instead of replacing its last segment.
                return u.AbsoluteUri.EndsWith('/') ? u : new Uri(u.AbsoluteUri + "/");
            }
            return Piattaforma.ClientePiattaforma.SitoProva;
        }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON null, gives default settings instead of
    /// stopping startup.
    /// </summary>
    public static ImpostazioniValrefen Carica()
    {
        try
        {
            if (File.Exists(Percorso))
            {
                return JsonSerializer.Deserialize<ImpostazioniValrefen>(File.ReadAllText(Percorso), Json)
                    ?? new ImpostazioniValrefen();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        return new ImpostazioniValrefen();
    }

    /// <summary>
    /// Creates the folder on first save. IO errors reach the caller.
    /// </summary>
    public void Salva()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Percorso)!);
        File.WriteAllText(Percorso, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// Null when no token is stored or it cannot be decrypted for this Windows user.
    /// </summary>
    public string? LeggiToken()
    {
        if (string.IsNullOrEmpty(TokenCifrato))
        {
            return null;
        }

        try
        {
            byte[] clear = ProtectedData.Unprotect(
                Convert.FromBase64String(TokenCifrato), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // File copiato da un'altra postazione o corrotto: il token è perso,
            // non blocca l'avvio, si riparte dalla schermata di login.
            return null;
        }
    }

    /// <summary>
    /// Null or empty clears the stored token instead of encrypting it.
    /// </summary>
    public void ScriviToken(string? token)
    {
        TokenCifrato = string.IsNullOrEmpty(token)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), Entropia, DataProtectionScope.CurrentUser));
    }
}

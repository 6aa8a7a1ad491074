/*
 * Records built from platform replies: the version check, the login result with token and expiry,
 * and the pilot profile. The constants name the expected values of the version check's Stato.
 */
namespace GalleNor.Piattaforma
{
    /// <summary>Come sta il programma installato rispetto all'ultima release.</summary>
    public sealed record VersioneValrefen(string Stato, string VersioneMinima,
        string UltimaVersione, string Download)
    {
        public const string Valida = "valida";
        public const string Aggiornamento = "aggiornamento";
        public const string NonValida = "non_valida";
    }

    public sealed record RispostaAccesso(string Token, DateTime Scadenza, Pilota Pilota);

    public sealed record Pilota(string Callsign, string Nome, string Cognome, int Grado);
}

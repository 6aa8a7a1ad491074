namespace GalleNor.Piattaforma;

/// <summary>Errore di una chiamata alla piattaforma: lo stato HTTP (0 se la rete è caduta), il codice
/// dell'errore e il messaggio.</summary>
public sealed class ErrorePiattaforma : Exception
{
    public int Stato { get; }
    public string Codice { get; }

    /// <summary>
    /// A 4xx status other than 403 is neither AccessoScaduto nor Temporaneo.
    /// </summary>
    public ErrorePiattaforma(int stato, string codice, string messaggio, Exception? interna = null)
        : base(messaggio, interna)
    {
        // 0 means no HTTP response arrived, and Temporaneo relies on that.
        Stato = stato;
        Codice = codice;
    }

    /// <summary><c>403</c>: l'accesso alla piattaforma non è più valido.</summary>
    public bool AccessoScaduto => Stato == 403;

    /// <summary>Rete caduta (stato 0) o errore del server (5xx).</summary>
    public bool Temporaneo => Stato == 0 || Stato >= 500;
}

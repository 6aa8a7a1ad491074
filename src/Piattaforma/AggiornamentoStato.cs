namespace GalleNor.Piattaforma;

/// <summary>
/// Aggiornamento dello stato del pilota: solo i campi valorizzati vengono cambiati.
/// </summary>
public sealed class AggiornamentoStato
{
    /// <summary>
    /// Null leaves the pilot's state unchanged.
    /// </summary>
    public int? Stato { get; init; }

    public bool AggiornaRete { get; init; }

    public string? Rete { get; init; }

    public bool AggiornaSimulatore { get; init; }

    public string? Simulatore { get; init; }

    public Posizione? Posizione { get; init; }
}

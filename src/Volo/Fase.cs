namespace GalleNor.Volo;

/// <summary>
/// Underlying values follow declaration order, so inserting a phase shifts every later one.
/// </summary>
public enum Fase
{
    Inizializzazione,
    Partenza,
    Rullaggio,
    Decollo,
    InVolo,
    AvvicinamentoFinale,
    Atterraggio,
    Riattaccata,
    Contatto,
    Corsa,
    AlParcheggio,
    Errore,
}

/// <summary>
/// Motivi per cui un volo viene segnato con errore.
/// </summary>
public enum MotivoErrore
{
    /// <summary>Partito da un aeroporto diverso da quello di partenza prenotato.</summary>
    AeroportoPartenzaErrato,

    /// <summary>Volo troppo breve.</summary>
    VoloTroppoBreve,
}

/// <summary>
/// Emergenza assegnata al volo.
/// </summary>
public enum TipoEmergenza
{
    /// <summary>
    /// Explicit values keep these numbers fixed even if members are reordered.
    /// </summary>
    NoEmergency = 0,
    MedicalEmergency = 1,
    AirportClosed = 2,
}

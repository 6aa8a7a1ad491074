using GalleNor.Piattaforma;

namespace GalleNor.Volo;

/// <summary>
/// Piccolo vocabolario di "cosa è successo" rilevabile dalla piattaforma.
/// </summary>
public abstract record Evento
{
}

/// <summary>Passaggio di fase.</summary>
public sealed record CambioFase(Fase Da, Fase A, string Dettaglio) : Evento;

/// <summary>Codice numerico di stato grezzo dalla piattaforma.</summary>
public sealed record StatoPiattaforma(int Stato) : Evento;

/// <summary>Messaggio mostrato dal simulatore, con la sua durata in secondi.</summary>
public sealed record MessaggioSimulatore(string Testo, int Secondi) : Evento;

/// <summary>Errore segnalato durante il volo.</summary>
public sealed record ErroreVolo(MotivoErrore Motivo, string Messaggio) : Evento;

/// <summary>Registrazione terminata.</summary>
public sealed record RegistrazioneConclusa : Evento;

/// <summary>Nota dell'utente o del sistema.</summary>
public sealed record Nota(string Testo) : Evento;

/// <summary>Telex, con gli eventuali minuti associati.</summary>
public sealed record Telex(string Tipo, int? Minuti = null) : Evento;

/// <summary>Vicinanza all'arrivo, con la distanza in miglia nautiche.</summary>
public sealed record VicinoAllArrivo(double DistanzaNm) : Evento;

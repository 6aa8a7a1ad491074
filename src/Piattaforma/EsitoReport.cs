namespace GalleNor.Piattaforma;

/// <summary>
/// Risultato di un report di volo.
/// </summary>
public sealed record EsitoReport(
    bool Ok,
    int Stato,
    bool Valido,
    int Punti,
    int Minuti,
    int? NuovoGrado,
    bool GiaChiuso,
    string? Manutenzione = null,
    bool InTraining = false,
    bool UscitoDalTraining = false,
    int[]? Riconoscimenti = null);

using GalleNor.Piattaforma;
using GalleNor.Volo;

namespace GalleNor.Sessione;

/// <summary>Lo stato di sessione mostrato sopra: fase, volo, simulatore, fase di volo, numero report,
/// ultimo esito, messaggio. Snapshot.</summary>
public sealed record StatoSessione(FaseSessione Fase,
                                   VoloAssegnato Volo,
                                   Fase? FaseVolo,
                                   string Simulatore,
                                   string Rete,
                                   int ReportInAttesa,
                                   EsitoReport UltimoEsito,
                                   string Messaggio,
                                   bool PuoForzareSpegnimento,
                                   string? Emergenza = null,
                                   int[]? IdReportInAttesa = null,
                                   bool ReportRifiutato = false);

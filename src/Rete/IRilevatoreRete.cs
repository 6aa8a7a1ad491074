using GalleNor.Piattaforma;

namespace GalleNor.Rete;

public interface IRilevatoreRete
{
    /// <summary>
    /// Restituisce il motivo da annotare per il volo, oppure null se non c'è
    /// nulla da segnalare.
    /// </summary>
    Task<string?> RilevaAsync(VoloAssegnato volo, CancellationToken ct);
}

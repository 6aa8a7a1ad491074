using GalleNor.Acars;
using GalleNor.Simulatore;
namespace GalleNor.Sessione;

/// <summary>
/// Le scelte della preparazione che servono al volo in corso: voce, gate di partenza, emergenze.
/// </summary>
public sealed class OpzioniSessione
{
    public IVoce? Voce { get; set; }

    /// <summary>Scarica i gate di partenza dal server della compagnia.</summary>
    public Func<CancellationToken, Task<GateAeroporti>> CaricaGate { get; init; }

    /// <summary>Se in volo si generano emergenze a caso.</summary>
    public bool EmergenzeCasuali { get; set; } = true;

    /// <summary>
    /// One instance serves the whole session. Passing in a seeded Random at construction makes its
    /// sequence repeatable.
    /// </summary>
    public Random Caso { get; init; } = new();
}

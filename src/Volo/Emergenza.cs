namespace GalleNor.Volo;

/// <summary>Emergenza estratta per un volo, con i minuti dall'off-block in cui si presenta.</summary>
public sealed record Emergenza(TipoEmergenza Tipo, int MinutiDallOffBlock)
{
    public bool Presente => Tipo != TipoEmergenza.NoEmergency;

    /// <summary>
    /// Shared instance; its minute value of 0 means nothing.
    /// </summary>
    public static Emergenza Nessuna { get; } = new Emergenza(TipoEmergenza.NoEmergency, 0);
}

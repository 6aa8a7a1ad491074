namespace GalleNor.Sessione;

/// <summary>
/// Values follow declaration order, so reordering members changes their numbers.
/// </summary>
public enum FaseSessione
{
    SenzaVolo,
    /// <summary>Volo scelto o ripreso, in attesa che il simulatore sia connesso.</summary>
    AttesaSimulatore,
    /// <summary>Simulatore acceso, ma sta aspettando che i motori siano spenti.</summary>
    AttesaMotoriSpenti,
    /// <summary>Il volo sta venendo tracciato.</summary>
    InRegistrazione,
}

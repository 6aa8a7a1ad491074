namespace GalleNor.Piattaforma;

/// <summary>
/// Codici di stato del volo sulla piattaforma durante la registrazione.
/// </summary>
public static class StatoVolo
{
    public const int InPartenza = 3;
    public const int InVolo = 4;
    public const int Atterrato = 5;
}

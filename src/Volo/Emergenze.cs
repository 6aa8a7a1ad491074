using GalleNor.Piattaforma;

namespace GalleNor.Volo;

/// <summary>
/// Crea scenari di emergenza pseudo-casuali, ma coerenti con il profilo del volo:
/// chi fa un volo breve non ha il tempo materiale di divergere, e i voli VFR
/// liberi non ricevono emergenze.
/// </summary>
public static class Emergenze
{
    private const int PesoNessuna = 70;
    private const int PesoMedica = 15;
    private const int PesoChiuso = 15;
    private const int MarginiMinuti = 20;

    public static Emergenza Estrai(VoloAssegnato volo, Random caso)
    {
        // The draw below needs Ete above 40, since Random.Next throws when its lower bound exceeds
        // the upper.
        if (volo.LiberoVfr || volo.Ete <= 40)
        {
            return Emergenza.Nessuna;
        }

        int n = caso.Next(100);
        // Weights add up to 100: 0–69 gives none, 70–84 medical and 85–99 arrival airport closed.
        TipoEmergenza tipo = n < PesoNessuna ? TipoEmergenza.NoEmergency
            : n < PesoNessuna + PesoMedica ? TipoEmergenza.MedicalEmergency
            : TipoEmergenza.AirportClosed;

        if (tipo == TipoEmergenza.NoEmergency)
        {
            return Emergenza.Nessuna;
        }

        // Keeps 20 minutes clear at each end. An Ete of 100 gives 20 to 79.
        int minuti = caso.Next(MarginiMinuti, volo.Ete - MarginiMinuti);
        return new Emergenza(tipo, minuti);
    }

    /// <summary>Frasi di cabina per il caso medico.</summary>
    public static readonly string[] FrasiCabina =
    {
        "Captain, we have a medical emergency on board.",
        "Sir, a passenger feels unwell. Flight attendants are assisting him.",
        "Captain, a passenger fell unconscious and the situation looks critical. Shall we divert to the closest alternate?"
    };
}

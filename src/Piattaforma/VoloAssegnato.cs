/*
 * Defines immutable records for an assigned flight, with its state, schedule, route data and the
 * related network, airline, pilot, airports, aircraft and load; flight kinds are integer codes
 * held as constants.
 */
namespace GalleNor.Piattaforma;

public sealed record VoloAssegnato(
    int IdVolo,
    int Stato,
    int TipoVolo,
    DateTime? OrarioPartenza,
    int Ete,
    int Distanza,
    int LivelloCrociera,
    string PianoDiVolo,
    int IdTratta,
    Rete Rete,
    Compagnia Compagnia,
    PilotaVolo Pilota,
    Aeroporto Partenza,
    Aeroporto Arrivo,
    Aeroporto Alternato,
    Aereo Aereo,
    Carico Carico,
    string? CallsignVolo = null)
{
    public const int TipoOperativo = 1;
    public const int TipoPosizionamento = 2;
    public const int TipoLiberoIfr = 4;
    public const int TipoLiberoVfr = 5;
    public const int TipoLiberoCargo = 7;

    /// <summary>
    /// True only when TipoVolo is 5, so free IFR (4) and free cargo (7) flights give false.
    /// </summary>
    public bool LiberoVfr => TipoVolo == TipoLiberoVfr;
}

public sealed record Rete(int Id, string Descrizione);
public sealed record Compagnia(int Id, string Nome);
public sealed record PilotaVolo(string Callsign, string Nome, string Cognome, string IvaoVid, string VatsimCid);

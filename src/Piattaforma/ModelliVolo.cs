using System;

namespace GalleNor.Piattaforma
{
    /// <summary>
    /// ICAO, nome e dati opzionali di un aeroporto: Tora (Takeoff Run Available),
    /// CostIndex, quota e coordinate in gradi decimali. Null = dato non disponibile.
    /// </summary>
    public sealed record Aeroporto(string Icao, string Nome,
        int? Tora = null, int? CostIndex = null, int? Quota = null,
        double? Latitudine = null, double? Longitudine = null);

    /// <summary>
    /// Marche e dati tecnici dell'aereo assegnato nel piano di volo.
    /// Marche = codice d'immatricolazione.
    /// VsMin/VsMax/GMin/GMax: limiti di velocità verticale e accelerazione al touchdown.
    /// XCheckSpeed: velocità di riferimento in nodi.
    /// </summary>
    public sealed record Aereo(int Id, string Icao, string Nome, string Marche,
        Motori Motori, double FuelRatio, double ConsumoMinuto, double SogliaMotori,
        int? VsMax, int? VsMin, double? GMax, double? GMin,
        int? XCheckSpeed, string UnitaPeso);

    /// <summary>
    /// Motori: numero e tipo (jet, turboprop, pistoni, elicottero).
    /// </summary>
    public sealed record Motori(int Numero, string Tipo)
    {
        /// <summary>
        /// These values are compared with Tipo ignoring case, so "piston" or "ROTORJET" in the data
        /// still count.
        /// </summary>
        public const string Jet = "Jet";
        public const string Turboprop = "Turboprop";
        /// <summary>
        /// UsaGiriElica matches only this value, ignoring case. Turboprop is not matched, so
        /// propeller RPM applies to piston engines alone.
        /// </summary>
        public const string Pistoni = "Piston";

        /// <summary>
        /// ConRotore matches only this exact value, ignoring case, so any other helicopter type
        /// string yields false.
        /// </summary>
        public const string Elicottero = "RotorJet";

        /// <summary>
        /// Vero per i motori a pistoni: i giri da usare sono quelli dell'elica.
        /// </summary>
        public bool UsaGiriElica => string.Equals(Tipo, Pistoni, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Vero se il tipo appartiene alla famiglia degli elicotteri.
        /// </summary>
        public bool ConRotore => string.Equals(Tipo, Elicottero, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carico del volo: passeggeri, pesi di passeggeri e merci, Zero Fuel Weight,
    /// quantità di carburante a bordo, trip fuel.
    /// UnitaDispatch: unità in cui arrivano ZFW, fuel e trip.
    /// </summary>
    public sealed record Carico(int Passeggeri, int PesoPasseggeri, int PesoMerci,
        int Zfw, int Carburante, int TripFuel, string UnitaDispatch);

    public sealed record EsitoStato(bool Valido, int Stato);
}

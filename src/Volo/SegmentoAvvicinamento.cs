using System;
using System.Collections.Generic;
using System.Linq;

namespace GalleNor.Volo;

/// Accumula in un certo intervallo di quota (un «segmento»)
/// i campioni di velocità verticale e di velocità al suolo, e ne ricava i dati
/// del report: angolo di discesa medio e velocità di discesa media e varianza.
/// Solo i campioni fuori dalla banda da -550 a +450 ft/min entrano in media e varianza.
public sealed class SegmentoAvvicinamento
{
    /// <summary>
    /// Rates strictly between -550 and +450 ft/min are left out, and both bounds count as outside
    /// the band.
    /// </summary>
    public const double BandaVsSuperiore = 450, BandaVsInferiore = -550;
    private const double PiediPerMiglio = 6000;

    private readonly List<(DateTime Tempo, double VsFpm, double GsKt, double QuotaFt)> campioni = new();
    public int Conteggio => campioni.Count;

    public void Aggiungi(DateTime tempo, double vsFpm, double gsKt, double quotaFt)
        => campioni.Add((tempo, vsFpm, gsKt, quotaFt));

    public void Svuota() => campioni.Clear();

    /// (angolo di discesa in gradi, VS media, varianza). Se non ci sono campioni
    /// fuori dalla banda, VS media e varianza valgono 0.
    public (double AngoloGradi, double VsFpmMedia, double VsVarianzaFpm) Calcola()
    {
        if (campioni.Count == 0) return (0, 0, 0);

        double angolo = 0;
        // Horizontal distance in nm is mean ground speed times elapsed hours. Height lost is
        // turned into nm at 6000 ft each.
        double durataOre = (campioni[^1].Tempo - campioni[0].Tempo).TotalHours;
        double miglia = campioni.Average(c => c.GsKt) * durataOre;
        double quotaDiDiscesa = campioni[0].QuotaFt - campioni[^1].QuotaFt;
        double discesaMiglia = quotaDiDiscesa / PiediPerMiglio;
        // For example, 1000 ft lost over 3 nm gives atan(0.1667 / 3) ≈ 3.2°. One sample or zero
        // ground speed gives no distance and an angle of 0.
        if (miglia > 0) angolo = Math.Atan(discesaMiglia / miglia) * 180 / Math.PI;

        var validi = campioni.Select(c => c.VsFpm).Where(v => v >= BandaVsSuperiore || v <= BandaVsInferiore).ToList();
        if (validi.Count == 0) return (angolo, 0, 0);
        double media = validi.Average();
        // This is the sample standard deviation (n − 1): -600 and -800 give 141.4. A single value
        // gives -1.
        double varianza = validi.Count > 1
            ? Math.Sqrt(validi.Sum(v => (v - media) * (v - media)) / (validi.Count - 1))
            : -1;
        return (angolo, media, varianza);
    }
}

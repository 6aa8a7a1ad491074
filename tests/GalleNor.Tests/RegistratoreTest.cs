using GalleNor.Piattaforma;
using GalleNor.Volo;
using Xunit;

namespace GalleNor.Tests;

/// <summary>
/// Feeds recorded samples straight into Registratore and its helper classes, with no session and no
/// site.
/// </summary>
public class RegistratoreTest
{
    [Theory]
    [InlineData(5, true, "IVAO")]
    [InlineData(6, false, "OFFLINE")]
    public void PiuDiCinqueCaduteDiReteRendonoIlVoloOffline(int cadute, bool online, string rete)
    {
        // Network drops start at sample 5 and fall on odd indexes only, each separated by an
        // online sample, so every "" is a separate drop. With cadute 5 the drops are at indexes 5,
        // 7, 9, 11 and 13. With 6 the list adds index 15, and the flight becomes offline.
        var campioni = Dati.Campioni().Select((c, i) => c with { Rete = i >= 5 && i < 5 + 2 * cadute && i % 2 == 1 ? "" : "IVAO" });
        var registratore = new Registratore(Dati.Volo());
        foreach (var c in campioni) registratore.Avanza(c);

        Assert.Equal(Fase.AlParcheggio, registratore.Fase);
        Assert.Equal((online, rete), (registratore.Report.IsOnline, registratore.Report.OnlineNetwork));
    }

    [Fact]
    public void IlSegmentoDiAvvicinamentoMediaSoloFuoriDallaBanda()
    {
        var segmento = new SegmentoAvvicinamento();
        Assert.Equal((0, 0, 0), segmento.Calcola());

        // A single sample gives angle 0 and deviation -1, and its rate is not averaged.
        segmento.Aggiungi(Dati.T0, SegmentoAvvicinamento.BandaVsInferiore, 120, 3000);
        Assert.Equal((0, -550, -1), segmento.Calcola());

        segmento.Svuota();
        segmento.Aggiungi(Dati.T0, -600, 120, 3000);
        segmento.Aggiungi(Dati.T0.AddSeconds(30), -800, 120, 2650);
        // The third sample lies just inside the band, so only -600 and -800 are averaged, giving
        // -700. Their deviation is √((100² + 100²) / 1) = √20000, which shows the n−1 divisor. The
        // angle still uses the altitude drop from 3000 ft to 2300 ft.
        segmento.Aggiungi(Dati.T0.AddSeconds(60), SegmentoAvvicinamento.BandaVsSuperiore - 1, 120, 2300);
        var (angolo, media, deviazione) = segmento.Calcola();
        // 700 ft lost over 2 nm.
        Assert.Equal(Math.Atan(700.0 / 6000 / 2) * 180 / Math.PI, angolo, 9);
        Assert.Equal(-700, media);
        Assert.Equal(Math.Sqrt(20000), deviazione, 9);
    }

    [Fact]
    public void LeEmergenzeNonToccanoIVoliVfrLiberiEQuelliBrevi()
    {
        // Seeds 0–99 with a planned time of 100 minutes. Every emergency drawn starts between 20
        // and 79 minutes after off-block, and exactly two types appear.
        var estratte = Enumerable.Range(0, 100).Select(s => Emergenze.Estrai(Dati.Volo(ete: 100), new Random(s))).Where(e => e.Presente).ToList();
        Assert.All(estratte, e => Assert.InRange(e.MinutiDallOffBlock, 20, 79));
        Assert.Equal(2, estratte.Select(e => e.Tipo).Distinct().Count());

        Assert.All(Enumerable.Range(0, 100), s =>
        {
            Assert.Same(Emergenza.Nessuna, Emergenze.Estrai(Dati.Volo(ete: 300, tipo: VoloAssegnato.TipoLiberoVfr), new Random(s)));
            Assert.Same(Emergenza.Nessuna, Emergenze.Estrai(Dati.Volo(ete: 40), new Random(s)));
        });
    }

    [Fact]
    public void LaDistanzaDallArrivoSegueIlSemiverseno()
    {
        var volo = Dati.Volo();
        var registratore = new Registratore(volo);
        // Exactly one degree of latitude south of LIMC, on the same meridian, comes to 60.04 nm.
        var campione = Dati.Campioni()[0] with { Latitudine = 44.63, Longitudine = 8.72 };
        Assert.Equal(60.04, registratore.DistanzaArrivoNm(campione), 2);

        var senzaCoordinate = new Registratore(volo with { Arrivo = volo.Arrivo with { Latitudine = null } });
        // If the arrival has no latitude, the distance is infinite rather than zero.
        Assert.Equal(double.PositiveInfinity, senzaCoordinate.DistanzaArrivoNm(campione));
    }
}

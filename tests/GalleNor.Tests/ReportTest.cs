using GalleNor.Piattaforma;
using GalleNor.Report;
using Xunit;

namespace GalleNor.Tests;

/// <summary>
/// Sends reports that are already saved in the archive through a Banco, and checks when they are
/// retried and when they are removed.
/// </summary>
public class ReportTest
{
    private const string Accettato = "{\"ok\":true,\"stato\":200,\"valido\":true,\"punti\":120,\"minuti\":35,\"nuovoGrado\":3,\"giaChiuso\":false}";

    [Fact]
    public async Task UnReportAccettatoVieneTolto()
    {
        await using var banco = new Banco();
        banco.Sito.Risposte["Report.ashx"] = _ => (200, Accettato);
        // A report waiting in the archive goes out at the first step, even though no flight is
        // loaded.
        banco.Archivio.SalvaReport(new DatiReport { IdFlight = 7, OffBlockTime = Dati.T0 });

        await banco.Passo();

        var inviato = Assert.Single(banco.Sito.Di("Report.ashx"));
        Assert.Equal(7, (int)inviato!["idVolo"]!);
        Assert.Equal(7, (int)inviato["report"]!["IdFlight"]!);
        Assert.Empty(banco.Archivio.ReportInAttesa());
        // Riconoscimenti is left out of the comparison, because the site's answer does not carry
        // it.
        Assert.Equal(new EsitoReport(true, 200, true, 120, 35, 3, false), banco.Sessione.Stato.UltimoEsito with { Riconoscimenti = null });
    }

    [Fact]
    public async Task UnReportRifiutatoSiRitentaSoloARichiesta()
    {
        await using var banco = new Banco();
        banco.Sito.Risposte["Report.ashx"] = _ => (400, "{\"errore\":\"report_non_valido\",\"messaggio\":\"Tempi mancanti.\"}");
        banco.Archivio.SalvaReport(new DatiReport { IdFlight = 7 });
        // Even 240 s later the refused report is not sent again. Only InviaReportOra sends it once
        // more.
        await banco.Passo(120);
        await banco.Passo(120);

        Assert.Single(banco.Sito.Di("Report.ashx"));
        Assert.True(banco.Sessione.Stato.ReportRifiutato);
        Assert.Contains("Tempi mancanti.", banco.Sessione.Stato.Messaggio);

        banco.Sessione.InviaReportOra();
        await banco.Passo();
        Assert.Equal(2, banco.Sito.Di("Report.ashx").Count);
    }

    [Fact]
    public async Task UnErroreTemporaneoSiRitentaDopoLIntervallo()
    {
        await using var banco = new Banco();
        banco.Sito.Risposte["Report.ashx"] = _ => (503, "{}");
        banco.Archivio.SalvaReport(new DatiReport { IdFlight = 7 });
        // The second attempt does not come 30 s after the 503, but it does come at 60 s. The
        // report stays in the archive until it is accepted.
        await banco.Passo(30);
        await banco.Passo(30);
        Assert.Single(banco.Sito.Di("Report.ashx"));
        Assert.False(banco.Sessione.Stato.ReportRifiutato);

        await banco.Passo();
        Assert.Equal(2, banco.Sito.Di("Report.ashx").Count);
        Assert.Single(banco.Archivio.ReportInAttesa());
    }
}

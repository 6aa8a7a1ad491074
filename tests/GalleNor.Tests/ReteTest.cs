using GalleNor.Rete;
using Xunit;

namespace GalleNor.Tests;

/// <summary>
/// Checks the order in which RilevatoreRete tries each network, using a SayIntentions folder made
/// just for the test.
/// </summary>
public class ReteTest
{
    [Fact]
    public async Task LaReteSiCercaSuIvaoPoiVatsimPoiSayIntentions()
    {
        var sito = new SitoFinto();
        var cartella = Dati.Cartella();
        var rilevatore = new RilevatoreRete(new HttpClient(sito)) { CartellaSayIntentions = cartella };
        var volo = Dati.Volo();
        // Userid 123456 is the pilot's IVAO id in Dati.Volo. Because SitoFinto matches only the
        // last path segment, the same "whazzup" response answers every lookup that ends in that
        // segment.
        sito.Risposte["whazzup"] = _ => (200, "{\"clients\":{\"pilots\":[{\"userId\":123456}]}}");
        sito.Risposte["status"] = _ => (200, "{}");
        Assert.Equal("IVAO", await rilevatore.RilevaAsync(volo, default));

        sito.Risposte["whazzup"] = _ => (200, "{\"clients\":{\"pilots\":[{\"userId\":5}]}}");
        Assert.Equal("VATSIM", await rilevatore.RilevaAsync(volo, default));

        // A failed lookup is no network.
        sito.Risposte["whazzup"] = _ => (500, "non json");
        sito.Risposte["status"] = _ => (404, "{}");
        Assert.Null(await rilevatore.RilevaAsync(volo, default));

        // SayIntentions knows the flight by its number under another airline's prefix.
        var file = Path.Combine(cartella, "flight.json");
        // Only the number 1234 and the route LIRF–LIMC match the booked flight.
        File.WriteAllText(file, "{\"flight_details\":{\"callsign_icao\":\"DLH1234\",\"current_flight\":"
            + "{\"flight_origin\":\"LIRF\",\"flight_destination\":\"LIMC\"}}}");
        Assert.Equal("SAYINT", await rilevatore.RilevaAsync(volo, default));

        // A file last written a day ago is ignored, and no network is found.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-1));
        Assert.Null(await rilevatore.RilevaAsync(volo, default));
    }
}

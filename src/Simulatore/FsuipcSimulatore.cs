/*
 * Reads flight data through FSUIPC and converts raw offsets into a Campione in knots, feet,
 * degrees and kilograms. All reading offsets belong to the "VALREFEN" group, including four N1 and
 * four propeller-RPM offsets created in the constructor, and Leggi processes that group in a
 * single call before converting each value. On-screen messages use their own writable group, so
 * sending one does not process the reading offsets. ProvaConnessione must open the connection
 * before Leggi, which throws SimulatoreNonDisponibile when it is closed and closes it on any
 * FSUIPC failure. The static DatabasePronto flag gates the airport lookup, which is done only
 * while on the ground.
 */
using System.Diagnostics;
using System.Linq;
using FSUIPC;

namespace GalleNor.Simulatore;

/// <summary>
/// Il simulatore letto tramite FSUIPC: il gruppo &quot;VALREFEN&quot; per i dati di volo, il gruppo
/// &quot;VALREFEN_messaggio&quot; per i messaggi sullo schermo.
/// </summary>
public sealed class FsuipcSimulatore : ISimulatore, IDisposable
{
    private const string Gruppo = "VALREFEN";
    private const string GruppoMessaggio = "VALREFEN_messaggio";
    /// <summary>
    /// The N1 and GiriElica arrays always hold four entries, whatever the aircraft.
    /// </summary>
    public const int MotoriMassimi = 4;

    private const double MetriInPiedi = 3.28084;
    /// <summary>
    /// 2³² as a double, for scaling 32-bit fractions of a circle: a pruaVera of 1073741824 × 360 /
    /// 2³² gives 90°.
    /// </summary>
    private const double DueAlla32 = 4294967296.0;

    /// <summary>Lo decide <see cref="DatabaseAeroporti"/> quando i file sono stati scaricati e caricati.
    /// Fino ad allora non si cerca il luogo dell'aereo.</summary>
    public static volatile bool DatabasePronto;

    // Offset di FSUIPC.
    private readonly Offset<int> velocitaIndicata = new(Gruppo, 0x02BC);    // nodi, CAS × 128
    private readonly Offset<int> velocitaSuolo = new(Gruppo, 0x02B4);        // m/s × 65536
    private readonly Offset<long> quota = new(Gruppo, 0x0570);                // metri: a 3,28084 ft/m si prendono i piedi
    private readonly Offset<uint> radioaltimetro = new(Gruppo, 0x31E4);      // metri × 65536
    private readonly Offset<int> variometro = new(Gruppo, 0x02C8);            // m/s × 256 da moltiplicare per 60
    private readonly Offset<int> variometroContatto = new(Gruppo, 0x030C);   // stesso calcolo, al contatto
    private readonly Offset<short> fattoreCarico = new(Gruppo, 0x11BA);       // × 0,0016
    private readonly Offset<short> fattoreCaricoContatto = new(Gruppo, 0x11B8);
    private readonly Offset<ushort> mach = new(Gruppo, 0x11C6);               // / 20480
    private readonly Offset<short> aTerra = new(Gruppo, 0x0366);              // 1 a terra
    private readonly Offset<byte> stallo = new(Gruppo, 0x036C);
    private readonly Offset<byte> sovravelocita = new(Gruppo, 0x036D);

    private readonly Offset<double>[] n1 = new Offset<double>[MotoriMassimi];         // percento

    private readonly Offset<double>[] giriElica = new Offset<double>[MotoriMassimi];  // RPM

    private readonly Offset<uint> pruaVera = new(Gruppo, 0x0580);             // 360/2³² gradi
    private readonly Offset<short> declinazione = new(Gruppo, 0x02A0);        // × 360/65536
    private readonly Offset<int> rollio = new(Gruppo, 0x057C);                // 360/2³²
    private readonly Offset<int> beccheggio = new(Gruppo, 0x0578);            // 360/2³² da negare
    private readonly Offset<long> latitudine = new(Gruppo, 0x0560);           // da far leggere alla classe FsLatitude
    private readonly Offset<long> longitudine = new(Gruppo, 0x0568);
    private readonly Offset<short> visibilita = new(Gruppo, 0x0E8A);          // centesimi di miglio
    private readonly Offset<short> ceiling = new(Gruppo, 0x0EA2);             // piedi
    private readonly Offset<ushort> ventoDirezione = new(Gruppo, 0x0E92);     // 360/2¹⁶
    private readonly Offset<short> ventoVelocita = new(Gruppo, 0x0E90);
    private readonly Offset<int> zfw = new(Gruppo, 0x3BFC);                   // × 0,453592 / 256
    private readonly Offset<string> nomeAereo = new(Gruppo, 0x3D00, 256);
    private readonly Offset<short> pausa = new(Gruppo, 0x0264);

    // Il gruppo di scrittura per i messaggi sullo schermo: il testo e la sua durata in secondi.
    private readonly Offset<string> testoMessaggio = new(GruppoMessaggio, 0x3380, 128, writable: true);
    private readonly Offset<short> durataMessaggio = new(GruppoMessaggio, 0x32FA, writable: true);

    public FsuipcSimulatore()
    {
        for (var i = 0; i < MotoriMassimi; i++)
        {
            // Each engine is 0x100 further on: engine 2 (i = 1) reads N1 at 0x2100 and RPM at
            // 0x2500.
            n1[i] = new Offset<double>(Gruppo, 0x2000 + 0x100 * i);
            giriElica[i] = new Offset<double>(Gruppo, 0x2400 + 0x100 * i);
        }
    }

    /// <summary>
    /// This reflects the static FSUIPC connection, so every instance sees the same state.
    /// </summary>
    public bool Connesso => FSUIPCConnection.IsOpen;

    public string Nome
    {
        get
        {
            if (!FSUIPCConnection.IsOpen)
                return "";
            try
            {
                // A running X-Plane process is checked first and its major file version appended;
                // if reading MainModule throws, the bare name is returned.
                var xp = Process.GetProcessesByName("X-Plane");
                if (xp.Length > 0)
                {
                    try { return "X-Plane " + xp[0].MainModule?.FileVersionInfo.FileMajorPart; }
                    catch (Exception) { return "X-Plane"; }
                }
                return FSUIPCConnection.FlightSimVersionConnected.Simulator.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public bool ProvaConnessione()
    {
        if (FSUIPCConnection.IsOpen)
            return true;
        try
        {
            FSUIPCConnection.Open();
            return true;
        }
        catch (FSUIPCException)
        {
            // Closing on failure leaves the shared connection fully closed, so a later attempt
            // starts again from Open.
            FSUIPCConnection.Close();
            return false;
        }
    }

    public Campione Leggi()
    {
        if (!FSUIPCConnection.IsOpen)
            throw new SimulatoreNonDisponibile("Simulatore non collegato.");
        double carburante;
        try
        {
            // A single Process call refreshes every offset in the group; the values below are read
            // from that snapshot, while fuel comes from PayloadServices after its own refresh.
            FSUIPCConnection.Process(Gruppo);
            FSUIPCConnection.PayloadServices.RefreshData();
            carburante = FSUIPCConnection.PayloadServices.FuelWeightKgs;
        }
        catch (FSUIPCException e)
        {
            // Closing here makes Connesso false and lets a later ProvaConnessione reopen the link.
            FSUIPCConnection.Close();
            throw new SimulatoreNonDisponibile("Collegamento con il simulatore perso: " + e.Message, e);
        }

        var prua = Normalizza(pruaVera.Value * 360.0 / DueAlla32);
        var declinazioneGradi = declinazione.Value * 360.0 / 65536;
        var aTerraValore = aTerra.Value == 1;

        // Worked conversions: velocitaIndicata 32000 / 128 = 250 kt; fattoreCarico 625 / 625 = 1.0
        // g; variometro −256 × 60 × 3.28084 / 256 ≈ −197 fpm; mach 16384 / 20480 = 0.80. Touchdown
        // vertical speed keeps four decimals, while the live value is rounded to whole fpm.
        // Magnetic heading subtracts the declination from true heading, rounds, then wraps into
        // 0–360. Luogo is looked up only when aTerra reads exactly 1.
        return new Campione
        {
            Tempo = DateTime.UtcNow,
            InPausa = pausa.Value != 0,
            ATerra = aTerraValore,
            QuotaFt = Math.Truncate(quota.Value / DueAlla32 * MetriInPiedi),
            RadioaltimetroFt = Math.Round(radioaltimetro.Value / 65536.0 * MetriInPiedi),
            VelocitaIndicataKt = Math.Round(velocitaIndicata.Value / 128.0),
            VelocitaSuoloKt = Math.Round(velocitaSuolo.Value / 65536.0 * 1.943844),
            VariometroFpm = Math.Round(variometro.Value * 60 * MetriInPiedi / 256),
            VariometroContattoFpm = Math.Round(variometroContatto.Value * 60 * MetriInPiedi / 256, 4),
            FattoreCarico = fattoreCarico.Value / 625.0,
            FattoreCaricoContatto = fattoreCaricoContatto.Value / 625.0,
            Mach = Math.Round(mach.Value / 20480.0, 2),
            Stallo = stallo.Value != 0,
            Sovravelocita = sovravelocita.Value != 0,
            PruaVera = prua,
            PruaMagnetica = Normalizza(Math.Round(prua - declinazioneGradi)),
            Rollio = rollio.Value * 360.0 / DueAlla32,
            Beccheggio = -beccheggio.Value * 360.0 / DueAlla32,
            Latitudine = new FsLatitude(latitudine.Value).DecimalDegrees,
            Longitudine = new FsLongitude(longitudine.Value).DecimalDegrees,
            VisibilitaM = visibilita.Value / 100.0 * 1609.344,
            CeilingFt = ceiling.Value,
            VentoDirezione = Math.Round(ventoDirezione.Value * 360.0 / 65536),
            VentoKt = ventoVelocita.Value,
            ZfwKg = Math.Round(zfw.Value / 256.0 * 0.453592),
            CarburanteKg = carburante,
            NomeAereo = (nomeAereo.Value ?? "").Trim(),
            N1 = n1.Select(o => o.Value).ToArray(),
            GiriElica = giriElica.Select(o => o.Value).ToArray(),
            Luogo = aTerraValore ? LuogoAttuale() : null,
        };
    }

    /// <summary>
    /// Returns null until DatabasePronto is set, when no airport matches the aircraft position, or
    /// when the lookup throws; runway, length and gate can each be null on their own.
    /// </summary>
    private static Luogo? LuogoAttuale()
    {
        if (!DatabasePronto)
            return null;
        try
        {
            var info = FSUIPCConnection.AirportsDatabase.Airports.GetPlayerLocation(AirportComponents.All);
            if (info?.Airport is null)
                return null;
            return new Luogo(
                info.Airport.ICAO,
                info.Runway?.ID.ToString(),
                info.Runway?.LengthMetres,
                info.Gate?.Number.ToString());
        }
        catch (Exception)
        {
            return null;   // database non caricato o non ancora pronto
        }
    }

    /// <summary>Mostra un testo sullo schermo del simulatore per il numero di secondi dato (da 1 a 120),
    /// tagliato a 127 caratteri.</summary>
    public void MostraMessaggio(string testo, int secondi)
    {
        if (!FSUIPCConnection.IsOpen)
            return;
        try
        {
            testoMessaggio.Value = testo.Length > 127 ? testo[..127] : testo;
            // The clamp keeps the duration within 1–120 s: 0 becomes 1 and 300 becomes 120.
            durataMessaggio.Value = (short)Math.Clamp(secondi, 1, 120);
            FSUIPCConnection.Process(GruppoMessaggio);
        }
        catch (FSUIPCException)
        {
            // Il messaggio è accessorio: se la scrittura fallisce il volo continua.
        }
    }

    /// <summary>
    /// The +360 handles negatives: −10 % 360 is −10 in C#, adding 360 gives 350, and the final %
    /// turns an exact 360 into 0.
    /// </summary>
    private static double Normalizza(double gradi) => ((gradi % 360) + 360) % 360;

    public void Dispose()
    {
        // This closes the static connection, which every instance of this class shares.
        if (FSUIPCConnection.IsOpen)
            FSUIPCConnection.Close();
    }
}

/// <summary>
/// Leggi throws this both when the live link is lost and when a recording runs out.
/// </summary>
public sealed class SimulatoreNonDisponibile(string messaggio, Exception? interna = null)
    : Exception(messaggio, interna);

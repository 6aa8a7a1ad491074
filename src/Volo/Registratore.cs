/*
 * Drives one flight as a state machine: each simulator sample goes through Avanza, which returns
 * the events to publish. Controlli accumulates seconds spent over the limits and the flight's
 * extremes, Fasi moves the phase forward and fills Report, and Concludi turns the running totals
 * into report fields once the aircraft is parked. The phases run from the stand through takeoff,
 * cruise, approach, landing and rollout, with a go-around looping back to cruise. Errore and
 * AlParcheggio are final. timerFase is shared by several phases and is reset on each transition
 * that uses it. ForzaSpegnimento only takes effect during the rollout phase.
 */
using System;
using System.Collections.Generic;
using GalleNor.Piattaforma;
using GalleNor.Report;
using GalleNor.Simulatore;

namespace GalleNor.Volo;

/// Registratore: l'automa che, volo per volo, segue l'aereo dal posteggio
/// all'arrivo e compila il report.
/// Riceve i campioni dal simulatore e risponde con eventi: cambi di fase,
/// segnalazioni da portare al pilota, il report concluso o l'errore di volo.
public sealed class Registratore
{
    private const double VelocitaRullaggioKt = 5, AltezzaRotoreFt = 50;
    private const double SogliaN1Acceso = 10, SogliaGiriAccesi = 100;
    private const double QuotaInVoloFt = 300, QuotaInVoloRotoreFt = 50;
    private const double QuotaMassimaDiscesaFt = 10000;
    /// <summary>
    /// These rates are in ft per second and are compared with rateo, which comes from the change in
    /// altitude, not from the variometer in ft/min. For example, -8 ft/s is a 480 ft/min descent.
    /// </summary>
    private const double DiscesaFtSecondo = -8, SalitaRiattaccataFtSecondo = 12, SalitaFineRiattaccataFtSecondo = 0.5;
    /// <summary>
    /// A condition must hold for 20 seconds of simulated time in a row; any sample that breaks it
    /// resets timerFase to 0.
    /// </summary>
    private const double SecondiPerCambioFase = 20;
    private const double AltezzaAtterraggioFt = 3500;
    /// <summary>
    /// The upper band is measured from the arrival elevation; the middle and lower bands use the
    /// radio altimeter.
    /// </summary>
    private const double SegmentoAlto = 3000, SegmentoMedio = 1000, SegmentoBasso = 400, SegmentoFine = 50;
    private const double AltezzaRiattaccataMassimaFt = 3000;
    private const int DisconnessioniMassime = 5;
    private const double RollioMassimo = 60, CabrataMassima = 25, PicchiataMassima = 30;
    /// <summary>
    /// Caps the time credited to one sample, so a 30 s gap between samples counts as only 5 s.
    /// </summary>
    private const double PassoMassimoSecondi = 5;
    /// <summary>
    /// Compared against the time from off-block to the first sample after touchdown.
    /// </summary>
    private static readonly TimeSpan DurataMinima = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan RitardoDaSegnalare = TimeSpan.FromMinutes(15);
    private const double DistanzaGateNm = 100;

    private readonly VoloAssegnato volo;
    private readonly int numeroMotori;
    private readonly bool giriElica;
    /// <summary>
    /// Per-aircraft limits, with defaults filled in by the constructor when the aircraft gives no
    /// value.
    /// </summary>
    private readonly double gMax, gMin, vsMax, vsMin, velocitaControllo, quotaArrivoFt;

    /// <summary>
    /// Stays null until the first sample arrives, so the first step is worth 0 seconds.
    /// </summary>
    private DateTime? ultimoTempo;
    private double? quotaPrecedente;
    private double timerFase;
    /// <summary>
    /// One-shot flags: once set, they stay true for the rest of the flight, including after a
    /// go-around.
    /// </summary>
    private bool forzaSpegnimento, statoInVoloInviato, ritardoValutato, vicinoSegnalato;
    /// <summary>
    /// Running totals, in seconds, of time spent beyond each limit.
    /// </summary>
    private double sovravelocita, gEccessivo, vsEccessiva, rollioEccessivo, beccheggioEccessivo, usura, stallo;
    private bool eraOnline;
    private int disconnessioni;
    private string? ultimaRete;
    /// <summary>
    /// The G extremes start at 1 and the others at 0, so the recorded maximum vertical speed is
    /// never below 0 and the minimum is never above 0.
    /// </summary>
    private double vsMassima, vsMinima, iasMassima, machMassimo, gMassimo = 1, gMinimo = 1;
    /// <summary>
    /// One slot per tracked engine, so the length is between 1 and 4.
    /// </summary>
    private readonly double[] n1Massimo, giriMassimi;

    /// <summary>
    /// Hold the samples for the three approach bands; they are filled during Atterraggio and
    /// emptied on a go-around.
    /// </summary>
    private readonly SegmentoAvvicinamento segmento1 = new(), segmento2 = new(), segmento3 = new();

    public DatiReport Report { get; } = new();
    public Fase Fase { get; private set; }
    public bool PuoForzareSpegnimento => Fase == Fase.Corsa;

    public Registratore(VoloAssegnato volo)
    {
        this.volo = volo;
        var aereo = volo.Aereo;
        // Only engines 1 to 4 are tracked, but EngineCount below keeps the raw count: an aircraft
        // with 6 engines reports 6 and tracks 4.
        numeroMotori = Math.Clamp(aereo.Motori.Numero, 1, 4);
        giriElica = aereo.Motori.UsaGiriElica;
        gMax = aereo.GMax ?? 2.5;
        gMin = aereo.GMin ?? -1.0;
        vsMax = aereo.VsMax ?? 5000;
        vsMin = aereo.VsMin ?? -5000;
        // A speed that is null, zero or negative falls back to 80 kt.
        velocitaControllo = aereo.XCheckSpeed is { } v and > 0 ? v : 80;
        // A missing arrival elevation is treated as 0 ft, so the approach heights become absolute
        // altitudes.
        quotaArrivoFt = volo.Arrivo.Quota ?? 0;
        n1Massimo = new double[numeroMotori];
        giriMassimi = new double[numeroMotori];
        Report.IdFlight = volo.IdVolo;
        Report.Callsign = volo.Pilota.Callsign;
        Report.EngineType = aereo.Motori.Tipo;
        Report.EngineCount = aereo.Motori.Numero;
        // These placeholders stay in place unless a sample supplies a location at departure or at
        // touchdown.
        Report.DepartedAirport = "Not Detected";
        Report.ArrivedAirport = "Not Detected";
    }

    /// Dal posteggio si parte a motori spenti: un aereo già con il gruppo in
    /// moto non prende il volo dall'inizio.
    public static bool PuoIniziare(VoloAssegnato volo, Campione c)
    {
        // Free VFR flights skip the engine check.
        if (volo.LiberoVfr) return true;
        int n = Math.Clamp(volo.Aereo.Motori.Numero, 1, 4);
        for (int i = 0; i < n; i++)
            if (Acceso(volo.Aereo.Motori.UsaGiriElica, c, i)) return false;
        return true;
    }

    public void ForzaSpegnimento() => forzaSpegnimento = true;

    /// Elabora un campione e restituisce gli eventi da pubblicare.
    public IReadOnlyList<Evento> Avanza(Campione c)
    {
        var eventi = new List<Evento>();
        // Once the flight is parked or has failed, every later sample produces no events and
        // changes no state.
        if (Fase is Fase.AlParcheggio or Fase.Errore) return eventi;

        // A clock that runs backwards gives a step of 0, and a long gap is capped at 5 s.
        double passo = ultimoTempo is null ? 0 : Math.Clamp((c.Tempo - ultimoTempo.Value).TotalSeconds, 0, PassoMassimoSecondi);
        // The timestamp is updated even while paused, so the paused interval is not credited when
        // the flight resumes.
        ultimoTempo = c.Tempo;
        // In pausa il tempo non scorre: timer, controlli e velocità di salita
        // si fermano, così messa in pausa non falsa report né fa scattare le fasi.
        if (c.InPausa) return eventi;
        // The rate is in ft per second from consecutive unpaused samples. For example, going from
        // 1000 ft to 960 ft over 5 s gives -8.
        double rateo = quotaPrecedente is { } q && passo > 0 ? (c.QuotaFt - q) / passo : 0;
        var quotaPrima = quotaPrecedente;
        quotaPrecedente = c.QuotaFt;

        // No limits or extremes are tracked until the departure airport has been checked.
        if (Fase != Fase.Inizializzazione) Controlli(c, passo);
        Fasi(c, passo, rateo, quotaPrima, eventi);
        return eventi;
    }

    /// Controlli di sicurezza: sovravelocità, sforzi e forze eccessivi, stallo, usura, rete.
    private void Controlli(Campione c, double passo)
    {
        // Time over the limits only counts from taxi onward (by the Fase ordering); the extremes
        // and the network state are tracked in every phase after initialisation.
        if (Fase >= Fase.Rullaggio)
        {
            if (c.Sovravelocita) sovravelocita += passo;
            if (c.FattoreCarico > gMax || c.FattoreCarico < gMin) gEccessivo += passo;
            if (c.VariometroFpm > vsMax || c.VariometroFpm < vsMin) vsEccessiva += passo;
            if (Math.Abs(c.Rollio) > RollioMassimo) rollioEccessivo += passo;
            if (c.Beccheggio > CabrataMassima || c.Beccheggio < -PicchiataMassima) beccheggioEccessivo += passo;
            if (c.Stallo) stallo += passo;
            if (volo.Aereo.SogliaMotori > 0)
                for (int i = 0; i < numeroMotori; i++)
                    if (ValoreMotore(c, i) > volo.Aereo.SogliaMotori) { usura += passo; break; }
        }

        bool online = !string.IsNullOrEmpty(c.Rete);
        // Counts a disconnection on each change from online to offline.
        if (eraOnline && !online) disconnessioni++;
        if (online) ultimaRete = c.Rete;
        eraOnline = online;

        Report.FuelConsumption = Intero(Report.OffBlockFuel - c.CarburanteKg);
        for (int i = 0; i < numeroMotori; i++)
        {
            n1Massimo[i] = Math.Max(n1Massimo[i], c.N1Motore(i));
            giriMassimi[i] = Math.Max(giriMassimi[i], c.GiriMotore(i));
        }
        gMassimo = Math.Max(gMassimo, c.FattoreCarico);
        gMinimo = Math.Min(gMinimo, c.FattoreCarico);
        vsMassima = Math.Max(vsMassima, c.VariometroFpm);
        vsMinima = Math.Min(vsMinima, c.VariometroFpm);
        iasMassima = Math.Max(iasMassima, c.VelocitaIndicataKt);
        machMassimo = Math.Max(machMassimo, c.Mach);
    }

    private void Fasi(Campione c, double passo, double rateo, double? quotaPrima, List<Evento> eventi)
    {
        switch (Fase)
        {
            case Fase.Inizializzazione:
            {
                var partenza = volo.Partenza.Icao;
                var luogo = c.Luogo?.Icao;
                // With no location data the flight still proceeds; only a note is emitted.
                if (luogo is not null)
                {
                    if (!string.Equals(luogo, partenza, StringComparison.OrdinalIgnoreCase))
                    {
                        // Wrong airport: the flight goes to Errore and the departure events below
                        // are not sent.
                        Errore(eventi, MotivoErrore.AeroportoPartenzaErrato,
                            $"Sei a {luogo} ma il volo parte da {partenza}: spostati all'aeroporto di partenza e ricarica il volo.");
                        break;
                    }
                    Report.DepartedAirport = luogo.ToUpperInvariant();
                    Report.DepartureGate = c.Luogo!.Gate ?? "";
                }
                else
                    eventi.Add(new Nota("Aeroporto di partenza non verificabile (database aeroporti di FSUIPC non disponibile)."));
                eventi.Add(new StatoPiattaforma(StatoVolo.InPartenza));
                eventi.Add(new Telex("benvenuto"));
                eventi.Add(new MessaggioSimulatore($"VALREFEN: registrazione iniziata per il volo {volo.IdVolo}", 15));
                // The check and the move to Partenza both happen on the first unpaused sample.
                Cambia(eventi, Fase.Partenza, c);
                break;
            }
            case Fase.Partenza:
                // Rewritten on every sample at the stand, so it keeps the fuel from the last
                // sample before the aircraft moves.
                Report.OffBlockFuel = Intero(c.CarburanteKg);
                // Because && binds tighter than ||, this fires either when moving on the ground
                // above 5 kt or when the radio altimeter reads above 50 ft, which covers a
                // rotorcraft lifting straight off.
                if (c.ATerra && c.VelocitaSuoloKt > VelocitaRullaggioKt || c.RadioaltimetroFt > AltezzaRotoreFt)
                {
                    Report.ZeroFuelWeight = Intero(c.ZfwKg);
                    Report.AircraftSimName = c.NomeAereo;
                    Report.OffBlockTime = c.Tempo;
                    Cambia(eventi, Fase.Rullaggio, c, $"GS {c.VelocitaSuoloKt} kt");
                }
                break;
            case Fase.Rullaggio:
                // Rewritten on every sample, so the last runway seen before lift-off is kept.
                if (c.Luogo?.Pista is { } p) { Report.DepartureRunway = p; Report.DepartureRunwayLength = Intero(c.Luogo.LunghezzaPistaM ?? 0); }
                if (!c.ATerra && c.RadioaltimetroFt > AltezzaRotoreFt) Cambia(eventi, Fase.Decollo, c);
                break;
            case Fase.Decollo:
            {
                if (!c.ATerra)
                {
                    if (!statoInVoloInviato) { eventi.Add(new StatoPiattaforma(StatoVolo.InVolo)); statoInVoloInviato = true; }
                    // The takeoff values are rewritten on every airborne sample until the climb
                    // threshold is crossed, so they reflect the last sample below it.
                    if (giriElica)
                        Report.Propeller1TakeoffRPM = Intero(c.GiriMotore(0));
                    else
                    {
                        Report.TakeoffN1Engine1 = Intero(c.N1Motore(0));
                        if (numeroMotori > 1) Report.TakeoffN1Engine2 = Intero(c.N1Motore(1));
                    }
                    Report.TakeOffWindDirection = Intero(c.VentoDirezione);
                    Report.TakeOffWindSpeed = Intero(c.VentoKt);
                    Report.TakeoffBearing = Intero(c.PruaMagnetica);
                    Report.TakeOffFuel = Intero(c.CarburanteKg);
                    Report.TakeoffSpeed = Intero(c.VelocitaIndicataKt);
                    double sogliaAereo = volo.Aereo.Motori.ConRotore ? QuotaInVoloRotoreFt : QuotaInVoloFt;
                    // Clearing the timer gives the descent detection in InVolo a fresh start.
                    if (c.RadioaltimetroFt > sogliaAereo) { timerFase = 0; Cambia(eventi, Fase.InVolo, c); }
                    break;
                }
                break;
            }
            case Fase.InVolo:
            {
                // Touching down without an approach phase still goes to Atterraggio, and the next
                // ground sample records the contact.
                if (c.ATerra) { Cambia(eventi, Fase.Atterraggio, c, "a terra senza avvicinamento"); break; }
                if (!ritardoValutato)
                {
                    ritardoValutato = true;
                    // Checked once, using off-block time against the schedule. For example,
                    // leaving 40 minutes late emits a delay telex with 40.
                    if (volo.OrarioPartenza is { } prog && Report.OffBlockTime - prog > RitardoDaSegnalare)
                        eventi.Add(new Telex("ritardo", (int)(Report.OffBlockTime - prog).TotalMinutes));
                }
                SegnalaVicinanza(c, eventi);
                // Requires a descent steeper than 8 ft/s below 10,000 ft, held for 20 s, before
                // the approach begins.
                if (rateo < DiscesaFtSecondo && c.QuotaFt < QuotaMassimaDiscesaFt)
                {
                    timerFase += passo;
                    if (timerFase >= SecondiPerCambioFase) { timerFase = 0; Cambia(eventi, Fase.AvvicinamentoFinale, c); }
                }
                else timerFase = 0;
                break;
            }
            case Fase.AvvicinamentoFinale:
                if (c.ATerra) { Cambia(eventi, Fase.Atterraggio, c, "a terra senza avvicinamento"); break; }
                SegnalaVicinanza(c, eventi);
                // Landing starts below the arrival elevation plus 3500 ft. For example, with an
                // airfield at 1200 ft, that is below 4700 ft.
                if (c.QuotaFt < quotaArrivoFt + AltezzaAtterraggioFt) Cambia(eventi, Fase.Atterraggio, c);
                break;
            case Fase.Atterraggio:
            {
                if (!c.ATerra)
                {
                    // The bands have exclusive limits, so a sample exactly on a boundary goes into
                    // no segment.
                    if (c.QuotaFt < quotaArrivoFt + SegmentoAlto && c.QuotaFt > quotaArrivoFt + SegmentoMedio)
                        segmento1.Aggiungi(c.Tempo, c.VariometroFpm, c.VelocitaSuoloKt, c.QuotaFt);
                    else if (c.RadioaltimetroFt < SegmentoMedio && c.RadioaltimetroFt > SegmentoBasso)
                        segmento2.Aggiungi(c.Tempo, c.VariometroFpm, c.VelocitaSuoloKt, c.QuotaFt);
                    else if (c.RadioaltimetroFt < SegmentoBasso && c.RadioaltimetroFt > SegmentoFine)
                        segmento3.Aggiungi(c.Tempo, c.VariometroFpm, c.VelocitaSuoloKt, c.QuotaFt);
                    // A go-around needs a climb faster than 12 ft/s below 3000 ft on the radio
                    // altimeter, held for 20 s.
                    if (rateo > SalitaRiattaccataFtSecondo && c.RadioaltimetroFt < AltezzaRiattaccataMassimaFt)
                    {
                        timerFase += passo;
                        if (timerFase >= SecondiPerCambioFase)
                        {
                            timerFase = 0;
                            // Only the new approach counts toward the approach statistics.
                            segmento1.Svuota(); segmento2.Svuota(); segmento3.Svuota();
                            Cambia(eventi, Fase.Riattaccata, c, "campioni di avvicinamento azzerati");
                        }
                    }
                    else timerFase = 0;
                    break;
                }
                // Contatto records the touchdown data and moves the flight to the contact phase.
                Contatto(c, eventi);
                break;
            }
            case Fase.Riattaccata:
                // Once the climb rate drops to 0.5 ft/s or less, the flight is back in cruise and
                // can detect a new approach.
                if (rateo <= SalitaFineRiattaccataFtSecondo) { timerFase = 0; Cambia(eventi, Fase.InVolo, c); }
                break;
            case Fase.Contatto:
            {
                // Checked on the first sample after touchdown. For example, 3 minutes from
                // off-block cancels the recording.
                if (c.Tempo - Report.OffBlockTime < DurataMinima)
                {
                    Errore(eventi, MotivoErrore.VoloTroppoBreve,
                        "Volo troppo breve (meno di 4 minuti dall'off-block al contatto): registrazione annullata.");
                    break;
                }
                // A rotorcraft counts as stopped once it is on the ground; other aircraft must
                // also be below the control speed.
                bool fermo = volo.Aereo.Motori.ConRotore
                    ? c.ATerra
                    : c.ATerra && c.VelocitaIndicataKt < velocitaControllo;
                if (fermo)
                {
                    if (c.Luogo?.Pista is { } pista) { Report.ArrivalRunway = pista; Report.ArrivalRunwayLength = Intero(c.Luogo.LunghezzaPistaM ?? 0); }
                    Cambia(eventi, Fase.Corsa, c);
                }
                break;
            }
            case Fase.Corsa:
                // Either the engines stop or the pilot forces shutdown; then the times are
                // recorded and the report is finished before the phase changes.
                if (MotoriFermi(c) || forzaSpegnimento)
                {
                    Report.OnBlockTime = c.Tempo;
                    Report.OnBlockFuel = Intero(c.CarburanteKg);
                    Report.ArrivalGate = c.Luogo?.Gate ?? "";
                    Concludi(c);
                    Cambia(eventi, Fase.AlParcheggio, c, forzaSpegnimento ? "spegnimento forzato dal pilota" : "motori spenti");
                    eventi.Add(new MessaggioSimulatore($"VALREFEN: volo {volo.IdVolo} al parcheggio, report pronto per l'invio.", 15));
                    eventi.Add(new RegistrazioneConclusa());
                }
                break;
        }
    }

    private void Contatto(Campione c, List<Evento> eventi)
    {
        Report.LandingVisibility = Intero(c.VisibilitaM);
        Report.TouchDownGForce = c.FattoreCaricoContatto;
        Report.LandingBearing = Intero(c.PruaMagnetica);
        Report.LandingWindDirection = Intero(c.VentoDirezione);
        Report.LandingWindSpeed = Intero(c.VentoKt);
        Report.LandingFuel = Intero(c.CarburanteKg);
        Report.LandingSpeed = Intero(c.VelocitaIndicataKt);
        // A positive vertical speed at touchdown is recorded as 0.
        Report.LandingVSpeed = c.VariometroContattoFpm > 0 ? 0 : Intero(c.VariometroContattoFpm);
        if (c.Luogo?.Icao is { } icao)
        {
            Report.ArrivedAirport = icao.ToUpperInvariant();
            // Landing at any airport other than the planned one records it as a diversion.
            if (!string.Equals(icao, volo.Arrivo.Icao, StringComparison.OrdinalIgnoreCase)) Report.DiversionAirportICAO = Report.ArrivedAirport;
        }
        (Report.ApproachAngle1stSegment, Report.ApproachVSpeed1stAverage, Report.ApproachVSpeed1stVariance) = segmento1.Calcola();
        (Report.ApproachAngle2ndSegment, Report.ApproachVSpeed2ndAverage, Report.ApproachVSpeed2ndVariance) = segmento2.Calcola();
        (Report.ApproachAngle3rdSegment, Report.ApproachVSpeed3rdAverage, Report.ApproachVSpeed3rdVariance) = segmento3.Calcola();
        eventi.Add(new StatoPiattaforma(StatoVolo.Atterrato));
        Cambia(eventi, Fase.Contatto, c, $"V/S {Report.LandingVSpeed} ft/min, {Report.TouchDownGForce:0.00} G");
    }

    private void Concludi(Campione c)
    {
        bool haRete = !string.IsNullOrEmpty(c.Rete);
        // Online requires being connected at the final sample and having at most 5 disconnections.
        Report.IsOnline = haRete && disconnessioni <= DisconnessioniMassime;
        Report.OnlineNetwork = Report.IsOnline ? ultimaRete ?? "" : "OFFLINE";
        Report.FuelConsumption = Intero(Report.OffBlockFuel - c.CarburanteKg);
        Report.OverspeedTime = Intero(sovravelocita);
        Report.ExcessiveGTime = Intero(gEccessivo);
        Report.ExcessiveVSpeedTime = Intero(vsEccessiva);
        Report.ExcessiveAoB = Intero(rollioEccessivo);
        Report.ExcessivePitchAngle = Intero(beccheggioEccessivo);
        Report.EngineWearSeconds = Intero(usura);
        Report.StallTime = Intero(stallo);
        Report.MaxGForce = gMassimo;
        Report.MinGForce = gMinimo;
        Report.VSpeedMax = Intero(vsMassima);
        Report.VSpeedMin = Intero(vsMinima);
        Report.MaxIAS = Intero(iasMassima);
        Report.MaxMach = machMassimo;
        if (giriElica)
            Report.Propeller1MaxRPM = Intero(giriMassimi[0]);
        else
        {
            Report.Engine1MaxN1 = Intero(n1Massimo[0]);
            if (numeroMotori > 1) Report.Engine2MaxN1 = Intero(n1Massimo[1]);
        }
    }

    private void SegnalaVicinanza(Campione c, List<Evento> eventi)
    {
        if (vicinoSegnalato) return;
        // A missing destination gives infinity, so the proximity event is never raised.
        double d = DistanzaArrivoNm(c);
        if (d < DistanzaGateNm) { vicinoSegnalato = true; eventi.Add(new VicinoAllArrivo(d)); }
    }

    /// Distanza in miglia nautiche dall'aeroporto di destinazione
    /// (formula del semiverseno). Infinito se le coordinate risultano assenti.
    public double DistanzaArrivoNm(Campione c)
    {
        if (volo.Arrivo.Latitudine is not { } lat2 || volo.Arrivo.Longitudine is not { } lon2) return double.PositiveInfinity;
        // This is the Earth's diameter in nautical miles, so diameter × asin(√a) equals
        // 2R·asin(√a). Min(1) keeps rounding errors from passing a value above 1 to Asin.
        const double diametroNm = 6880.130;
        const double r = Math.PI / 180;
        double dLat = (lat2 - c.Latitudine) * r, dLon = (lon2 - c.Longitudine) * r;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(c.Latitudine * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return diametroNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private bool MotoriFermi(Campione c)
    {
        for (int i = 0; i < numeroMotori; i++)
            if (giriElica ? c.GiriMotore(i) >= 1 : c.N1Motore(i) >= SogliaN1Acceso) return false;
        return true;
    }

    /// <summary>
    /// Gives the value compared against the aircraft's engine-wear threshold.
    /// </summary>
    private double ValoreMotore(Campione c, int i) => giriElica ? c.GiriMotore(i) : c.N1Motore(i);

    private static bool Acceso(bool giriElica, Campione c, int i)
        => giriElica ? c.GiriMotore(i) >= SogliaGiriAccesi : c.N1Motore(i) >= SogliaN1Acceso;

    private void Cambia(List<Evento> eventi, Fase nuova, Campione c, string dettaglio = "")
    {
        string quota = $"quota {c.QuotaFt:0} ft, RA {c.RadioaltimetroFt:0} ft, IAS {c.VelocitaIndicataKt:0} kt";
        // The event records both the previous and the new phase before Fase is overwritten.
        eventi.Add(new CambioFase(Fase, nuova, dettaglio.Length == 0 ? quota : $"{dettaglio}; {quota}"));
        Fase = nuova;
    }

    private void Errore(List<Evento> eventi, MotivoErrore motivo, string messaggio)
    {
        eventi.Add(new ErroreVolo(motivo, messaggio));
        // Errore is final: Avanza returns nothing from then on.
        Fase = Fase.Errore;
    }

    /// <summary>
    /// NaN and infinities become 0, and values are clamped to the int range. Convert.ToInt32 rounds
    /// halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Intero(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Convert.ToInt32(Math.Clamp(v, int.MinValue, int.MaxValue));
}

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using GalleNor.Acars;
using GalleNor.Piattaforma;
using GalleNor.Report;
using GalleNor.Simulatore;
using GalleNor.Rete;
using GalleNor.Volo;

namespace GalleNor.Sessione;

/// <summary>
/// La sessione con un volo prenotato: cerca il volo, aspetta il simulatore e i motori
/// spenti, registra il volo, segue le fasi del volo e invia il report.
///
/// Tutta la macchina a stati gira nel thread dell'interfaccia (lo stesso del timer che
/// interroga il simulatore): non ci sono lock e non serve essere "ricordati di
/// sincronizzare". Le comunicazioni col sito partono in background come
/// compiti messi in coda; quando finiscono rientrano nel thread dell'interfaccia
/// attraverso un messaggio, e saranno loro a modificare lo stato al *prossimo* passo.
/// <see cref="Stato"/> è lo stato corrente da mostrare all'interfaccia: restituisce lo
/// stesso riferimento finché la sessione non cambia, così chi la confronta non ridisegna
/// a vuoto.
/// </summary>
public sealed class SessioneVolo
{
    /// <summary>Ogni quanto va cercato il volo prenotato (se ce n'è uno da caricare).</summary>
    private static readonly TimeSpan IntervalloRicercaVolo = TimeSpan.FromSeconds(60);

    /// <summary>Ogni quanto va inviata al sito la posizione.</summary>
    private static readonly TimeSpan IntervalloPosizione = TimeSpan.FromSeconds(240);

    /// <summary>
    /// Ogni quanto va ricontrollato il tipo di rete: cambia poco.
    /// </summary>
    private static readonly TimeSpan IntervalloRete = TimeSpan.FromSeconds(120);

    /// <summary>Ogni quanto si avvisa il pilota che i motori sono ancora accesi.</summary>
    private static readonly TimeSpan IntervalloAvvisoMotori = TimeSpan.FromSeconds(60);

    /// <summary>Ogni quanto si riprova a consegnare un report non ancora accettato.</summary>
    private static readonly TimeSpan IntervalloRitentaReport = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Per quanto si aspetta il simulatore perso durante la registrazione prima di dare il
    /// volo per perso: un riavvio del simulatore dura meno.
    /// </summary>
    private static readonly TimeSpan AttesaRiconnessione = TimeSpan.FromSeconds(60);

    private readonly ClientePiattaforma piattaforma;
    private readonly ISimulatore simulatore;
    private readonly IRilevatoreRete rilevatoreRete;
    private readonly ArchivioLocale archivio;
    private readonly Registro registro;
    private readonly TimeProvider orologio;
    private readonly string versioneValrefen;
    private readonly OpzioniSessione opzioni;

    /// <summary>
    /// I gate degli aeroporti, caricati in background all'avvio della registrazione:
    /// servono per assegnare il gate di arrivo.
    /// </summary>
    private Task<GateAeroporti>? gate;

    /// <summary>Comandi da eseguire nel thread dell'interfaccia prima del prossimo passo.</summary>
    private readonly ConcurrentQueue<Action> comandi = new();

    /// <summary>
    /// Le comunicazioni col sito in ordine d'arrivo, consegnate da un compito unico: così
    /// arrivano nell'ordine in cui sono state partite e niente le sorpassa.
    /// </summary>
    private readonly Channel<(string Descrizione, Func<CancellationToken, Task> Azione)> coda =
        Channel.CreateUnbounded<(string, Func<CancellationToken, Task>)>(
            new UnboundedChannelOptions { SingleReader = true });

    private FaseSessione fase = FaseSessione.SenzaVolo;
    private string nomeSimulatore = "";
    private CancellationToken arresto;
    private string messaggio = "Ricerca del volo prenotato...";
    private VoloAssegnato? volo;
    private Registratore? registratore;
    private RegistroCampioni? campioni;
    private string? reteAttuale;
    private EsitoReport? ultimoEsito;
    private int reportInAttesa;
    private int[] idReportInAttesa = [];
    private bool ricercaAutomatica = true;
    private bool ricercaInCorso;
    private bool invioInCorso;
    private DateTime prossimaRicerca = DateTime.MinValue;
    private DateTime prossimaPosizione;
    private DateTime prossimoInvio = DateTime.MinValue;
    private DateTime prossimoControlloRete;
    private DateTime prossimoAvvisoMotori;
    private DateTime? disconnessoDa;
    private Task<string?>? controlloRete;
    private readonly HashSet<int> reportRifiutati = [];
    private bool acarsDisponibile = true;
    private Emergenza emergenza = Emergenza.Nessuna;
    private bool emergenzaScattata;
    private string? statoEmergenza;

    /// <summary>
    /// Comunicazioni col sito non ancora concluse: contate a parte, perché il
    /// <see cref="System.Threading.Channels.ChannelReader{T}.Count"/> della coda torna a
    /// zero appena l'ultimo compito viene estratto, ben prima di averlo eseguito.
    /// </summary>
    private int comunicazioniPendenti;

    /// <summary>Lo stato corrente, ricomposto a partire dai campi qui sopra.</summary>
    public StatoSessione Stato { get; private set; }

    /// <summary>
    /// Lo stato corrente è cambiato (lo stesso riferimento di <see cref="Stato"/>
    /// presentato all'interfaccia). Viene sollevato nel thread dell'interfaccia.
    /// </summary>
    public event Action<StatoSessione>? StatoCambiato;

    /// <summary>
    /// Il login sul sito è scaduto: serve un nuovo accesso. Sollevato nel thread
    /// dell'interfaccia.
    /// </summary>
    public event Action? AccessoScaduto;

    public SessioneVolo(
        ClientePiattaforma piattaforma,
        ISimulatore simulatore,
        IRilevatoreRete rilevatoreRete,
        ArchivioLocale archivio,
        Registro registro,
        TimeProvider? orologio = null,
        string? versioneValrefen = null,
        OpzioniSessione? opzioni = null)
    {
        this.opzioni = opzioni ?? new OpzioniSessione();
        this.piattaforma = piattaforma;
        this.simulatore = simulatore;
        this.rilevatoreRete = rilevatoreRete;
        this.archivio = archivio;
        this.registro = registro;
        this.orologio = orologio ?? TimeProvider.System;
        this.versioneValrefen = versioneValrefen ?? typeof(SessioneVolo).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

        // Stato is never null, even before the first step.
        Stato = Fotografia();
    }

    // La sessione gira sul thread dell'interfaccia e ne viene interrogata a ogni passo
    // di un timer e ai clic dei pulsanti: niente lock. I comandi e le risposte delle
    // comunicazioni in background rientrano qui usando questa coda, dove vengono
    // eseguiti prima del passo successivo.

    /// <summary>Cerca un volo da caricare appena possibile.</summary>
    public void CaricaVolo()
    {
        comandi.Enqueue(() =>
        {
            ricercaAutomatica = true;
            prossimaRicerca = DateTime.MinValue;
        });
    }

    /// <summary>Annulla la registrazione in corso senza inviarla: chiude e cancella il file.</summary>
    public void AnnullaRegistrazione()
    {
        comandi.Enqueue(() =>
        {
            if (fase is FaseSessione.AttesaSimulatore or FaseSessione.AttesaMotoriSpenti or FaseSessione.InRegistrazione)
            {
                // The site status is reset only if recording had started; during the waiting
                // phases nothing was sent yet.
                Interrompi("Registrazione annullata dal pilota. Ricarica il volo per ripeterlo.", fase == FaseSessione.InRegistrazione);
            }
        });
    }

    /// <summary>
    /// Forza lo spegnimento dei motori nel registratore del volo in corso.
    /// </summary>
    public void ForzaSpegnimento()
    {
        comandi.Enqueue(() => registratore?.ForzaSpegnimento());
    }

    /// <summary>
    /// Sollecita l'invio dei report rimasti in attesa, anche di quelli rifiutati: annulla
    /// il ritardo accumulato per riprovare in fretta.
    /// </summary>
    public void InviaReportOra()
    {
        comandi.Enqueue(() =>
        {
            // Clearing the rejected set makes those reports eligible again.
            reportRifiutati.Clear();
            prossimoInvio = DateTime.MinValue;
        });
    }

    /// <summary>
    /// Cancella il report del volo dalla cache locale e rimette il volo di nuovo
    /// prenotato: potrà essere caricato e volato da capo.
    /// </summary>
    public void EliminaReport(int idVolo)
    {
        comandi.Enqueue(() =>
        {
            archivio.EliminaReport(idVolo);
            reportRifiutati.Remove(idVolo);
            // A new array is built so the change shows up in the next snapshot.
            idReportInAttesa = idReportInAttesa.Where(id => id != idVolo).ToArray();
            reportInAttesa = idReportInAttesa.Length;
            registro.Info($"Report del volo {idVolo} cancellato dal pilota.");
            Accoda("stato 2 (report cancellato)",
                ct => piattaforma.AggiornaStatoAsync(idVolo, new AggiornamentoStato { Stato = 2 }, ct));
            messaggio = $"Report del volo {idVolo} cancellato: il volo e' di nuovo prenotato e si puo' ripetere.";
            prossimoInvio = DateTime.MinValue;
            ricercaAutomatica = true;
            prossimaRicerca = DateTime.MinValue;
        });
    }

    /// <summary>Tiene viva la sessione fino all'annullamento.</summary>
    public async Task EseguiAsync(CancellationToken ct)
    {
        arresto = ct;
        var lavoro = ComunicazioniAsync(ct);
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), orologio);
            // ConfigureAwait(true) brings every tick back to the calling thread, so Passo and all
            // state changes stay on the UI thread without locks. The supplied TimeProvider drives
            // the ticks.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(true))
            {
                Passo();
            }
        }
        catch (OperationCanceledException)
        {
            // chiusura del programma
        }
        finally
        {
            // Completing the writer makes later Accoda calls fail and undo their count. The reader
            // shares the same token, so it ends with a cancellation that is swallowed below.
            coda.Writer.TryComplete();
            try
            {
                // Continuing on the UI thread means the samples file is closed on the thread that
                // writes it.
                await lavoro.ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
            }
            ChiudiCampioni();
        }
    }

    /// <summary>Un passo della macchina a stati: esegue i comandi in coda e fa avanzare la sessione.</summary>
    public void Passo()
    {
        // Commands are drained first, so clicks and background replies apply before the state
        // advances.
        while (comandi.TryDequeue(out var comando))
        {
            comando();
        }

        var ora = orologio.GetUtcNow().UtcDateTime;
        // Pending reports are handled on every step, whatever the phase.
        GestisciReport(ora);

        switch (fase)
        {
            case FaseSessione.SenzaVolo:
                if (ricercaAutomatica && !ricercaInCorso && ora >= prossimaRicerca)
                {
                    CercaVolo(ora);
                }
                break;
            case FaseSessione.AttesaSimulatore:
                if (simulatore.ProvaConnessione())
                {
                    nomeSimulatore = simulatore.Nome;
                    fase = FaseSessione.AttesaMotoriSpenti;
                    // The first reminder to stop the engines comes at once.
                    prossimoAvvisoMotori = ora;
                    messaggio = $"Collegato a {nomeSimulatore}. La registrazione parte a motori spenti.";
                    registro.Info($"Simulatore collegato: {nomeSimulatore}.");
                }
                break;
            case FaseSessione.AttesaMotoriSpenti:
                AttesaMotori(ora);
                break;
            case FaseSessione.InRegistrazione:
                Registrazione(ora);
                break;
        }

        Pubblica();
    }

    private void AttesaMotori(DateTime ora)
    {
        Campione campione;
        try
        {
            campione = simulatore.Leggi();
        }
        catch (SimulatoreNonDisponibile)
        {
            // A simulator lost before recording sends the session back to waiting for it.
            fase = FaseSessione.AttesaSimulatore;
            messaggio = "Simulatore non collegato.";
            return;
        }

        var v = volo!;
        if (Registratore.PuoIniziare(v, campione))
        {
            Avvia(ora, campione);
            return;
        }

        if (ora >= prossimoAvvisoMotori)
        {
            prossimoAvvisoMotori = ora + IntervalloAvvisoMotori;
            messaggio = $"Spegni i motori per iniziare la registrazione del volo {v.IdVolo}.";
            simulatore.MostraMessaggio($"VALREFEN: spegni i motori per iniziare la registrazione del volo {v.IdVolo}", 30);
        }
    }

    private void Avvia(DateTime ora, Campione campione)
    {
        var v = volo!;
        registratore = new Registratore(v);
        emergenza = Emergenza.Nessuna;
        emergenzaScattata = false;
        statoEmergenza = null;
        // Each recording starts with no network known, so the first check sends it to the site.
        reteAttuale = null;
        // The gates are loaded in the background, since they are needed only near arrival; with no
        // loader, gate stays null.
        gate = opzioni.CaricaGate?.Invoke(arresto);

        var percorso = archivio.PercorsoCampioni(v.IdVolo);
        try
        {
            // Samples left from an earlier attempt at the same flight are removed, so the file
            // holds only this recording.
            if (File.Exists(percorso))
            {
                File.Delete(percorso);
            }
            campioni = new RegistroCampioni(percorso);
        }
        catch (IOException ex)
        {
            registro.Errore("File dei campioni non scrivibile", ex);
            campioni = null;
        }

        fase = FaseSessione.InRegistrazione;
        disconnessoDa = null;
        // Position and network go out on the first recording step.
        prossimaPosizione = ora;
        prossimoControlloRete = ora;
        registro.Info($"Registrazione del volo {v.IdVolo} {v.Partenza.Icao}-{v.Arrivo.Icao} con {v.Aereo.Nome} ({v.Aereo.Marche}, {v.Aereo.Motori.Numero} {v.Aereo.Motori.Tipo}) su {nomeSimulatore}.");
        Accoda("simulatore",
            ct => piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { AggiornaSimulatore = true, Simulatore = nomeSimulatore }, ct));
        Registra(ora, campione);
    }

    private void Registrazione(DateTime ora)
    {
        Campione campione;
        try
        {
            campione = simulatore.Leggi();
            if (disconnessoDa.HasValue)
            {
                registro.Info("Simulatore di nuovo collegato.");
            }
            disconnessoDa = null;
        }
        catch (SimulatoreNonDisponibile ex)
        {
            if (!disconnessoDa.HasValue)
            {
                registro.Avviso($"Simulatore non disponibile: {ex.Message}");
            }
            // ??= keeps the time of the first failure, so the timeout counts from there. Lost at
            // 10:00:00, the read at 10:01:01 is over 60 s and cancels the recording.
            disconnessoDa ??= ora;
            if (ora - disconnessoDa.Value > AttesaRiconnessione)
            {
                Interrompi("Collegamento con il simulatore perso: la registrazione e' stata annullata.", true);
            }
            else
            {
                messaggio = "Collegamento con il simulatore perso: riprovo...";
                // The result is ignored; the next Leggi shows whether the reconnection worked.
                simulatore.ProvaConnessione();
            }
            return;
        }

        Registra(ora, campione);
        // Registra may have concluded or interrupted the flight, and then volo is null.
        if (fase != FaseSessione.InRegistrazione)
        {
            return;
        }

        var v = volo!;
        if (ora >= prossimaPosizione)
        {
            prossimaPosizione = ora + IntervalloPosizione;
            var posizione = new Posizione(campione.Latitudine, campione.Longitudine, campione.PruaVera, campione.QuotaFt);
            Accoda("posizione", async ct =>
            {
                var esito = await piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { Posizione = posizione }, ct);
                if (!esito.Valido)
                {
                    // The reply is applied on the UI thread as a command. The check below repeats
                    // the conditions because the flight may have ended or changed by then.
                    comandi.Enqueue(() =>
                    {
                        if (fase == FaseSessione.InRegistrazione && volo?.IdVolo == v.IdVolo)
                        {
                            // false: the site no longer holds the booking, so there is nothing to
                            // reset.
                            Interrompi($"Il volo {v.IdVolo} non e' piu' prenotato a tuo nome sul sito: registrazione fermata.", false);
                        }
                    });
                }
            });
        }

        var controllo = controlloRete;
        if (controllo is { IsCompleted: true })
        {
            // A failed or cancelled check keeps the current network, so a detection error is never
            // reported as a change.
            var nuova = controllo.IsCompletedSuccessfully ? controllo.Result : reteAttuale;
            controlloRete = null;
            if (nuova != reteAttuale)
            {
                registro.Info($"Rete: {nuova ?? "offline"}.");
                reteAttuale = nuova;
                Accoda("rete",
                    ct => piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { AggiornaRete = true, Rete = nuova ?? "OFFLINE" }, ct));
            }
        }
        else if (controlloRete == null && ora >= prossimoControlloRete)
        {
            prossimoControlloRete = ora + IntervalloRete;
            controlloRete = rilevatoreRete.RilevaAsync(v, arresto);
        }

        var nome = simulatore.Nome;
        // An empty name is ignored, so a blank reading does not overwrite the known simulator.
        if (nome.Length > 0 && nome != nomeSimulatore)
        {
            nomeSimulatore = nome;
            Accoda("simulatore",
                ct => piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { AggiornaSimulatore = true, Simulatore = nome }, ct));
        }
    }

    private void Registra(DateTime ora, Campione campione)
    {
        // Every sample carries the latest network seen.
        campione = campione with { Rete = reteAttuale };
        try
        {
            campioni?.Scrivi(campione);
        }
        catch (IOException ex)
        {
            registro.Errore("Scrittura dei campioni non riuscita", ex);
            campioni?.Dispose();
            campioni = null;
        }

        var v = volo!;
        foreach (var evento in registratore!.Avanza(campione))
        {
            switch (evento)
            {
                case CambioFase cambio:
                    registro.Info($"Fase {cambio.Da} -> {cambio.A} ({cambio.Dettaglio}).");
                    messaggio = $"Volo {v.IdVolo} {v.Partenza.Icao}-{v.Arrivo.Icao}: {cambio.A}.";
                    // The emergency is drawn once per flight, when taxi starts.
                    if (cambio.A == Fase.Rullaggio && opzioni.EmergenzeCasuali)
                    {
                        emergenza = Emergenze.Estrai(v, opzioni.Caso);
                    }
                    break;
                case Telex telex:
                    InviaTelex(v.IdVolo, telex.Tipo, telex.Minuti, null);
                    break;
                case VicinoAllArrivo:
                    AssegnaGate(v);
                    break;
                case StatoPiattaforma stato:
                    Accoda($"stato {stato.Stato}",
                        ct => piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { Stato = stato.Stato }, ct));
                    break;
                case MessaggioSimulatore messaggioSimulatore:
                    simulatore.MostraMessaggio(messaggioSimulatore.Testo, messaggioSimulatore.Secondi);
                    break;
                case Nota nota:
                    registro.Avviso(nota.Testo);
                    break;
                case ErroreVolo errore:
                    Interrompi(errore.Messaggio, true);
                    // Interrompi cleared the session, so the remaining events and the emergency
                    // check must not run.
                    return;
                case RegistrazioneConclusa:
                    Concludi(ora);
                    // Concludi cleared registratore and volo, so processing stops here.
                    return;
            }
        }

        ControllaEmergenza(campione, v);
    }

    private void InviaTelex(int idVolo, string tipo, int? minuti, string? numeroGate)
    {
        // Once the site has refused a telex, no more are queued in this session.
        if (!acarsDisponibile)
        {
            return;
        }

        Accoda($"telex {tipo}", async ct =>
        {
            if (!await piattaforma.InviaTelexAsync(idVolo, tipo, minuti, numeroGate, ct))
            {
                comandi.Enqueue(() =>
                {
                    // Several failed telexes may queue this command; only the first one logs the
                    // message and disables telexes.
                    if (!acarsDisponibile)
                    {
                        return;
                    }
                    acarsDisponibile = false;
                    registro.Info("ACARS non configurato sul sito: niente telex ELTAFEN OPS in questa sessione.");
                });
            }
        });
    }

    private void AssegnaGate(VoloAssegnato v)
    {
        // If the gates are still loading, failed, or were never requested, the empty set is used.
        var gateAeroporti = gate is { IsCompletedSuccessfully: true } ? gate.Result : GateAeroporti.Vuoto;
        if (gate is { IsFaulted: true })
        {
            registro.Avviso($"Gate degli aeroporti non scaricati: {gate.Exception?.GetBaseException().Message}");
        }

        var numero = gateAeroporti.Scegli(v.Arrivo.Icao, opzioni.Caso);
        // A null choice is stored as an empty gate and sent as an empty gate in the telex.
        registratore!.Report.ArrivalGateAssigned = numero ?? "";
        registro.Info($"Gate di arrivo a {v.Arrivo.Icao}: {numero ?? "a discrezione ATC"}.");
        messaggio = $"ELTAFEN OPS: parcheggio a {v.Arrivo.Icao}" + (numero != null ? $" al gate {numero}." : " a discrezione ATC.");
        InviaTelex(v.IdVolo, "gate", null, numero ?? "");
    }

    private void ControllaEmergenza(Campione campione, VoloAssegnato v)
    {
        if (!emergenza.Presente || emergenzaScattata || registratore == null)
        {
            return;
        }

        var faseVolo = registratore.Fase;
        // An emergency fires only in flight phases from takeoff to cruise, or in a go-around.
        if (faseVolo is not (Fase.Decollo or Fase.InVolo or Fase.Riattaccata))
        {
            // Once the flight is heading down, the pending emergency is cancelled, so it can no
            // longer fire later, for instance after a go-around.
            if (faseVolo is Fase.AvvicinamentoFinale or Fase.Atterraggio)
            {
                emergenzaScattata = true;
            }
            return;
        }

        // Sample time is measured from off-block: off-block at 10:00 with 35 minutes means nothing
        // before 10:35.
        if (campione.Tempo < registratore.Report.OffBlockTime.AddMinutes(emergenza.MinutiDallOffBlock))
        {
            return;
        }

        // Marked before acting, so the emergency fires at most once per flight.
        emergenzaScattata = true;
        var report = registratore.Report;
        report.EmergencyType = emergenza.Tipo.ToString();
        report.EmergencyTimestamp = campione.Tempo.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        if (emergenza.Tipo == TipoEmergenza.AirportClosed)
        {
            report.DiversionMandatory = "True";
            statoEmergenza = "Aeroporto di arrivo chiuso: dirotta sull'alternato";
            simulatore.MostraMessaggio($"ELTAFEN OPS: {v.Arrivo.Icao} CLOSED. DIVERT TO ALTERNATE {v.Alternato.Icao}", 30);
            InviaTelex(v.IdVolo, "aeroporto_chiuso", null, null);
        }
        else
        {
            statoEmergenza = "Emergenza medica a bordo";
            var frase = Emergenze.FrasiCabina[opzioni.Caso.Next(Emergenze.FrasiCabina.Length)];
            // A speech failure is logged and does not stop the rest of the emergency.
            try
            {
                opzioni.Voce?.Parla(frase);
            }
            catch (Exception ex)
            {
                registro.Avviso($"Voce non disponibile: {ex.Message}");
            }
            simulatore.MostraMessaggio($"CABIN: {frase}", 20);
            InviaTelex(v.IdVolo, "emergenza_medica", null, null);
        }

        messaggio = statoEmergenza + ".";
        registro.Info($"Emergenza: {emergenza.Tipo} a {emergenza.MinutiDallOffBlock} minuti dall'off-block.");
    }

    private void Concludi(DateTime ora)
    {
        var v = volo!;
        var report = registratore!.Report;
        report.VALREFENVersion = versioneValrefen;
        report.FlightSimPlatform = nomeSimulatore;
        try
        {
            archivio.SalvaReport(report);
            registro.Info($"Volo {v.IdVolo} al parcheggio: report salvato ({archivio.PercorsoReport(v.IdVolo)}).");
            messaggio = $"Volo {v.IdVolo} concluso: invio del report...";
        }
        catch (IOException ex)
        {
            registro.Errore("Salvataggio del report non riuscito", ex);
            messaggio = $"Impossibile salvare il report del volo {v.IdVolo}: {ex.Message}";
        }

        ChiudiCampioni();
        registratore = null;
        volo = null;
        fase = FaseSessione.SenzaVolo;
        // MinValue lets the next step try to send the report just saved.
        prossimoInvio = DateTime.MinValue;
        ricercaAutomatica = true;
        // The next search waits one interval after arrival.
        prossimaRicerca = ora + IntervalloRicercaVolo;
    }

    private void Interrompi(string motivo, bool rimettiPrenotato)
    {
        registro.Avviso(motivo);
        if (rimettiPrenotato)
        {
            var v = volo;
            if (v != null)
            {
                Accoda("stato 2",
                    ct => piattaforma.AggiornaStatoAsync(v.IdVolo, new AggiornamentoStato { Stato = 2 }, ct));
            }
        }

        ChiudiCampioni();
        registratore = null;
        volo = null;
        fase = FaseSessione.SenzaVolo;
        // Automatic search stays off after an interruption, so the flight is not reloaded at once;
        // CaricaVolo turns it back on.
        ricercaAutomatica = false;
        messaggio = motivo;
    }

    private void CercaVolo(DateTime ora)
    {
        ricercaInCorso = true;
        // The next search is set when this one starts, so a failed lookup is retried one interval
        // later, e.g. 60 s.
        prossimaRicerca = ora + IntervalloRicercaVolo;
        Accoda("ricerca del volo", async ct =>
        {
            VoloAssegnato? trovato = null;
            try
            {
                trovato = await piattaforma.VoloAsync(ct);
            }
            finally
            {
                // Run in finally so VoloTrovato always clears ricercaInCorso. If the lookup
                // throws, trovato stays null and counts as "no flight", and without this the
                // search would stay blocked for good.
                comandi.Enqueue(() => VoloTrovato(trovato));
            }
        });
    }

    private void VoloTrovato(VoloAssegnato? trovato)
    {
        ricercaInCorso = false;
        // A reply can arrive after the pilot cancelled or a flight was already loaded. It is
        // dropped then, though the in-progress flag is still cleared above.
        if (fase != FaseSessione.SenzaVolo || !ricercaAutomatica)
        {
            return;
        }

        if (trovato == null)
        {
            if (reportInAttesa == 0)
            {
                messaggio = "Nessun volo prenotato: prenotane uno su compagnia-virtuale.example.";
            }
            return;
        }

        // A saved report for the same flight means it was already flown. It is not loaded again
        // until that report is sent or deleted.
        if (File.Exists(archivio.PercorsoReport(trovato.IdVolo)))
        {
            messaggio = $"Il report del volo {trovato.IdVolo} deve ancora essere inviato.";
            return;
        }

        volo = trovato;
        fase = FaseSessione.AttesaSimulatore;
        messaggio = $"Volo {trovato.IdVolo} {trovato.Partenza.Icao}-{trovato.Arrivo.Icao} caricato: avvia il simulatore.";
        registro.Info($"Volo caricato: {trovato.IdVolo} {trovato.Partenza.Icao}-{trovato.Arrivo.Icao}, {trovato.Aereo.Nome}.");
    }

    private void GestisciReport(DateTime ora)
    {
        // Only one report is in flight at a time; the reply handlers clear the flag.
        if (invioInCorso || ora < prossimoInvio)
        {
            return;
        }

        var inAttesa = archivio.ReportInAttesa().ToList();
        reportInAttesa = inAttesa.Count;
        var id = inAttesa.Select(r => r.IdFlight).OrderBy(x => x).ToArray();
        // The array is replaced only when the sorted ids differ, so the snapshot keeps the same
        // instance while nothing changes.
        if (!id.AsSpan().SequenceEqual(idReportInAttesa))
        {
            idReportInAttesa = id;
        }

        prossimoInvio = ora + IntervalloRitentaReport;
        // Rejected reports are skipped until InviaReportOra clears the set. At most one report
        // goes out per call; after a success, prossimoInvio at MinValue sends the next one on the
        // following step.
        var report = inAttesa.FirstOrDefault(r => !reportRifiutati.Contains(r.IdFlight));
        if (report == null)
        {
            return;
        }

        invioInCorso = true;
        Accoda($"report {report.IdFlight}", ct => InviaReportAsync(report, ct));
    }

    /// <summary>Invia un report al sito; l'esito rientra nel thread dell'interfaccia come comando.</summary>
    private async Task InviaReportAsync(DatiReport report, CancellationToken ct)
    {
        // Run in finally, as in CercaVolo, so invioInCorso is cleared whatever the outcome.
        Action risposta = () => invioInCorso = false;
        try
        {
            var esito = await piattaforma.InviaReportAsync(report.IdFlight, report, ct);
            risposta = () => ReportAccettato(report, esito);
        }
        catch (ErrorePiattaforma errore)
        {
            risposta = () => ReportNonAccettato(report, errore);
            // Rethrown so the queue logs it and an expired login still reaches AccessoScaduto.
            throw;
        }
        finally
        {
            comandi.Enqueue(risposta);
        }
    }

    private void ReportAccettato(DatiReport report, EsitoReport esito)
    {
        invioInCorso = false;
        ultimoEsito = esito;
        archivio.EliminaReport(report.IdFlight);
        // Max keeps the count from going below zero if the list has already been reread.
        reportInAttesa = Math.Max(0, reportInAttesa - 1);
        prossimoInvio = DateTime.MinValue;

        var testo = esito.Valido
            ? $"Volo {report.IdFlight} registrato: {esito.Punti} punti, {esito.Minuti} minuti."
            : $"Volo {report.IdFlight} non valido (durata sotto il 60% del previsto).";
        if (esito.NuovoGrado.HasValue)
        {
            testo += " Nuovo grado raggiunto!";
        }

        messaggio = testo;
        registro.Info(testo + (esito.GiaChiuso ? " (gia' chiuso in precedenza)" : ""));
        simulatore.MostraMessaggio($"VALREFEN: {testo}", 15);
    }

    private void ReportNonAccettato(DatiReport report, ErrorePiattaforma errore)
    {
        invioInCorso = false;
        // Temporary errors and an expired login are retried after the interval. Any other error
        // marks the report rejected, and the next pending one is tried at once.
        if (errore.Temporaneo || errore.AccessoScaduto)
        {
            prossimoInvio = orologio.GetUtcNow().UtcDateTime + IntervalloRitentaReport;
            messaggio = $"Invio del report del volo {report.IdFlight} non riuscito ({errore.Message}): riprovo tra un minuto.";
            return;
        }

        reportRifiutati.Add(report.IdFlight);
        prossimoInvio = DateTime.MinValue;
        messaggio = $"Il sito ha rifiutato il report del volo {report.IdFlight}: {errore.Message} Contatta il supporto su Discord allegando il registro di VALREFEN.";
        registro.Errore($"Report del volo {report.IdFlight} rifiutato ({errore.Stato} {errore.Codice}): {errore.Message}", null);
    }

    /// <summary>Mette in coda una comunicazione col sito.</summary>
    private void Accoda(string descrizione, Func<CancellationToken, Task> azione)
    {
        // The counter goes up before the write, so AttendiComunicazioniAsync never sees zero while
        // an item sits in the channel. TryWrite fails only once the writer is completed, and then
        // the increment is undone.
        Interlocked.Increment(ref comunicazioniPendenti);
        if (!coda.Writer.TryWrite((descrizione, azione)))
        {
            Interlocked.Decrement(ref comunicazioniPendenti);
        }
    }

    /// <summary>Consegna al sito, una alla volta, le comunicazioni messe in coda.</summary>
    public async Task ComunicazioniAsync(CancellationToken ct)
    {
        arresto = ct;
        await foreach (var (descrizione, azione) in coda.Reader.ReadAllAsync(ct))
        {
            try
            {
                await azione(ct);
            }
            catch (ErrorePiattaforma ex) when (ex.AccessoScaduto)
            {
                registro.Avviso($"Accesso scaduto ({descrizione}): serve un nuovo login.");
                comandi.Enqueue(() => AccessoScaduto?.Invoke());
            }
            catch (ErrorePiattaforma ex)
            {
                registro.Avviso($"Comunicazione con il sito non riuscita ({descrizione}): {ex.Message}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only shutdown cancellation ends the loop. A cancellation not caused by ct, such
                // as a request timeout, falls through to the generic handler, is logged, and the
                // next item still runs.
                throw;
            }
            catch (Exception ex)
            {
                registro.Errore($"Errore inatteso ({descrizione})", ex);
            }
            finally
            {
                // The counter drops only after the action has run, whatever the outcome, so it
                // counts work that is still in progress.
                Interlocked.Decrement(ref comunicazioniPendenti);
            }
        }
    }

    /// <summary>Aspetta che le comunicazioni in corso e i comandi in coda siano conclusi.</summary>
    public async Task AttendiComunicazioniAsync()
    {
        // For callers without a running Passo: background replies come back as commands, so they
        // are run here. The loop ends only when no communication is pending and the queue is
        // empty.
        while (Volatile.Read(ref comunicazioniPendenti) > 0 || !comandi.IsEmpty)
        {
            await Task.Delay(20);
            while (comandi.TryDequeue(out var comando))
            {
                comando();
            }
        }

        Pubblica();
    }

    private void ChiudiCampioni()
    {
        campioni?.Dispose();
        campioni = null;
    }

    private StatoSessione Fotografia()
    {
        return new StatoSessione(
            fase,
            volo,
            registratore?.Fase,
            nomeSimulatore,
            reteAttuale,
            reportInAttesa,
            ultimoEsito,
            messaggio,
            registratore?.PuoForzareSpegnimento ?? false,
            registratore != null ? statoEmergenza : null,
            idReportInAttesa,
            reportRifiutati.Count > 0);
    }

    private void Pubblica()
    {
        var stato = Fotografia();
        // The event is raised only when the snapshot differs from the one already published.
        if (stato == Stato)
        {
            return;
        }

        Stato = stato;
        StatoCambiato?.Invoke(stato);
    }
}

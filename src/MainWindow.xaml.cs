/*
 * Main window of the flight recorder. The constructor builds one HTTP client, optional speech
 * output, a shared options object and a flight session. When the window loads, the session loop
 * starts on a background task. Every state the session publishes is marshalled to the UI thread
 * and rendered by Aggiorna. Buttons forward to session commands, some only after a confirmation
 * dialog. Closing cancels the shared token, waits briefly for the loop, then disposes the
 * simulator, voice and HTTP client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalleNor.Acars;
using GalleNor.Impostazioni;
using GalleNor.Piattaforma;
using GalleNor.Report;
using GalleNor.Rete;
using GalleNor.Sessione;
using GalleNor.Simulatore;
using GalleNor.Viste;

namespace GalleNor;

public partial class MainWindow : Window
{
    private readonly ImpostazioniValrefen impostazioni;
    private readonly ClientePiattaforma cliente;
    private readonly ArchivioLocale archivio;
    private readonly Registro registro;
    private readonly FsuipcSimulatore simulatore = new();
    private readonly HttpClient http;
    private readonly SessioneVolo sessione;
    private readonly VoceWindows? voce;
    private readonly OpzioniSessione opzioni;
    /// <summary>
    /// One token shared by the session loop and the airport database preparation. It is cancelled
    /// only in Chiusura, so both stop together when the window closes.
    /// </summary>
    private readonly CancellationTokenSource arresto = new();
    /// <summary>
    /// Assigned in the Loaded handler. It stays null if the window closes before loading, which is
    /// why Chiusura uses a null-conditional Wait.
    /// </summary>
    private Task? esecuzione;
    private Pilota? pilota;
    /// <summary>
    /// Guards against stacking login dialogs. ShowDialog pumps messages, so a second AccessoScaduto
    /// queued through BeginInvoke could otherwise open another dialog while the first is still
    /// open.
    /// </summary>
    private bool loginInCorso;
    /// <summary>
    /// Set by BtnEsci_Click after the pilot has already confirmed, so Chiusura skips asking a
    /// second time.
    /// </summary>
    private bool uscitaConfermata;

    public MainWindow(ImpostazioniValrefen impostazioni, ClientePiattaforma cliente,
        Pilota? pilota, ArchivioLocale archivio, Registro registro, string? avvisoVersione)
    {
        InitializeComponent();
        this.impostazioni = impostazioni;
        this.cliente = cliente;
        this.pilota = pilota;
        this.archivio = archivio;
        this.registro = registro;
        // Shared by the network detector, the gate loader and the airport database. A request
        // slower than 60 seconds fails with a timeout.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("VALREFEN/" + Versione);
        // If speech cannot be created, the failure is only logged and voce stays null. Every later
        // use then treats voice as unavailable.
        try
        {
            voce = new VoceWindows();
        }
        catch (Exception ex)
        {
            registro.Avviso("Sintesi vocale non disponibile: " + ex.Message);
        }
        // Kept as a field because the settings dialog mutates this same instance later. The
        // session sees the new values without being rebuilt. Voce is set only when the cabin voice
        // setting is on.
        opzioni = new OpzioniSessione
        {
            EmergenzeCasuali = impostazioni.EmergenzeCasuali,
            Voce = impostazioni.VoceCabina ? voce : null,
            CaricaGate = ct => GateAeroporti.ScaricaAsync(http, impostazioni.IndirizzoSito, ct),
        };
        sessione = new SessioneVolo(cliente, simulatore, new RilevatoreRete(http),
            archivio, registro, null, Versione, opzioni);
        // These events can fire from the session's background task. BeginInvoke queues the UI work
        // without blocking the session loop.
        sessione.StatoCambiato += s => Dispatcher.BeginInvoke(() => Aggiorna(s));
        sessione.AccessoScaduto += () => Dispatcher.BeginInvoke(ChiediLogin);
        Title = "VALREFEN " + Versione + " - Garbeza Reporting System";
        MostraPilota();
        LblPiattaforma.Text = "Collegato a " + impostazioni.IndirizzoSito.Host;
        // Renders the session's current state once, before any StatoCambiato event arrives.
        Aggiorna(sessione.Stato);
        if (!string.IsNullOrEmpty(avvisoVersione))
        {
            LblMessaggio.Text = avvisoVersione;
        }
        Loaded += (_, _) =>
        {
            // The loop runs on the thread pool. PreparaDatabaseAsync is started on the UI thread
            // and not awaited, so its label updates resume on the UI context.
            esecuzione = Task.Run(() => sessione.EseguiAsync(arresto.Token));
            _ = PreparaDatabaseAsync(arresto.Token);
        };
        Closing += Chiusura;
    }

    public static string Versione => typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private void MostraPilota()
    {
        // With no signed-in pilot, the configured callsign is shown with a fixed prefix instead of
        // the pilot's name.
        LblPilota.Text = pilota is null
            ? "ELTAFEN" + impostazioni.Callsign
            : pilota.Callsign + "  " + pilota.Nome + " " + pilota.Cognome;
    }

    /// <summary>
    /// Aggiorna indexes this map directly. A Volo.Fase value missing here would throw
    /// KeyNotFoundException during rendering.
    /// </summary>
    private static readonly Dictionary<Volo.Fase, string> NomiFasi = new()
    {
        [Volo.Fase.Inizializzazione] = "Inizializzazione",
        [Volo.Fase.Partenza] = "Al gate",
        [Volo.Fase.Rullaggio] = "Rullaggio",
        [Volo.Fase.Decollo] = "Decollo",
        [Volo.Fase.InVolo] = "In volo",
        [Volo.Fase.AvvicinamentoFinale] = "Avvicinamento",
        [Volo.Fase.Atterraggio] = "Atterraggio",
        [Volo.Fase.Riattaccata] = "Riattaccata",
        [Volo.Fase.Contatto] = "Contatto",
        [Volo.Fase.Corsa] = "Corsa",
        [Volo.Fase.AlParcheggio] = "Al parcheggio",
        [Volo.Fase.Errore] = "Errore",
    };

    /// <summary>
    /// Rebuilds every visible field from one state snapshot. It must run on the UI thread: it is
    /// called directly from the constructor and otherwise via Dispatcher.
    /// </summary>
    private void Aggiorna(StatoSessione s)
    {
        VoloAssegnato? v = s.Volo;
        PannelloVolo.Visibility = v is null ? Visibility.Collapsed : Visibility.Visible;
        PannelloSenzaVolo.Visibility = v is null ? Visibility.Visible : Visibility.Collapsed;
        if (v is not null)
        {
            LblNumeroVolo.Text = "VOLO " + v.IdVolo + (string.IsNullOrEmpty(v.CallsignVolo) ? "" : " · CALLSIGN " + v.CallsignVolo);
            LblPartenza.Text = v.Partenza.Icao;
            LblArrivo.Text = v.Arrivo.Icao;
            LblTratta.Text = v.Partenza.Nome + " - " + v.Arrivo.Nome;
            LblAereo.Text = v.Aereo.Nome + " (" + v.Aereo.Marche + ")";
            // When OrarioPartenza is null, the concatenation leaves only " UTC".
            LblStd.Text = v.OrarioPartenza?.ToString("HH:mm", CultureInfo.InvariantCulture) + " UTC";
            // Ete is treated as minutes. For example, 135 gives 2 hours and 15 remaining minutes,
            // shown as "2:15"; hours are not zero-padded.
            LblEte.Text = (v.Ete / 60) + ":" + (v.Ete % 60).ToString("00");
            // I pesi arrivano in kg: se il dispatch e' in LBS si convertono in libbre.
            string unita = string.Equals(v.Carico.UnitaDispatch, "LBS", StringComparison.OrdinalIgnoreCase)
                ? "lbs" : "kg";
            string Kg(int kg)
            {
                // Example: 1000 kg with an LBS dispatch becomes 2204.62. With "N0" in it-IT
                // culture this displays as "2.205 lbs".
                double valore = unita == "lbs" ? kg * 2.20462 : kg;
                return valore.ToString("N0", CultureInfo.GetCultureInfo("it-IT")) + " " + unita;
            }
            LblPayload.Text = Kg(v.Carico.PesoPasseggeri + v.Carico.PesoMerci) + " (" + v.Carico.Passeggeri + " pax)";
            LblZfw.Text = Kg(v.Carico.Zfw);
            LblCarburante.Text = Kg(v.Carico.Carburante);
            // Takeoff weight is not read from the flight; it is computed here as ZFW plus fuel.
            LblTow.Text = Kg(v.Carico.Zfw + v.Carico.Carburante);
        }

        (string testo, System.Windows.Media.Brush colore) = s.Fase switch
        {
            FaseSessione.InRegistrazione => (s.FaseVolo is { } f ? NomiFasi[f] : "In registrazione", System.Windows.Media.Brushes.Red),
            FaseSessione.AttesaMotoriSpenti => ("Motori accesi?", System.Windows.Media.Brushes.Orange),
            FaseSessione.AttesaSimulatore => ("Simulatore?", System.Windows.Media.Brushes.Orange),
            _ => ("Ferma", (System.Windows.Media.Brush)FindResource("Grigio")),
        };
        LblFase.Text = testo;
        Spia.Fill = colore;
        // Waiting for engines off and recording both imply a connected simulator. In other phases
        // the simulator object is asked directly. The name falls back to "FSUIPC" when the session
        // reports an empty simulator string.
        bool simConnesso = s.Fase is FaseSessione.AttesaMotoriSpenti or FaseSessione.InRegistrazione || simulatore.Connesso;
        LblSimulatore.Text = (simConnesso ? "Collegato a " : "In attesa del simulatore")
            + (simConnesso && s.Simulatore.Length > 0 ? s.Simulatore : (simConnesso ? "FSUIPC" : ""));
        IconaSimulatore.Foreground = simConnesso
            ? System.Windows.Media.Brushes.DarkOrange
            : (System.Windows.Media.Brush)FindResource("Grigio");
        LblRete.Text = s.Rete ?? "Offline";
        LblReport.Text = s.ReportInAttesa != 0 ? s.ReportInAttesa + " da inviare" : "Nessuno in attesa";
        LblMessaggio.Text = s.Messaggio;
        RiquadroEmergenza.Visibility = s.Emergenza is null ? Visibility.Collapsed : Visibility.Visible;
        LblEmergenza.Text = s.Emergenza ?? "";
        if (s.UltimoEsito is { } esito)
        {
            RiquadroEsito.Visibility = Visibility.Visible;
            LblEsitoTitolo.Text = esito.Valido
                ? "Ultimo volo registrato (" + esito.Minuti + " min)"
                : "Ultimo volo: non valido";
            LblEsitoPunti.Text = esito.Punti.ToString("N0", CultureInfo.GetCultureInfo("it-IT")) + " punti"
                + (esito.NuovoGrado is null ? "" : "  ★ nuovo grado");
            LblEsitoPunti.Foreground = esito.Valido
                ? System.Windows.Media.Brushes.DarkGreen
                : (System.Windows.Media.Brush)FindResource("Rosso");
        }
        // A flight can be loaded only with no flight loaded. Cancel is available in every other
        // phase.
        BtnCaricaVolo.IsEnabled = s.Fase == FaseSessione.SenzaVolo;
        BtnAnnulla.IsEnabled = s.Fase != FaseSessione.SenzaVolo;
        BtnSpegnimento.IsEnabled = s.PuoForzareSpegnimento;
        BtnInviaReport.IsEnabled = s.ReportInAttesa > 0;
        // A null id list is treated as empty. Index 0 is read only when the length is greater than
        // 0.
        int[] daInviare = s.IdReportInAttesa ?? [];
        BtnEliminaReport.IsEnabled = daInviare.Length > 0;
        LblSuggerimentoElimina.Text = daInviare.Length > 0
            ? "Cancella il report del volo " + daInviare[0] + " (non inviato): il volo torna prenotato sul sito e si puo' ripetere."
            : "Cancella un report non inviato: il volo torna prenotato sul sito e si puo' ripetere. " +
              "Disponibile quando c'e' un report da inviare.";
        LblSuggerimentoInvia.Text = s.ReportRifiutato
            ? "Il sito ha rifiutato un report: riprova l'invio o eliminalo (vedi il messaggio e il registro)."
            : daInviare.Length > 0
                ? "Ritenta subito l'invio del report del volo " + string.Join(", ", daInviare)
                  + " (VALREFEN ci riprova anche da solo ogni minuto)."
                : "Ritenta subito l'invio dei report in attesa (VALREFEN ci riprova anche da solo ogni minuto). " +
                  "Disponibile quando c'e' un report da inviare.";
    }

    /// <summary>
    /// Polls every 2 seconds until the simulator connects, then downloads and prepares the airport
    /// data. Cancellation ends it silently. Any other failure only marks the label and logs an
    /// error; recording goes on without the data.
    /// </summary>
    private async Task PreparaDatabaseAsync(CancellationToken ct)
    {
        try
        {
            while (!simulatore.Connesso)
            {
                await Task.Delay(2000, ct);
            }
            // Progress created on the UI thread posts its callbacks back there, so the lambda can
            // set the label directly.
            var avanzamento = new Progress<string>(t => LblDatabase.Text = t);
            LblDatabase.Text = "Preparazione...";
            await new DatabaseAeroporti(http).PreparaAsync(avanzamento, ct);
            LblDatabase.Text = "Pronto";
            registro.Info("Database aeroporti pronto.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LblDatabase.Text = "Non disponibile";
            registro.Errore("Database aeroporti non disponibile: senza aeroporti, piste e gate la registrazione continua", ex);
        }
    }

    private void ChiediLogin()
    {
        // Reentry check. The flag is reset in finally, so an exception from the dialog does not
        // block later logins.
        if (loginInCorso)
        {
            return;
        }
        loginInCorso = true;
        try
        {
            var win = new FinestraAccesso(cliente, impostazioni, "Accesso scaduto: inserisci di nuovo la password.")
            {
                Owner = this,
            };
            if (win.ShowDialog() == true)
            {
                // The pilot is replaced only when the dialog returns true. If the dialog is
                // cancelled, the previous pilot and label stay.
                pilota = win.Pilota;
                MostraPilota();
                registro.Info("Nuovo accesso eseguito.");
            }
        }
        finally
        {
            loginInCorso = false;
        }
    }

    private void BtnCaricaVolo_Click(object sender, RoutedEventArgs e) => sessione.CaricaVolo();

    private void BtnAnnulla_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only during recording. In other phases the cancel goes straight to
        // the session.
        if (sessione.Stato.Fase == FaseSessione.InRegistrazione)
        {
            MessageBoxResult r = MessageBox.Show(this,
                "Per inviare il report devi essere al parcheggio con i motori spenti.\n\n" +
                "Se fermi la registrazione ora il volo torna prenotato e il report non viene inviato. Vuoi fermarla?",
                "VALREFEN", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes)
            {
                return;
            }
        }
        sessione.AnnullaRegistrazione();
    }

    private void BtnSpegnimento_Click(object sender, RoutedEventArgs e) => sessione.ForzaSpegnimento();

    private void BtnInviaReport_Click(object sender, RoutedEventArgs e) => sessione.InviaReportOra();

    private void BtnImpostazioni_Click(object sender, RoutedEventArgs e)
    {
        var win = new FinestraImpostazioni(impostazioni, archivio.Cartella, Versione) { Owner = this };
        if (win.ShowDialog() != true)
        {
            return;
        }
        // Copies the saved settings into the shared options object so the running session applies
        // them. A site change is not applied here; the dialog below says it takes effect at the
        // next start.
        opzioni.EmergenzeCasuali = impostazioni.EmergenzeCasuali;
        opzioni.Voce = impostazioni.VoceCabina ? voce : null;
        registro.Info("Impostazioni salvate: emergenze " + (impostazioni.EmergenzeCasuali ? "si" : "no")
            + ", voce " + (impostazioni.VoceCabina ? "si" : "no")
            + ", ricordami " + (impostazioni.Ricordami ? "si" : "no")
            + ", sito " + impostazioni.IndirizzoSito.Host + ".");
        if (win.SitoCambiato)
        {
            MessageBox.Show(this,
                "Il nuovo sito (" + impostazioni.IndirizzoSito.Host + ") vale dal prossimo avvio di VALREFEN, con un nuovo accesso.",
                "VALREFEN", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // Elimina il primo report in attesa, dopo conferma: dal sito il volo torna
    // prenotato e il pilota lo ripete.
    private void BtnEliminaReport_Click(object sender, RoutedEventArgs e)
    {
        // Only the first pending report is deleted. Any others are listed in the dialog and remain
        // queued.
        int[]? da = sessione.Stato.IdReportInAttesa;
        if (da is null || da.Length == 0)
        {
            return;
        }
        string altri = da.Length > 1
            ? "\n\nGli altri report in attesa (" + string.Join(", ", da.Skip(1)) + ") restano."
            : "";
        MessageBoxResult r = MessageBox.Show(this,
            "Vuoi cancellare il report del volo " + da[0] + "?\n\n" +
            "Il volo torna prenotato sul sito e potrai ripeterlo. Il report cancellato non si puo' recuperare." + altri,
            "VALREFEN - Elimina report", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes)
        {
            return;
        }
        sessione.EliminaReport(da[0]);
    }

    /// <summary>
    /// Order matters: ask to log out, then confirm if recording, then log out on the site, clear
    /// and save the token, set the flag, and close. Only ErrorePiattaforma is caught, so the local
    /// token is still cleared when the site rejects the logout.
    /// </summary>
    private async void BtnEsci_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult risposta = MessageBox.Show(this,
            "Vuoi uscire da VALREFEN e dimenticare l'accesso su questo PC?",
            "VALREFEN", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (risposta != MessageBoxResult.Yes)
        {
            return;
        }
        if (!ConfermaChiusura())
        {
            return;
        }
        try
        {
            // Called with no token, so the site logout cannot be cut short by the shutdown token.
            await cliente.EsciAsync(CancellationToken.None);
        }
        catch (ErrorePiattaforma ex)
        {
            registro.Avviso("Logout sul sito non riuscito: " + ex.Message);
        }
        // Clearing and saving the token is what makes the app forget the sign-in on this PC.
        impostazioni.ScriviToken(null);
        impostazioni.Salva();
        registro.Info("Logout.");
        uscitaConfermata = true;
        Close();
    }

    // Vero se si puo' chiudere: senza registrazione in corso subito, altrimenti
    // solo se il pilota conferma.
    private bool ConfermaChiusura()
    {
        if (sessione.Stato.Fase != FaseSessione.InRegistrazione)
        {
            return true;
        }
        MessageBoxResult r = MessageBox.Show(this,
            "Una registrazione e' in corso: chiudendo VALREFEN il volo andra' ripetuto. Vuoi chiudere?",
            "VALREFEN", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return r == MessageBoxResult.Yes;
    }

    private void Chiusura(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is cancelled only when the pilot declines to stop a recording. After a confirmed
        // logout the question is not repeated.
        if (!uscitaConfermata && !ConfermaChiusura())
        {
            e.Cancel = true;
            return;
        }
        // Cancels first so the session loop can finish before its dependencies are disposed.
        arresto.Cancel();
        try
        {
            // Waits at most 3 seconds. A faulted or cancelled task surfaces as AggregateException,
            // which is swallowed. If the loop is still running after the wait, disposal proceeds
            // anyway.
            esecuzione?.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
        }
        simulatore.Dispose();
        voce?.Dispose();
        http.Dispose();
        registro.Info("VALREFEN chiuso.");
    }
}

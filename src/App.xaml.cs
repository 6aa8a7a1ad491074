/*
 * Starts the application: loads settings, opens the local archive and the log, then asks the
 * platform whether the running build is still valid, stopping startup if not and keeping an update
 * notice if a newer one exists. It then checks the saved token by fetching the pilot profile,
 * showing the login dialog only when there is no token or it has expired. Finally it builds the
 * main window from these objects and ties application shutdown to it.
 */
using System;
using System.Windows;
using GalleNor.Impostazioni;
using GalleNor.Piattaforma;
using GalleNor.Report;
using GalleNor.Sessione;
using GalleNor.Viste;

namespace GalleNor;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup before the exception handler is attached.
    /// </summary>
    private Registro registro = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var impostazioni = ImpostazioniValrefen.Carica();
        var archivio = new ArchivioLocale();
        registro = new Registro(archivio.Cartella);
        DispatcherUnhandledException += ErroreNonGestito;
        registro.Info($"VALREFEN {GalleNor.MainWindow.Versione} avviato, sito {impostazioni.IndirizzoSito.Host}.");

        var cliente = new ClientePiattaforma(impostazioni.IndirizzoSito, impostazioni.LeggiToken());

        // la build deve risultare ancora valida prima di caricare il resto
        string? avvisoAggiornamento = null;
        try
        {
            var versione = await cliente.VerificaVersioneAsync(new Version(GalleNor.MainWindow.Versione));
            if (versione.Stato == VersioneValrefen.NonValida)
            {
                MessageBox.Show("Questa versione di VALREFEN non e' piu' valida: scarica quella nuova" +
                    (string.IsNullOrEmpty(versione.Download) ? " da compagnia-virtuale.example." : $":\n{versione.Download}"),
                    "VALREFEN", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            if (versione.Stato == VersioneValrefen.Aggiornamento)
            {
                avvisoAggiornamento = $"E' disponibile VALREFEN {versione.UltimaVersione}" +
                    (string.IsNullOrEmpty(versione.Download) ? "." : $": {versione.Download}");
            }
        }
        catch (ErrorePiattaforma errore)
        {
            // A failed version check is only logged, so startup goes on with no update notice.
            registro.Avviso($"Controllo della versione non riuscito: {errore.Message}");
        }

        Pilota? profilo = null;
        // A null or empty token goes straight to login without calling the platform.
        var serveAccesso = string.IsNullOrEmpty(cliente.Token);
        if (!serveAccesso)
        {
            try
            {
                profilo = await cliente.ProfiloAsync();
            }
            catch (ErrorePiattaforma errore) when (errore.AccessoScaduto)
            {
                serveAccesso = true;
            }
            catch (ErrorePiattaforma errore)
            {
                // Failures other than an expired login keep the saved token, so profilo stays null
                // and the log line below falls back to "NPV" plus the saved callsign.
                registro.Avviso($"Profilo non verificabile, si parte con l'accesso salvato: {errore.Message}");
            }
        }

        if (serveAccesso)
        {
            var accesso = new FinestraAccesso(cliente, impostazioni);
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog also ends the
            // application.
            if (accesso.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            profilo = accesso.Pilota;
        }

        registro.Info($"Pilota: {profilo?.Callsign ?? "NPV" + impostazioni.Callsign}.");
        var finestra = new MainWindow(impostazioni, cliente, profilo, archivio, registro, avvisoAggiornamento);
        MainWindow = finestra;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        finestra.Show();
    }

    private void ErroreNonGestito(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        registro?.Errore("Errore non gestito", e.Exception);
        MessageBox.Show($"Errore inatteso in VALREFEN: {e.Exception.Message}\n\nIl dettaglio e' nel registro (pulsante con l'ingranaggio).",
            "VALREFEN", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }
}

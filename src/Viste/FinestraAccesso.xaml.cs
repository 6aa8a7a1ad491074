using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalleNor.Impostazioni;
using GalleNor.Piattaforma;

namespace GalleNor.Viste;

/// <summary>
/// Apertura del programma: ci si presenta con il callsign del pilota virtuale e la
/// password del sito.
///
/// Ci si può far ricordare: il programma tiene una chiave (il «token») nelle
/// impostazioni di questo PC per il prossimo avvio.
///
/// La finestra si chiude con esito positivo soltanto dopo un accesso riuscito.
/// </summary>
public partial class FinestraAccesso : Window
{
    private readonly ClientePiattaforma cliente;
    private readonly ImpostazioniValrefen impostazioni;

    /// <summary>Il pilota con cui il programma lavora, dopo l'accesso.</summary>
    public Pilota? Pilota { get; private set; }

    public FinestraAccesso(ClientePiattaforma cliente, ImpostazioniValrefen impostazioni, string? motivo = null)
    {
        InitializeComponent();
        this.cliente = cliente;
        this.impostazioni = impostazioni;

        TxtCallsign.Text = impostazioni.Callsign;
        ChkRicordami.IsChecked = impostazioni.Ricordami;
        LblSito.Text = impostazioni.IndirizzoSito.Host;

        if (!string.IsNullOrEmpty(motivo))
            MostraErrore(motivo);

        // Con il callsign già noto la password è l'unica cosa che manca: tanto vale
        // mettere subito il cursore lì.
        if (TxtCallsign.Text.Length == 4)
            Loaded += (_, _) => TxtPassword.Focus();
    }

    private async void BtnAccedi_Click(object sender, RoutedEventArgs e)
    {
        var callsign = TxtCallsign.Text.Trim().ToUpperInvariant();
        // A callsign typed with the "NPV" prefix is accepted and cut to its four digits, which is
        // why the box allows seven characters: " npv1234" becomes "1234".
        if (callsign.StartsWith("NPV"))
            callsign = callsign[3..];
        var password = TxtPassword.Password;

        // IsAsciiDigit accepts only '0' to '9', so other Unicode digits are rejected.
        if (callsign.Length != 4 || !callsign.All(char.IsAsciiDigit) || password.Length == 0)
        {
            MostraErrore("Inserisci le quattro cifre del callsign e la password.");
            return;
        }

        InAttesa(true);
        try
        {
            var risposta = await cliente.AccediAsync(callsign, password, Environment.MachineName);

            // Settings are written only after a successful login. A failed attempt leaves the
            // saved callsign and token as they were.
            impostazioni.Callsign = callsign;
            impostazioni.Ricordami = ChkRicordami.IsChecked == true;
            // Without "remember me", null is written, which drops any token kept from an earlier
            // login.
            impostazioni.ScriviToken(impostazioni.Ricordami ? risposta.Token : null);
            impostazioni.Salva();

            Pilota = risposta.Pilota;
            // This is the only place DialogResult becomes true. Setting it also closes the window.
            DialogResult = true;
        }
        catch (ErrorePiattaforma ex)
        {
            MostraErrore(ex.Message);
            TxtPassword.Clear();
            TxtPassword.Focus();
        }
        finally
        {
            // Runs on failure too, so the fields and the button come back for another try.
            InAttesa(false);
        }
    }

    private void Finestra_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window has no title bar, so it is dragged from anywhere. DragMove needs the left
        // button still down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void BtnChiudi_Click(object sender, RoutedEventArgs e) => Close();

    private void InAttesa(bool attesa)
    {
        BtnAccedi.IsEnabled = TxtCallsign.IsEnabled = TxtPassword.IsEnabled = !attesa;
        IconaAttesa.Visibility = attesa ? Visibility.Visible : Visibility.Collapsed;
        LblAccedi.Text = attesa ? "Accesso in corso..." : "Accedi";
    }

    private void MostraErrore(string testo)
    {
        LblErrore.Text = testo;
        LblErrore.Visibility = Visibility.Visible;
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalleNor.Impostazioni;
using GalleNor.Piattaforma;

namespace GalleNor.Viste;

/// <summary>
/// Impostazioni del programma: il sito della piattaforma alla quale si accede, se far
/// uscire le emergenze tra quelle previste, se presentarsi a voce ai controllori, se
/// tenere la chiave dell'accesso su questo PC, e i file che il programma lascia qui
/// (dove stanno le impostazioni, e dove sono i registri).
/// </summary>
public partial class FinestraImpostazioni : Window
{
    // La voce del menù dietro alla quale c'è una casella «a mano» per gli indirizzi che
    // nel menù non ci sono.
    private const string Altro = "altro";

    private readonly ImpostazioniValrefen impostazioni;
    private readonly string cartellaRegistri;

    /// <summary>Il sito è stato cambiato: la chiave dell'accesso di questo PC è stata cancellata.</summary>
    public bool SitoCambiato { get; private set; }

    public FinestraImpostazioni(ImpostazioniValrefen impostazioni, string cartellaRegistri, string versione)
    {
        InitializeComponent();
        this.impostazioni = impostazioni;
        this.cartellaRegistri = cartellaRegistri;

        // Il sito predefinito è quello della versione in uso, e gli altri due sono in
        // elenco, più «localhost» per chi sviluppa contro un sito locale, e «altro» per
        // ogni indirizzo che non c'è nel menù.
        var predefinito = new ImpostazioniValrefen().IndirizzoSito;
        CmbSito.Items.Add(new VoceSito($"Predefinito di questa versione ({predefinito.Host})", ""));
        CmbSito.Items.Add(new VoceSito("Sito di prova · www.test-compagnia.example",
            ClientePiattaforma.SitoProva.AbsoluteUri));
        CmbSito.Items.Add(new VoceSito("Sito ufficiale · www.compagnia.example",
            ClientePiattaforma.SitoProduzione.AbsoluteUri));
        CmbSito.Items.Add(new VoceSito("Sviluppo locale · localhost:44372",
            "https://localhost:44372/"));
        CmbSito.Items.Add(new VoceSito("Altro indirizzo...", Altro));
        // The match ignores case. A saved value not in the menu selects the last item, which must
        // stay "altro", and fills the text box with it.
        var voce = CmbSito.Items.Cast<VoceSito>().FirstOrDefault(v =>
            string.Equals(v.Valore, impostazioni.Sito, StringComparison.OrdinalIgnoreCase));
        if (voce is null)
        {
            voce = CmbSito.Items.Cast<VoceSito>().Last();
            TxtSito.Text = impostazioni.Sito;
        }
        // Setting the selection raises SelectionChanged, which shows the text box when "altro" is
        // chosen.
        CmbSito.SelectedItem = voce;
        ChkEmergenze.IsChecked = impostazioni.EmergenzeCasuali;
        ChkVoce.IsChecked = impostazioni.VoceCabina;
        ChkRicordami.IsChecked = impostazioni.Ricordami;

        LblVersione.Text = $"VALREFEN {versione} · sito {impostazioni.IndirizzoSito.Host}";
        LblFileImpostazioni.Text = ImpostazioniValrefen.Percorso;
        LblFileImpostazioni.ToolTip = ImpostazioniValrefen.Percorso;
        LblCartellaRegistri.Text = cartellaRegistri;
        LblCartellaRegistri.ToolTip = cartellaRegistri;
    }

    private void CmbSito_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => TxtSito.Visibility = (CmbSito.SelectedItem as VoceSito)?.Valore == Altro
            ? Visibility.Visible : Visibility.Collapsed;

    private void BtnSalva_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the empty value of the default entry is used.
        var sito = (CmbSito.SelectedItem as VoceSito)?.Valore ?? "";
        if (sito == Altro)
        {
            sito = TxtSito.Text.Trim();
            if (!Uri.TryCreate(sito, UriKind.Absolute, out var indirizzo)
                || indirizzo.Scheme != Uri.UriSchemeHttps)
            {
                LblErrore.Text = "Indirizzo non valido: serve un indirizzo https completo, per esempio https://www.test-compagnia.example/";
                LblErrore.Visibility = Visibility.Visible;
                return;
            }
            if (!sito.EndsWith('/')) sito += '/';
        }

        // Un cambio di sito invalida l'accesso in corso: il token rilasciato da un sito
        // non serve agli altri.
        SitoCambiato = !string.Equals(
            new ImpostazioniValrefen { Sito = sito }.IndirizzoSito.AbsoluteUri,
            impostazioni.IndirizzoSito.AbsoluteUri,
            StringComparison.OrdinalIgnoreCase);
        // Sito changes only after SitoCambiato has been computed, because that comparison reads
        // the old address.
        impostazioni.Sito = sito;
        impostazioni.EmergenzeCasuali = ChkEmergenze.IsChecked == true;
        impostazioni.VoceCabina = ChkVoce.IsChecked == true;
        impostazioni.Ricordami = ChkRicordami.IsChecked == true;
        // The token is kept only if the site is the same and "remember me" is still on.
        if (SitoCambiato || !impostazioni.Ricordami)
            impostazioni.ScriviToken(null);
        // If saving fails, the window stays open so the user can try again.
        try { impostazioni.Salva(); }
        catch (Exception ex)
        {
            LblErrore.Text = $"Impostazioni non salvate: {ex.Message}";
            LblErrore.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    private void BtnRegistri_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder exists. It makes sure there is a folder to
        // open before any log has been written.
        Directory.CreateDirectory(cartellaRegistri);
        // UseShellExecute must be true for a folder path to open in Explorer.
        Process.Start(new ProcessStartInfo(cartellaRegistri) { UseShellExecute = true });
    }

    private sealed record VoceSito(string Etichetta, string Valore)
    {
        /// <summary>
        /// The ComboBox shows items through ToString.
        /// </summary>
        public override string ToString() => Etichetta;
    }
}

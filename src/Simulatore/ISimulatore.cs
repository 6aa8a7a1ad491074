/*
 * Contract for a simulator connection: probing, reading samples, showing timed messages.
 */
namespace GalleNor.Simulatore;

public interface ISimulatore : IDisposable
{
    bool Connesso { get; }
    string Nome { get; }
    bool ProvaConnessione();
    Campione Leggi();
    void MostraMessaggio(string testo, int secondi);
}

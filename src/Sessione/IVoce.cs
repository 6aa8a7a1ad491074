namespace GalleNor.Sessione;

/// <summary>Voce che legge gli annunci.</summary>
public interface IVoce
{
    void Parla(string testo);
}

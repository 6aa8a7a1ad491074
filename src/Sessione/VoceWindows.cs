using System.Speech.Synthesis;

namespace GalleNor.Sessione;

/// <summary>La voce di Windows (SpeechSynthesizer) sul dispositivo audio predefinito.</summary>
public sealed class VoceWindows : IVoce, IDisposable
{
    private readonly SpeechSynthesizer sintesi = new();

    public VoceWindows() => sintesi.SetOutputToDefaultAudioDevice();

    /// <summary>
    /// SpeakAsync returns at once, so calls made while a message is still playing are queued and
    /// spoken in order.
    /// </summary>
    public void Parla(string testo) => sintesi.SpeakAsync(testo);

    public void Dispose() => sintesi.Dispose();
}

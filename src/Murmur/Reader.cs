using System.Globalization;
using System.Speech.Synthesis;

namespace Murmur;

/// <summary>Reads text aloud with Windows' speech synthesis.</summary>
internal sealed class Reader
{
    readonly SpeechSynthesizer synth = new();

    public Reader() => synth.SetOutputToDefaultAudioDevice();

    public bool IsReading => synth.State == SynthesizerState.Speaking;

    /// <summary>Speaks the note first, then the text, in a voice for the language (a code such as "fr"; null: guessed) where one is installed, else the default voice.</summary>
    public void Read(string text, string language, string note)
    {
        StopReading();
        try { synth.SelectVoiceByHints(VoiceGender.NotSet, VoiceAge.NotSet, 0, new CultureInfo(language ?? Languages.Guess(text))); }
        catch (System.Exception e) { Log.Write("voice: " + e.Message); }
        if (!string.IsNullOrEmpty(note)) synth.SpeakAsync(note);
        synth.SpeakAsync(text);
    }

    public void StopReading() => synth.SpeakAsyncCancelAll();
}

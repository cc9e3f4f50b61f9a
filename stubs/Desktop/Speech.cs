// Stand-ins for System.Speech, not the Windows speech engines: synthesis hands on to espeak-ng,
// recognition to pocketsphinx_continuous, both working from the folder that MURMUR_DESK names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Desktop;

namespace System.Speech.Synthesis
{
    public enum SynthesizerState { Ready, Speaking, Paused }
    public enum VoiceGender { NotSet, Male, Female, Neutral }
    public enum VoiceAge { NotSet = 0, Child = 10, Teen = 15, Adult = 30, Senior = 65 }

    /// <summary>Stand-in for SpeechSynthesizer: each utterance is spoken by espeak-ng into MURMUR_DESK/spoken/, one WAV each, and takes as long as its sound lasts.</summary>
    public sealed class SpeechSynthesizer : IDisposable
    {
        readonly Queue<(string Text, string Language)> queue = new Queue<(string, string)>();
        string language = "en";
        int generation;
        bool busy;

        public SynthesizerState State { get { lock (queue) return busy ? SynthesizerState.Speaking : SynthesizerState.Ready; } }

        public void SetOutputToDefaultAudioDevice() { }

        public void SelectVoiceByHints(VoiceGender gender, VoiceAge age, int voiceAlternate, CultureInfo culture) =>
            language = culture.TwoLetterISOLanguageName;

        public void SpeakAsync(string text)
        {
            lock (queue)
            {
                queue.Enqueue((text, language));
                if (busy) return;
                busy = true;
            }
            new Thread(Speak) { IsBackground = true, Name = "stand-in speech" }.Start();
        }

        void Speak()
        {
            while (true)
            {
                (string Text, string Language) next;
                int mine;
                lock (queue)
                {
                    if (queue.Count == 0) { busy = false; return; }
                    next = queue.Dequeue();
                    mine = generation;
                }
                var dir = Desk.File("spoken");
                if (dir == null) continue;
                Directory.CreateDirectory(dir);
                var wav = Path.Combine(dir, DateTime.Now.ToString("HHmmss-fff") + "-" + Directory.GetFiles(dir).Length.ToString("000") + ".wav");
                Desk.Run("espeak-ng", "-v " + next.Language + " -w " + Desk.Quote(wav) + " " + Desk.Quote(next.Text), () => generation != mine);
                // Speaking lasts as long as the sound: 44 bytes of header, 22050 Hz 16-bit mono.
                var ends = DateTime.UtcNow.AddSeconds(File.Exists(wav) ? (new FileInfo(wav).Length - 44) / 44100.0 : 0);
                while (DateTime.UtcNow < ends && generation == mine) Thread.Sleep(20);
            }
        }

        public void SpeakAsyncCancelAll()
        {
            lock (queue)
            {
                queue.Clear();
                generation++;
            }
        }

        public void Dispose() => SpeakAsyncCancelAll();
    }
}

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class Grammar { }

    public class DictationGrammar : Grammar { }

    public sealed class RecognizerInfo
    {
        internal RecognizerInfo(CultureInfo culture) => Culture = culture;
        public CultureInfo Culture { get; }
    }

    public sealed class RecognitionResult
    {
        internal RecognitionResult(string text) => Text = text;
        public string Text { get; }
    }

    public class RecognitionEventArgs : EventArgs
    {
        internal RecognitionEventArgs(string text) => Result = new RecognitionResult(text);
        public RecognitionResult Result { get; }
    }

    public sealed class SpeechRecognizedEventArgs : RecognitionEventArgs { internal SpeechRecognizedEventArgs(string text) : base(text) { } }

    public sealed class SpeechHypothesizedEventArgs : RecognitionEventArgs { internal SpeechHypothesizedEventArgs(string text) : base(text) { } }

    public sealed class AudioLevelUpdatedEventArgs : EventArgs
    {
        internal AudioLevelUpdatedEventArgs(int level) => AudioLevel = level;
        public int AudioLevel { get; }
    }

    public sealed class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(Exception error, bool cancelled) : base(error, cancelled, null) { }
    }

    /// <summary>
    /// Stand-in for SpeechRecognitionEngine: one recognizer, en-US. The default audio device is
    /// MURMUR_DESK/mic.wav, heard in real time from RecognizeAsync on; pocketsphinx_continuous finds
    /// its words and their times, and each word is raised as a hypothesis once its time has passed,
    /// each utterance as a result once it ends.
    /// </summary>
    public sealed class SpeechRecognitionEngine : IDisposable
    {
        static readonly CultureInfo English = new CultureInfo("en-US");
        string input;
        volatile int state; // 0 running, 1 stop asked, 2 cancel asked

        public SpeechRecognitionEngine(RecognizerInfo recognizer) { }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<AudioLevelUpdatedEventArgs> AudioLevelUpdated;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() =>
            new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo(English) });

        public void LoadGrammar(Grammar grammar) { }

        public void SetInputToDefaultAudioDevice()
        {
            if (!Desk.Has("mic.wav")) throw new InvalidOperationException("No audio input device was found.");
            input = Desk.File("mic.wav");
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            if (input == null) throw new InvalidOperationException("Set an input before recognizing.");
            state = 0;
            new Thread(Listen) { IsBackground = true, Name = "stand-in recognition" }.Start();
        }

        public void RecognizeAsyncStop() { if (state == 0) state = 1; }

        public void RecognizeAsyncCancel() => state = 2;

        public void Dispose() { if (state == 0) state = 2; }

        void Listen()
        {
            var clock = Stopwatch.StartNew();
            var levels = Levels(input);
            var words = Words(input);
            var heard = new List<string>();
            int next = 0;
            while (state == 0)
            {
                Thread.Sleep(100);
                double now = clock.Elapsed.TotalSeconds;
                int tenth = (int)(now * 10);
                AudioLevelUpdated?.Invoke(this, new AudioLevelUpdatedEventArgs(tenth < levels.Count ? levels[tenth] : 0));
                for (; next < words.Count && words[next].End <= now; next++)
                {
                    if (words[next].Text == null)
                    {
                        if (heard.Count > 0) SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(string.Join(" ", heard)));
                        heard.Clear();
                        continue;
                    }
                    heard.Add(words[next].Text);
                    SpeechHypothesized?.Invoke(this, new SpeechHypothesizedEventArgs(string.Join(" ", heard)));
                }
            }
            // Stopping keeps the words of the utterance under way; cancelling drops them.
            if (state == 1 && heard.Count > 0) SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(string.Join(" ", heard)));
            RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(null, state == 2));
        }

        /// <summary>The words and where each ends; a null word marks the end of an utterance.</summary>
        static List<(string Text, double End)> Words(string wav)
        {
            var words = new List<(string, double)>();
            var output = Desk.Run("pocketsphinx_continuous", "-infile " + Desk.Quote(wav) + " -time yes -logfn /dev/null") ?? "";
            foreach (var line in output.Split('\n'))
            {
                var f = line.Trim().Split(' ');
                if (f.Length != 4 || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var end)) continue;
                var word = f[0].Split('(')[0];
                if (word == "</s>") words.Add((null, end));
                else if (!word.StartsWith("<") && !word.StartsWith("[") && !word.StartsWith("+")) words.Add((word, end));
            }
            return words;
        }

        /// <summary>The loudness of each tenth of a second, 0 to 100.</summary>
        static List<int> Levels(string wav)
        {
            var levels = new List<int>();
            using (var r = new NAudio.Wave.WaveFileReader(wav))
            {
                var buffer = new byte[r.WaveFormat.AverageBytesPerSecond / 10];
                int n;
                while ((n = r.Read(buffer, 0, buffer.Length)) > 0)
                {
                    int peak = 0;
                    for (int i = 0; i + 1 < n; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
                    levels.Add(peak * 100 / 32768);
                }
            }
            return levels;
        }
    }
}

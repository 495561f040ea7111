using System;
using System.Globalization;
using System.Speech.Synthesis;

namespace EldaBex
{
    /// <summary>
    /// Reads text aloud through the system synthesizer without blocking the UI.
    /// </summary>
    internal class Speech : IDisposable
    {
        private SpeechSynthesizer synth;

        public Speech()
        {
            try
            {
                synth = new SpeechSynthesizer();
                // Falls back to the default voice when no Chinese one is installed.
                synth.SelectVoiceByHints(VoiceGender.NotSet, VoiceAge.NotSet, 0, new CultureInfo("zh-CN"));
            }
            catch { }
        }

        public bool Available { get { return synth != null; } }

        public bool Speaking { get { return synth != null && synth.State == SynthesizerState.Speaking; } }

        public void Speak(string text)
        {
            if (synth == null) return;
            synth.SpeakAsync(text);
        }

        public void Stop()
        {
            if (synth != null) synth.SpeakAsyncCancelAll();
        }

        public void Dispose()
        {
            if (synth == null) return;
            Stop();
            synth.Dispose();
            synth = null;
        }
    }
}

// Stand-in for Windows' System.Speech (System.Speech.Synthesis), which Mono lacks: only the members
// src/Speech.cs uses. Built by build.sh on non-Windows builds and placed beside EldaBex.exe, where Mono
// loads it in place of the strong-named reference. It speaks through espeak-ng with the Mandarin voice.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Speech.Synthesis
{
    public enum SynthesizerState { Ready, Speaking }
    public enum VoiceGender { NotSet }
    public enum VoiceAge { NotSet }

    public class Prompt { }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private Process proc;

        // espeak-ng always uses cmn, so there is nothing to choose.
        public void SelectVoiceByHints(VoiceGender gender, VoiceAge age, int voiceAlternate, CultureInfo culture) { }

        public SynthesizerState State
        {
            get { return proc != null && !proc.HasExited ? SynthesizerState.Speaking : SynthesizerState.Ready; }
        }

        // Inside double quotes only \ and " need escaping; "--" keeps text starting with '-' from being read as options.
        // stderr is redirected so the ALSA complaints of a machine without sound stay off the console.
        public Prompt SpeakAsync(string textToSpeak)
        {
            var psi = new ProcessStartInfo("espeak-ng",
                "-v cmn -- \"" + textToSpeak.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
            { UseShellExecute = false, RedirectStandardError = true };
            proc = Process.Start(psi);
            return new Prompt();
        }

        public void SpeakAsyncCancelAll()
        {
            try { if (proc != null && !proc.HasExited) proc.Kill(); } catch (InvalidOperationException) { }
        }

        public void Dispose() { SpeakAsyncCancelAll(); }
    }
}

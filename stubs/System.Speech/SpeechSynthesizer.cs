// Stand-in for System.Speech.Synthesis.SpeechSynthesizer, which exists only on Windows. It holds
// only the members that MainForm calls, and speaks by handing the text to espeak-ng (Debian's
// espeak-ng package) with the Mandarin voice.
using System;
using System.Diagnostics;

namespace System.Speech.Synthesis
{
    public sealed class SpeechSynthesizer : IDisposable
    {
        /// <summary>
        /// The speaking rate, from -10 to 10; 0 is espeak-ng's default of 175 words a minute.
        /// </summary>
        public int Rate { get; set; }

        /// <summary>
        /// The volume, from 0 to 100, given to espeak-ng as an amplitude from 0 to 200.
        /// </summary>
        public int Volume { get; set; } = 100;

        /// <summary>
        /// Speaks the text and waits until espeak-ng has ended. Throws when espeak-ng cannot be
        /// started or ends in failure.
        /// </summary>
        public void Speak(string textToSpeak)
        {
            int speed = 175 + Math.Max(-10, Math.Min(10, Rate)) * 10;
            int amplitude = Math.Max(0, Math.Min(100, Volume)) * 2;
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "espeak-ng";
            psi.Arguments = "-v cmn -s " + speed.ToString() + " -a " + amplitude.ToString() + " \"" + (textToSpeak ?? string.Empty).Replace("\"", "\\\"") + "\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("espeak-ng ExitCode=" + p.ExitCode.ToString());
            }
        }

        public void Dispose()
        {
        }
    }
}

// Stand-in for System.Speech.Synthesis, the Windows speech engine, which neither Mono nor these
// machines have. It holds only the members Maki calls, and hands the speaking to espeak-ng
// (Debian package espeak-ng).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        internal VoiceInfo(string name, string voiceFile)
        {
            Name = name;
            VoiceFile = voiceFile;
        }

        public string Name { get; private set; }

        // espeak-ng's File column, the form its -v option takes.
        internal string VoiceFile { get; private set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo voiceInfo)
        {
            VoiceInfo = voiceInfo;
        }

        public VoiceInfo VoiceInfo { get; private set; }
    }

    public class SpeechSynthesizer
    {
        // Read from espeak-ng once: SelectVoice follows a caller's own GetInstalledVoices.
        private ReadOnlyCollection<InstalledVoice> installedVoices;
        private VoiceInfo voice;
        // Both null: the default audio device.
        private string waveFile;
        private Stream waveStream;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            if (installedVoices != null)
            {
                return installedVoices;
            }
            var voices = new List<InstalledVoice>();
            var lines = Run("--voices", null).Split('\n');
            // After the header, one voice a line: Pty, Language, Age/Gender, VoiceName, File, other
            // languages.
            for (var i = 1; i < lines.Length; i++)
            {
                var fields = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 5)
                {
                    voices.Add(new InstalledVoice(new VoiceInfo(fields[3], fields[4])));
                }
            }
            installedVoices = voices.AsReadOnly();
            return installedVoices;
        }

        public void SelectVoice(string name)
        {
            foreach (var item in GetInstalledVoices())
            {
                if (item.VoiceInfo.Name == name)
                {
                    voice = item.VoiceInfo;
                    return;
                }
            }
            throw new ArgumentException("No installed voice is named \"" + name + "\".", "name");
        }

        public void SetOutputToWaveFile(string path)
        {
            waveFile = path;
            waveStream = null;
        }

        public void SetOutputToWaveStream(Stream audioDestination)
        {
            waveFile = null;
            waveStream = audioDestination;
        }

        public void SetOutputToDefaultAudioDevice()
        {
            waveFile = null;
            waveStream = null;
        }

        public void Speak(string textToSpeak)
        {
            var arguments = voice == null ? "--stdin" : "--stdin -v " + voice.VoiceFile;
            if (waveFile == null && waveStream == null)
            {
                // espeak-ng plays on the default sound device and ends when playback is done.
                Run(arguments, textToSpeak);
                return;
            }

            // espeak-ng exits 0 even when it cannot write its file, so it writes a file of its own
            // and the output is written here, where a failure throws.
            var temporary = Path.GetTempFileName();
            try
            {
                Run(arguments + " -w \"" + temporary + "\"", textToSpeak);
                var wave = File.ReadAllBytes(temporary);
                if (waveFile != null)
                {
                    File.WriteAllBytes(waveFile, wave);
                }
                else
                {
                    waveStream.Write(wave, 0, wave.Length);
                    waveStream.Flush();
                }
            }
            finally
            {
                File.Delete(temporary);
            }
        }

        // Runs espeak-ng with the text, if any, on its standard input and returns what it printed
        // on standard output; a non-zero exit throws with what it printed on standard error.
        private static string Run(string arguments, string text)
        {
            var startInfo = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                if (text != null)
                {
                    // A final newline, or espeak-ng speaks nothing for an empty text.
                    var bytes = Encoding.UTF8.GetBytes(text + "\n");
                    process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                }
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("espeak-ng failed: " + error.Result.Trim());
                }
                return output;
            }
        }
    }
}

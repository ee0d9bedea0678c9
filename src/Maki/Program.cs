/*
 * Command-line front end that speaks text through the shared SpeechSynthesizer held in engine.
 * Main attaches the embedded-assembly loader, then dispatches on the first argument. That argument
 * chooses either a voice listing or one of three synthesis modes. Each mode takes a second
 * argument of pipe-separated fields, selects a voice by exact name and calls its output method.
 * Every path ends in Environment.Exit: 0 after a successful case, 4 for missing or unrecognized
 * arguments, 5 for bad input or any caught exception, whose message goes to standard error.
 */
using System;
using System.IO;
using System.Speech.Synthesis;
using System.Threading;
using System.Media;
using System.Runtime.InteropServices;

namespace Maki
{
    internal static class Program
    {
        /// <summary>
        /// AssemblyDirectory, derived from this, is where --list-voices-txt writes voices.txt.
        /// </summary>
        public static readonly string AssemblyFile = typeof(Program).Assembly.Location;
        public static readonly string AssemblyDirectory = Path.GetDirectoryName(AssemblyFile);
        public static readonly int VersionMajor = 3;
        public static readonly string VersionFull = String.Format("Maki v{0} for 32-bit TTS - Created by Sample Author", VersionMajor);
        /// <summary>
        /// One engine shared by every mode; SelectVoice and the SetOutputTo calls change its state,
        /// so the voice is chosen before an output method runs.
        /// </summary>
        public static SpeechSynthesizer engine = new SpeechSynthesizer();

        static void Main(string[] args)
        {
            // Runs first so that assembly load failures from here on reach the embedded-resource
            // resolver.
            Costura.AssemblyLoader.Attach(true);
            if (args.Length == 0)
            {
                Console.WriteLine(VersionFull + "\r\n" + "Use \"--help\" for command line arguments.");
                Thread.Sleep(1000);
                Environment.Exit(4);
                return;
            }

            // Only the first argument picks the mode; a second is read only by the
            // --voice-syntax-* modes, which require exactly two.
            string arg = args[0];

            switch (arg)
            {
                case "--help":
                    Console.WriteLine(VersionFull + "\r\n" +
                        "--help: Shows these command line arguments." + "\r\n" +
                        "--list-voices: Lists the installed voices, each followed by '|'." + "\r\n" +
                        "--list-voices-txt: Writes the installed voices to voices.txt beside the program." + "\r\n" +
                        "--voice-syntax-wav \"voice|text|file\": Generates a WAVE file on disk." + "\r\n" +
                        "--voice-syntax-soundcard \"voice|text\": Outputs to the default sound device." + "\r\n" +
                        "--voice-syntax-console \"voice|text\": Reads the generated audio bytes to the console.");
                    break;
                case "--list-voices":
                    try
                    {
                        var returned = string.Empty;
                        foreach (var item in Program.engine.GetInstalledVoices())
                        {
                            // Pipes inside a name become underscores so '|' stays a clean
                            // separator; voices A and B|C print as "A|B_C|", with a trailing pipe.
                            returned = returned + item.VoiceInfo.Name.Replace("|", "_") + "|";
                        }
                        Console.WriteLine(returned);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Failure: Maki has failed. " + ex.Message);
                        System.Environment.Exit(5); return;
                    }
                    break;
                case "--list-voices-txt":
                    try
                    {
                        var returned = string.Empty;
                        foreach (var item in Program.engine.GetInstalledVoices())
                        {
                            // Names are written as they are, each followed by '|', and the file is
                            // overwritten if present.
                            returned = returned + item.VoiceInfo.Name + "|";
                        }
                        System.IO.File.WriteAllText(Path.Combine(AssemblyDirectory, "voices.txt"), returned);
                        Console.WriteLine("Successful");
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Failure: Maki has failed. " + ex.Message);
                        System.Environment.Exit(5); return;
                    }
                    break;
                case "--voice-syntax":
                    Console.Error.WriteLine("Failure: Maki cannot choose between \"--voice-syntax-wav\"/\"--voice-syntax-soundcard\"/\"--voice-syntax-console\" for you!");
                    // The return is required because the compiler does not know Exit never returns
                    // and forbids falling out of a switch section.
                    System.Environment.Exit(5); return;
                case "--voice-syntax-wav":
                    try
                    {
                        if (args.Length != 2) { Console.Error.WriteLine("Failure: Maki needs more or less arguments!"); System.Environment.Exit(5); return; }
                        // Split has no count limit, so text containing '|' gives extra fields and
                        // fails the check below; "VoiceA|hello|out.wav" gives the three required.
                        var cmd = args[1].Split('|');
                        if (cmd.Length != 3) { Console.Error.WriteLine("Failure: Maki needs only the voice name, the text to speak, and the output name! (wave output only)"); System.Environment.Exit(5); return; }
                        var name = cmd[0]; var tts = cmd[1]; var filename = cmd[2];
                        var found = false;
                        foreach (var item in Program.engine.GetInstalledVoices())
                        {
                            // Exact, case-sensitive match on the installed name; the first match
                            // wins.
                            if (item.VoiceInfo.Name == name) { Program.engine.SelectVoice(item.VoiceInfo.Name); found = true; break; }
                        }
                        // Not fatal: the engine keeps its current voice and a successful run still
                        // exits with 0.
                        if (!found) { Console.Error.WriteLine("Questionable: Maki couldn't find the requested voice. The default one will be used instead."); }
                        Program.SaveFromTTSEngine(tts, filename);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Failure: Maki has failed. " + ex.Message);
                        System.Environment.Exit(5); return;
                    }
                    break;
                case "--voice-syntax-soundcard":
                    try
                    {
                        if (args.Length != 2) { Console.Error.WriteLine("Failure: Maki needs more or less arguments!"); System.Environment.Exit(5); return; }
                        var cmd = args[1].Split('|');
                        // "VoiceA|Hi|there" splits into three fields here and is rejected with
                        // exit code 5.
                        if (cmd.Length != 2) { Console.Error.WriteLine("Failure: Maki needs only the voice name, and the text to speak! (outputs to default audio device)"); System.Environment.Exit(5); return; }
                        var name = cmd[0]; var tts = cmd[1];
                        var found = false;
                        foreach (var item in Program.engine.GetInstalledVoices())
                        {
                            if (item.VoiceInfo.Name == name) { Program.engine.SelectVoice(item.VoiceInfo.Name); found = true; break; }
                        }
                        if (!found) { Console.Error.WriteLine("Questionable: Maki couldn't find the requested voice. The default one will be used instead."); }
                        Program.SpeakFromTTSEngine(tts);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Failure: Maki has failed. " + ex.Message);
                        System.Environment.Exit(5); return;
                    }
                    break;
                case "--voice-syntax-console":
                    try
                    {
                        if (args.Length != 2) { Console.Error.WriteLine("Failure: Maki needs more or less arguments!"); System.Environment.Exit(5); return; }
                        var cmd = args[1].Split('|');
                        if (cmd.Length != 2) { Console.Error.WriteLine("Failure: Maki needs only the voice name, and the text to speak! (wave output only in console out)"); System.Environment.Exit(5); return; }
                        var name = cmd[0]; var tts = cmd[1];
                        var found = false;
                        foreach (var item in Program.engine.GetInstalledVoices())
                        {
                            if (item.VoiceInfo.Name == name) { Program.engine.SelectVoice(item.VoiceInfo.Name); found = true; break; }
                        }
                        if (!found) { Console.Error.WriteLine("Questionable: Maki couldn't find the requested voice. The default one will be used instead."); }
                        Program.ReadFromTTSEngine(tts);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Failure: Maki has failed. " + ex.Message);
                        System.Environment.Exit(5); return;
                    }
                    break;
                default:
                    Console.Error.WriteLine("Failure: Maki cannot recognize your arguments!");
                    System.Environment.Exit(4); return;
            }

            // Reached only by cases ending in break, that is, those that finished without error.
            Environment.Exit(0);
        }

        // "WAV": Generate a WAVE file on disk.
        public static void SaveFromTTSEngine(string tts, string filename)
        {
            Console.WriteLine("Working: Generating TTS audio.");
            // Output must be redirected before Speak, which blocks until the whole text is
            // rendered into the file.
            Program.engine.SetOutputToWaveFile(filename);
            Program.engine.Speak(tts);
            Console.WriteLine("Finished: Saved to \"" + filename + "\".");
        }

        // "SOUND": Output to the default sound device.
        public static void SpeakFromTTSEngine(string tts)
        {
            Console.WriteLine("Working: Speaking TTS audio.");
            // Speak is synchronous, so the finished message prints only after playback ends.
            Program.engine.SetOutputToDefaultAudioDevice();
            Program.engine.Speak(tts);
            Console.WriteLine("Finished: TTS audio playback finished.");
        }

        public static void PlayFromTTSEngineWithEndSilence(string tts, string soundcard, int silence)
        {
            Console.Error.WriteLine("Failure: No.");
        }

        // "READ": Read the generated audio bytes to the console.
        public static void ReadFromTTSEngine(string tts)
        {
            // Sends WAVE-formatted audio to standard output and prints no status text, so stdout
            // carries only the audio bytes.
            engine.SetOutputToWaveStream(System.Console.OpenStandardOutput());
            engine.Speak(tts);
        }
    }
}

/*
 * Speaks text aloud through one shared, lazily created synthesizer. Each new request cancels
 * whatever is still queued or speaking, so only the latest text is heard.
 */
using System.Speech.Synthesis;

namespace CommonLib.HelperCode
{
    public class SpeechSynth 
    {
        private static SpeechSynthesizer __synth;
        private static SpeechSynthesizer _synth
        {
            get
            {
                // Built once on first access with full volume, default rate and a preference for
                // an adult female voice, and sent to the default audio device.
                if (__synth == null)
                {
                    __synth = new SpeechSynthesizer
                    {
                        Volume = 100,
                        Rate = 0,
                    };
                    __synth.SelectVoiceByHints(VoiceGender.Female, VoiceAge.Adult);
                    __synth.SetOutputToDefaultAudioDevice();
                }
                return __synth;
            }
        }

        public static void SayAsync(string text)
        {
            _synth.SpeakAsyncCancelAll();
            _synth.SpeakAsync(text);
        }
    }
}

/*
 * Plays WAV files embedded under Sounds in the CommonLib assembly, with two shortcuts for fixed
 * sounds. An InvalidOperationException is only sent to telemetry, while any other failure is also
 * shown in a message box.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Resources;

namespace CommonLib.HelperCode
{
    public static class Sound
    {
        public static void Chime()
        {
            Play("chime.wav");
        }

        public static void ButtonBeep()
        {
            Play("click.wav");
        }

        public static void Play(string soundFileName)
        {
            try
            {
                StreamResourceInfo sri = Application.GetResourceStream(new Uri("pack://application:,,,/CommonLib;Component/Sounds/" + soundFileName));
                using (var simpleSound = new SoundPlayer(sri.Stream))
                {
                    // SoundPlayer.Play starts playback on another thread and returns without
                    // waiting for it to finish.
                    simpleSound.Play();
                }
                sri.Stream.Close();
                sri.Stream.Dispose();
            }
            catch (InvalidOperationException ioe)
            {
                Telemetry.TrackException(ioe, true);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBoxHelper.Show("ButtonBeep failed: " + ex.Message);
            }
        }
    }
}

using System;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    public class Beeper
    {
        public static void Beep(int frequency = 800, int duration = 200)
        {
            // Only the 37-32767 Hz range is permitted for frequency.
            // See http://msdn.microsoft.com/en-us/library/sf91hfh0(VS.80).aspx/

            var _ = Task.Run(() => Console.Beep(frequency, duration)).ConfigureAwait(false);
        }
    }
}

/*
 * Tracks how long it has been since the last reading and keeps a status message in step, since
 * each assignment of the elapsed seconds rewrites Status.
 */
namespace CommonLib.Comms {
    public class Data_Status {
        private readonly int _lostSignalTimeInSeconds = 5;

        private int _secondsSinceLastReading;

        public string Status { get; set; } = string.Empty;

        public int SecondsSinceLastReading {
            get {
                return _secondsSinceLastReading;
            }

            set {
                _secondsSinceLastReading = value;

                // The threshold is inclusive: 5 seconds already counts as lost, while 4 clears the
                // message.
                if (_lostSignalTimeInSeconds <= _secondsSinceLastReading) {
                    Status = "Signal lost!";
                }
                else {
                    Status = string.Empty;
                }
            }
        }
    }
}

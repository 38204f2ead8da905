/*
 * Holds one shared stopwatch and a 600000 ms (ten-minute) limit for keeping patient data.
 */
using System.Diagnostics;

namespace zalvimex.eid.reader
{
    class CardCacheTimerService
    {
        public static Stopwatch _timer = new Stopwatch();
        public const int MILISECONDS_TO_KEEP_PATIENT_DATA = 600000; //announce after 10 min
    }
}

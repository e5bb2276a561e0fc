/*
 * Measures lap times. The stopwatch starts on construction, and each Print logs the milliseconds
 * since construction or the last Print, then restarts.
 */
using System.Diagnostics;

using Debug = UnityEngine.Debug;

namespace Shell
{
    public class TimeRuler
    {
        Stopwatch _sw = new Stopwatch();

        public TimeRuler()
        {
            _sw.Start();
        }

        /// <summary>
        /// Unlike Print, this does not reset the stopwatch.
        /// </summary>
        public long GetElapsedMS()
        {
            return _sw.ElapsedMilliseconds;
        }

        public void Print(string pre)
        {
            Debug.Log(pre + _sw.ElapsedMilliseconds);
            _sw.Reset();
            _sw.Start();
        }
    }
}

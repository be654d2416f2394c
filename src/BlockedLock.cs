using System.Threading;

namespace City.Common.Bms
{
    /// <summary>
    /// Lets up to MaxCount callers hold the lock at once by spinning with 1 ms sleeps. The count
    /// test and the increment are separate steps, so two threads can both pass the test and both
    /// enter.
    /// </summary>
    public class BlockedLock
    {
        private int maxCount = 1;
        private int currentCount = 0;

        public int MaxCount
        {
            get
            {
                return maxCount;
            }
            set
            {
                Interlocked.Exchange(ref maxCount, value);
            }
        }

        public void Lock()
        {
            while (!(currentCount < maxCount))
                Thread.Sleep(1);

            Interlocked.Increment(ref currentCount);
        }

        /// <summary>
        /// Each Lock must be paired with one Unlock, or the count drifts.
        /// </summary>
        public void Unlock()
        {
            Interlocked.Decrement(ref currentCount);
        }
    }
}

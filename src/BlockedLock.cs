using System.Threading;

namespace City.Common.Bms
{
    /// <summary>
    /// Lets up to MaxCount callers hold the lock at once by spinning with 1 ms sleeps. The count
    /// is tested and raised in one atomic step.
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
            while (true)
            {
                int count = currentCount;
                if (count < maxCount && Interlocked.CompareExchange(ref currentCount, count + 1, count) == count)
                    return;
                Thread.Sleep(1);
            }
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

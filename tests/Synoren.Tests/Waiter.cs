using System;
using System.Threading;

namespace Synoren.Tests
{
    static class Waiter
    {
        /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
        public static void Until(Func<bool> condition, string what, int timeoutMs = 10000)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }
    }
}

/*
 * Lets one thread request a stop; worker code calls CheckOk, which then throws
 * OperationCanceledException. Volatile keeps the flag visible across threads.
 */
using System;

namespace TM1.Interfaces
{
    public class InterruptableWorkItem
    {
        private volatile bool _interrupted;

        public void Interrupt()
        {
            _interrupted = true;
        }

        public void CheckOk()
        {
            if (_interrupted)
                throw new OperationCanceledException("Work item interrupted");
        }
    }
}

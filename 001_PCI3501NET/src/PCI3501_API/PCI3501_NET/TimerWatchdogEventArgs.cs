/*
 * Carries the overflow byte to timer/watchdog event subscribers.
 */
using System;

namespace PCI3501_NET
{
    public class TimerWatchdogEventArgs
    {
        public byte FifoOverflow;
        public UInt32 InterruptMask;
    }
}

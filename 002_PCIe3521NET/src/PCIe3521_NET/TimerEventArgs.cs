/*
 * Carries the overflow byte and interrupt mask copied from a timer interrupt; one instance is
 * reused for every event.
 */
using System;

namespace PCIe3521_NET
{
    /// <summary>
    /// Timer Event Arguments class
    /// </summary>
    public class TimerEventArgs
    {
        #region -----Constructor-----

        public TimerEventArgs()
        {
        }

        #endregion // constructor
        #region -----Attributes-----

        public byte FifoOverflow;
        public UInt32 InterruptMask;

        #endregion // Attributes
    }
}

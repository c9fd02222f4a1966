/*
 * Opens board 0, hooks counters to both interrupt events and installs the interrupt routine. It
 * then works through digital outputs, digital inputs, analog outputs and the timer/watchdog in
 * that order, removes the routine and disposes the board. Most calls print their return code and
 * the run goes on regardless; only a failed open stops it, with exit code 1. The counters are
 * shared with the handlers and are printed once the routine is gone, when they can no longer
 * change.
 */
using System;
using System.Threading;
using PCI3501_NET;

namespace PCI3501_Example
{
    /// <summary>
    /// Runs each job of the PCI3501 library once on board 0 and prints what it gives (0: success)
    /// </summary>
    class Program
    {
        static int Main()
        {
            Console.WriteLine("Boards: " + PCI3501.GetBoardNumber());

            // OpenBoard returns null for an index with no board instead of throwing, which the
            // check below relies on.
            PCI3501 board = PCI3501.OpenBoard(0);
            if (board == null)
            {
                return 1;
            }

            int timerWatchdogEvents = 0;
            int pldFifoOverflowEvents = 0;
            // Interlocked keeps the counts right if the events are raised on a thread other than
            // Main's.
            board.TimerWatchdogEventReceived += (source, args) => Interlocked.Increment(ref timerWatchdogEvents);
            board.PldFifoOverflowEventReceived += source => Interlocked.Increment(ref pldFifoOverflowEvents);
            // The handlers are attached before the routine is installed, so an interrupt arriving
            // straight after installation already finds a subscriber.
            Console.WriteLine("SetBoardIntRoutine: " + board.SetBoardIntRoutine());

            byte status = 0;
            // With memory on, each On call adds to the outputs already set and the Off calls are
            // accepted; the tests show that with memory off, On replaces all outputs and Off is
            // refused.
            Console.WriteLine("SetDigitalOutputMemoryOn: " + board.SetDigitalOutputMemoryOn());
            Console.WriteLine("Set1DigitalOutputOn(0): " + board.Set1DigitalOutputOn(0));
            Console.WriteLine("Set2DigitalOutputsOn(0x02): " + board.Set2DigitalOutputsOn(0x02));
            // With memory on, output 0 from the single call plus bit 1 from mask 0x02 should read
            // back as 0x03.
            board.Get2DigitalOutputsStatus(ref status);
            Console.WriteLine("Digital outputs: 0x" + status.ToString("X2"));
            Console.WriteLine("Set1DigitalOutputOff(0): " + board.Set1DigitalOutputOff(0));
            // status is reused: this call overwrites it with 0 or 1 for output 0 alone, here 0
            // after the Off call.
            board.Get1DigitalOutputsStatus(0, ref status);
            Console.WriteLine("Digital output 0: " + status);
            Console.WriteLine("Set2DigitalOutputsOff(0x02): " + board.Set2DigitalOutputsOff(0x02));
            // Clearing bit 1 after output 0 went off should leave 0x00.
            board.Get2DigitalOutputsStatus(ref status);
            Console.WriteLine("Digital outputs: 0x" + status.ToString("X2"));

            byte input = 0;
            // The single read yields 0 or 1; the two-input read yields bit n for input n, so
            // levels 0x02 read 0 on input 0 and 1 on input 1.
            board.Read1DigitalInput(0, ref input);
            Console.WriteLine("Digital input 0: " + input);
            board.Read2DigitalInputs(ref input);
            Console.WriteLine("Digital inputs: 0x" + input.ToString("X2"));

            IntPtr notUsed = IntPtr.Zero;
            Console.WriteLine("Write1AnalogOutput(0, unipolar, 0x0800): " + board.Write1AnalogOutput(0, 0, 0x0800));
            // The three arrays are parallel and the count 3 matches their length: channel 1 gets
            // 0x0100 with flag 0, channel 3 gets 0x07ff with flag 1.
            Console.WriteLine("WriteMoreAnalogOutputs(1-3): " + board.WriteMoreAnalogOutputs(3, new byte[] { 1, 2, 3 },
                new byte[] { 0, 0, 1 }, new ushort[] { 0x0100, 0x0fff, 0x07ff }, ref notUsed));

            // 10 ms timer/watchdog with interrupts
            Console.WriteLine("InitAndStartTimerWatchdog(10 ms): " + board.InitAndStartTimerWatchdog(10, 1, 1, 0));
            // 105 ms covers just over ten 10 ms periods, so interrupts have had time to occur
            // before the status is read.
            Thread.Sleep(105);
            uint value = 0;
            byte overflow = 0, softTrigger = 0, extTrigger = 0;
            board.ReadTimerWatchdogStatus(ref value, ref overflow, ref softTrigger, ref extTrigger);
            Console.WriteLine("Timer/watchdog: value " + value + ", overflow " + overflow + ", soft trigger "
                + softTrigger + ", external trigger " + extTrigger);
            // In the tests, a software trigger sets the soft trigger flag and reloads the count to
            // its start value.
            Console.WriteLine("TriggerTimerWatchdog: " + board.TriggerTimerWatchdog());
            board.ReadTimerWatchdogValue(ref value);
            Console.WriteLine("Timer/watchdog value: " + value);
            // The timer stops before the routine is removed, so no interrupt arrives while the
            // routine is being removed.
            Console.WriteLine("StopTimerWatchdog: " + board.StopTimerWatchdog());
            Console.WriteLine("ResetBoardIntRoutine: " + board.ResetBoardIntRoutine());
            Console.WriteLine("Events: timer/watchdog " + timerWatchdogEvents + ", PLD FIFO overflow " + pldFifoOverflowEvents);
            board.Dispose();
            // Board 0 is opened anew; only whether that returned an object is printed.
            Console.WriteLine("Disposed; board 0 opens again: " + (PCI3501.OpenBoard(0) != null));
            return 0;
        }
    }
}

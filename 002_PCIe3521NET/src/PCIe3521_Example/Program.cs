/*
 * Opens board 0 and attaches a timer-event handler that counts events and keeps the interrupt mask
 * of the last one, then installs the interrupt routine. It exercises the four digital outputs, the
 * digital inputs, the analog outputs and timer 0, then removes the routine and disposes the board.
 * Most return codes are printed without being checked; only a failed open ends the run, with exit
 * code 1.
 */
using System;
using System.Threading;
using PCIe3521_NET;

namespace PCIe3521_Example
{
    /// <summary>
    /// Runs each job of the PCIe3521 library once on board 0 and prints what it gives (0: success)
    /// </summary>
    class Program
    {
        static int Main()
        {
            Console.WriteLine("Boards: " + PCIe3521.GetBoardNumber());

            // OpenBoard returns null for an index with no board instead of throwing, hence the
            // check.
            PCIe3521 board = PCIe3521.OpenBoard(0);
            if (board == null)
            {
                return 1;
            }

            int timerEvents = 0;
            UInt32 interruptMask = 0;
            board.TimerEventReceived += (source, args) =>
            {
                Interlocked.Increment(ref timerEvents);
                // Each event overwrites the mask, so the printed value belongs to the last
                // interrupt only; Interlocked guards the count in case events are raised on
                // another thread.
                interruptMask = args.InterruptMask;
            };
            // The handler is attached before the routine, so an early interrupt is not missed.
            Console.WriteLine("SetBoardIntRoutine: " + board.SetBoardIntRoutine());

            byte status = 0;
            // With memory on, On calls add to the current outputs and Off calls are accepted; with
            // memory off, the tests show that Off is refused.
            Console.WriteLine("SetDigitalOutputMemoryOn: " + board.SetDigitalOutputMemoryOn());
            Console.WriteLine("Set1DigitalOutputOn(0): " + board.Set1DigitalOutputOn(0));
            Console.WriteLine("Set4DigitalOutputsOn(0x0C): " + board.Set4DigitalOutputsOn(0x0C));
            // Output 0 plus mask 0x0C (outputs 2 and 3) should read 0x0D.
            board.Get4DigitalOutputsStatus(ref status);
            Console.WriteLine("Digital outputs: 0x" + status.ToString("X2"));
            Console.WriteLine("Set1DigitalOutputOff(0): " + board.Set1DigitalOutputOff(0));
            // Reads output 0 alone as 0 or 1, here 0.
            board.Get1DigitalOutputsStatus(0, ref status);
            Console.WriteLine("Digital output 0: " + status);
            Console.WriteLine("Set4DigitalOutputsOff(0x04): " + board.Set4DigitalOutputsOff(0x04));
            // Clearing bit 2 from the remaining 0x0C leaves 0x08.
            board.Get4DigitalOutputsStatus(ref status);
            Console.WriteLine("Digital outputs: 0x" + status.ToString("X2"));

            byte input = 0;
            board.Read1DigitalInput(0, ref input);
            Console.WriteLine("Digital input 0: " + input);
            // The four-input read returns one bit per input; for example, levels 0x0A read 1 on
            // inputs 1 and 3.
            board.Read4DigitalInputs(ref input);
            Console.WriteLine("Digital inputs: 0x" + input.ToString("X2"));

            Console.WriteLine("Write1AnalogOutput(0, unipolar, 0x0800): " + board.Write1AnalogOutput(0, 0, 0x0800));
            // Unlike the PCI3501 call, this one has no trailing ref argument; the arrays are
            // parallel and the count 3 matches their length.
            Console.WriteLine("WriteMoreAnalogOutputs(1-3): " + board.WriteMoreAnalogOutputs(3, new byte[] { 1, 2, 3 },
                new byte[] { 0, 0, 1 }, new UInt16[] { 0x0100, 0x0fff, 0x07ff }));

            // Timer 0: 10 ms with interrupts
            Console.WriteLine("InitAndStartTimer(0, 10 ms): " + board.InitAndStartTimer(0, 0, 1, 0, 1, 10, 0));
            // 105 ms is just over ten periods of the 10 ms timer.
            Thread.Sleep(105);
            byte timerStatus = 0, softwareTrigger = 0;
            UInt16 value = 0;
            board.ReadTimerStatus(0, ref timerStatus, ref softwareTrigger, ref value);
            Console.WriteLine("Timer 0: status " + timerStatus + ", software trigger " + softwareTrigger + ", value " + value);
            Console.WriteLine("TriggerTimer(0): " + board.TriggerTimer(0));
            // The second read shows the trigger's effect; in the tests, a trigger sets the
            // software trigger flag and reloads the count to its start value.
            board.ReadTimerStatus(0, ref timerStatus, ref softwareTrigger, ref value);
            Console.WriteLine("Timer 0: status " + timerStatus + ", software trigger " + softwareTrigger + ", value " + value);
            // The timer stops before the routine is removed, and the count and mask are printed
            // only afterwards, when they no longer change.
            Console.WriteLine("StopTimer(0): " + board.StopTimer(0));
            Console.WriteLine("ResetBoardIntRoutine: " + board.ResetBoardIntRoutine());
            Console.WriteLine("Timer events: " + timerEvents + ", interrupt mask 0x" + interruptMask.ToString("X"));
            board.Dispose();
            // Opens board 0 anew and prints only whether that returned an object.
            Console.WriteLine("Disposed; board 0 opens again: " + (PCIe3521.OpenBoard(0) != null));
            return 0;
        }
    }
}

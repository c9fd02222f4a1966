/*
 * Checks the PCI3501 wrapper through the native PCI3501.dll: opening by index, closing by Dispose
 * and by the finalizer, and interrupt dispatch to the two events. It also covers digital outputs
 * in both memory modes, channel limits, digital inputs, analog outputs and the timer/watchdog.
 * Three extra exports of the DLL set input levels, read back an analog output and raise an
 * interrupt. Asserts placed right after a raise rely on the handlers having run before that call
 * returns. Native state outlives each test, so tests that check outputs first set the memory mode
 * they depend on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace PCI3501_NET.Tests
{
    /// <summary>
    /// The jobs of PCI3501 against the driver's stand-in, stubs/PCI3501.c. Its state lasts for the whole
    /// process: all the tests stand in this one class, which xunit runs one test at a time.
    /// </summary>
    public class PCI3501Tests
    {
        /// <summary>
        /// Sets the level of every digital input of a board at once, one bit per input.
        /// </summary>
        [DllImport("PCI3501.dll")]
        static extern void stub_PCI3501_SetDigitalInputs(byte board, byte levels);

        [DllImport("PCI3501.dll")]
        static extern ushort stub_PCI3501_GetAnalogOutput(byte board, byte channel);

        /// <summary>
        /// Runs the board's interrupt routine with the given overflow byte and source mask; the
        /// tests below show that 0x02 raises the timer/watchdog event and 0x10 the PLD FIFO
        /// overflow event.
        /// </summary>
        [DllImport("PCI3501.dll")]
        static extern void stub_PCI3501_RaiseInterrupt(byte board, byte overflow, uint source);

        [Fact]
        public void OpensEachBoard()
        {
            // The DLL reports two boards, so indices 0 and 1 are valid while -1 and 2 are not.
            Assert.Equal(2, PCI3501.GetBoardNumber());
            Assert.NotNull(PCI3501.OpenBoard(0));
            Assert.NotNull(PCI3501.OpenBoard(1));
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(2)]
        public void RefusesAnIndexOutsideTheBoards(int index)
        {
            // OpenBoard reports a bad index by writing to the console and returning null, so the
            // output is captured to check the message.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Null(PCI3501.OpenBoard(index));
            }
            finally
            {
                // Restoring in finally keeps a failed assert from leaving Console redirected for
                // later tests.
                Console.SetOut(console);
            }
            // Trim drops the line break that WriteLine adds.
            Assert.Equal("index not valid", output.ToString().Trim());
        }

        [Fact]
        public void FinalizerClosesTheBoard()
        {
            // The board is opened in a helper that is never inlined, so no local in this method
            // keeps the PCI3501 object reachable and the collection below can finalize it.
            IntPtr handle = OpenAndForget();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // A native call on the old handle now returns nonzero, showing that the finalizer
            // closed it.
            Assert.NotEqual(0, DllImport.i_PCI3501_SetDigitalOutputMemoryOn(handle));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IntPtr OpenAndForget()
        {
            IntPtr handle = HandleOf(PCI3501.OpenBoard(0));
            // Checking that the handle works while open shows that the later failure comes from
            // closing, not from a bad handle.
            Assert.Equal(0, DllImport.i_PCI3501_SetDigitalOutputMemoryOn(handle));
            return handle;
        }

        static IntPtr HandleOf(PCI3501 board)
        {
            // Reads the private field by name; if it is renamed, GetField returns null and the
            // tests fail with a NullReferenceException.
            return (IntPtr)typeof(PCI3501).GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(board);
        }

        [Fact]
        public void DisposeClosesTheBoardAndItsRoutineAtOnce()
        {
            PCI3501 board = PCI3501.OpenBoard(0);
            int pldFifoOverflowEvents = 0;
            board.PldFifoOverflowEventReceived += source => pldFifoOverflowEvents++;
            Assert.Equal(0, board.SetBoardIntRoutine());
            // The handle is taken before Dispose, because the final assert needs it.
            IntPtr handle = HandleOf(board);
            board.Dispose();
            // An interrupt raised after Dispose must not reach the handler, which shows that
            // Dispose also removed the routine.
            stub_PCI3501_RaiseInterrupt(0, 0, 0x10);
            Assert.Equal(0, pldFifoOverflowEvents);
            // Nonzero here means the handle was closed during Dispose, not later by the finalizer.
            Assert.NotEqual(0, DllImport.i_PCI3501_SetDigitalOutputMemoryOn(handle));
        }

        [Fact]
        public void RoutineRaisesTheEventOfItsSource()
        {
            PCI3501 board = PCI3501.OpenBoard(0);
            int timerWatchdogEvents = 0, pldFifoOverflowEvents = 0;
            byte fifoOverflow = 0;
            board.TimerWatchdogEventReceived += (source, args) =>
            {
                timerWatchdogEvents++;
                fifoOverflow = args.FifoOverflow;
            };
            board.PldFifoOverflowEventReceived += source => pldFifoOverflowEvents++;
            Assert.Equal(0, board.SetBoardIntRoutine());

            // Overflow 1 with source 0x02 raises only the timer/watchdog event, and its args carry
            // the overflow byte through as FifoOverflow.
            stub_PCI3501_RaiseInterrupt(0, 1, 0x02);
            Assert.Equal((1, 1, 0), (timerWatchdogEvents, fifoOverflow, pldFifoOverflowEvents));
            stub_PCI3501_RaiseInterrupt(0, 0, 0x10);
            Assert.Equal((1, 1), (timerWatchdogEvents, pldFifoOverflowEvents));
            // Both sources at once: the PLD FIFO overflow wins
            stub_PCI3501_RaiseInterrupt(0, 0, 0x12);
            Assert.Equal((1, 2), (timerWatchdogEvents, pldFifoOverflowEvents));

            // Once the routine is removed, neither source raises its event, so the counts stay at
            // 1 and 2.
            Assert.Equal(0, board.ResetBoardIntRoutine());
            stub_PCI3501_RaiseInterrupt(0, 0, 0x02);
            stub_PCI3501_RaiseInterrupt(0, 0, 0x10);
            Assert.Equal((1, 2), (timerWatchdogEvents, pldFifoOverflowEvents));
        }

        [Fact]
        public void SetsAndGetsDigitalOutputsWithMemoryOn()
        {
            PCI3501 board = PCI3501.OpenBoard(0);
            byte status = 0;
            // Memory mode persists across tests, so it is set here first; clearing both outputs
            // with 0x03 makes the expected status independent of earlier tests.
            Assert.Equal(0, board.SetDigitalOutputMemoryOn());
            Assert.Equal(0, board.Set2DigitalOutputsOff(0x03));
            Assert.Equal(0, board.Set1DigitalOutputOn(1));
            Assert.Equal(0, board.Set2DigitalOutputsOn(0x01));
            Assert.Equal(0, board.Get2DigitalOutputsStatus(ref status));
            // 0x03 is output 1 from the single call plus bit 0 from mask 0x01, and memory on keeps
            // both.
            Assert.Equal(0x03, status);
            Assert.Equal(0, board.Set1DigitalOutputOff(1));
            Assert.Equal(0, board.Get1DigitalOutputsStatus(1, ref status));
            // The single-channel read writes 0 or 1 into the same variable, not a mask.
            Assert.Equal(0, status);
            Assert.Equal(0, board.Set2DigitalOutputsOff(0x01));
            board.Get2DigitalOutputsStatus(ref status);
            Assert.Equal(0, status);
        }

        [Fact]
        public void WithMemoryOffSetsExactlyTheGivenOutputsAndRefusesOff()
        {
            PCI3501 board = PCI3501.OpenBoard(0);
            byte status = 0;
            // With memory off, each On call replaces all outputs: mask 0x01 followed by output 1
            // leaves only 0x02.
            Assert.Equal(0, board.SetDigitalOutputMemoryOff());
            board.Set2DigitalOutputsOn(0x01);
            board.Set1DigitalOutputOn(1);
            board.Get2DigitalOutputsStatus(ref status);
            Assert.Equal(0x02, status);
            Assert.NotEqual(0, board.Set1DigitalOutputOff(1));
            Assert.NotEqual(0, board.Set2DigitalOutputsOff(0x02));
        }

        [Fact]
        public void RefusesAChannelOverTheLast()
        {
            PCI3501 board = PCI3501.OpenBoard(0);
            byte value = 0;
            IntPtr notUsed = IntPtr.Zero;
            // The board has digital channels 0 and 1 and analog channels 0 to 3, so 2 and 4 are
            // the first indices out of range.
            Assert.NotEqual(0, board.Set1DigitalOutputOn(2));
            Assert.NotEqual(0, board.Get1DigitalOutputsStatus(2, ref value));
            Assert.NotEqual(0, board.Read1DigitalInput(2, ref value));
            Assert.NotEqual(0, board.Write1AnalogOutput(4, 0, 0));
            // One bad channel among the array entries makes the whole call fail.
            Assert.NotEqual(0, board.WriteMoreAnalogOutputs(2, new byte[] { 0, 4 }, new byte[] { 0, 0 },
                new ushort[] { 0, 0 }, ref notUsed));
        }

        [Fact]
        public void ReadsDigitalInputs()
        {
            PCI3501 board = PCI3501.OpenBoard(1);
            byte value = 0;
            // Levels 0x02 set only input 1, so input 0 reads 0, input 1 reads 1 and the two-input
            // read gives 0x02 back.
            stub_PCI3501_SetDigitalInputs(1, 0x02);
            Assert.Equal(0, board.Read1DigitalInput(0, ref value));
            Assert.Equal(0, value);
            board.Read1DigitalInput(1, ref value);
            Assert.Equal(1, value);
            Assert.Equal(0, board.Read2DigitalInputs(ref value));
            Assert.Equal(0x02, value);
        }

        [Fact]
        public void WritesAnalogOutputs()
        {
            PCI3501 board = PCI3501.OpenBoard(1);
            IntPtr notUsed = IntPtr.Zero;
            Assert.Equal(0, board.Write1AnalogOutput(0, 0, 0x0800));
            Assert.Equal(0, board.WriteMoreAnalogOutputs(2, new byte[] { 2, 3 }, new byte[] { 0, 1 },
                new ushort[] { 0x0fff, 0x07ff }, ref notUsed));
            // Each channel holds the value written to it: channel 0 from the single write,
            // channels 2 and 3 from the array write.
            Assert.Equal(0x0800, stub_PCI3501_GetAnalogOutput(1, 0));
            Assert.Equal(0x0fff, stub_PCI3501_GetAnalogOutput(1, 2));
            Assert.Equal(0x07ff, stub_PCI3501_GetAnalogOutput(1, 3));
        }

        [Fact]
        public void TimerWatchdogCountsDownInterruptsAndTriggers()
        {
            PCI3501 board = PCI3501.OpenBoard(1);
            using ManualResetEventSlim received = new ManualResetEventSlim();
            board.TimerWatchdogEventReceived += (source, args) => received.Set();
            board.SetBoardIntRoutine();
            uint value = 0;
            byte overflow = 0, softTrigger = 0, extTrigger = 0;
            try
            {
                Assert.Equal(0, board.InitAndStartTimerWatchdog(10, 1, 1, 0));
                // Waiting up to 5 s for the first event, instead of sleeping a fixed time, lets
                // the test go on as soon as the interrupt arrives.
                Assert.True(received.Wait(5000));
                Assert.Equal(0, board.ReadTimerWatchdogStatus(ref value, ref overflow, ref softTrigger, ref extTrigger));
                Assert.Equal((1, 0), (overflow, softTrigger));
                // The count runs down from 10, so right after an interrupt it lies between 1 and
                // 10.
                Assert.InRange(value, 1u, 10u);
            }
            finally
            {
                // Stopping in finally keeps a failed assert from leaving the timer interrupting
                // later tests.
                Assert.Equal(0, board.StopTimerWatchdog());
                board.ResetBoardIntRoutine();
            }
            // After the stop, a software trigger reloads the count to 10 and sets the soft trigger
            // flag.
            Assert.Equal(0, board.TriggerTimerWatchdog());
            Assert.Equal(0, board.ReadTimerWatchdogValue(ref value));
            Assert.Equal(10u, value);
            board.ReadTimerWatchdogStatus(ref value, ref overflow, ref softTrigger, ref extTrigger);
            Assert.Equal(1, softTrigger);
        }
    }
}

/*
 * Checks the PCIe3521 wrapper through the native PCIe3521.dll: opening by index, closing by
 * Dispose and by the finalizer, and timer interrupts reaching TimerEventReceived. It also covers
 * digital outputs in both memory modes, channel and timer limits, digital inputs, analog outputs
 * and the timer count. Two extra exports of the DLL set input levels and read back an analog
 * output. Timer events come from timers actually running, so those tests wait with timeouts.
 * Native state outlives each test, so tests that check outputs first set the memory mode they
 * depend on.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace PCIe3521_NET.Tests
{
    /// <summary>
    /// The jobs of PCIe3521 against the driver's stand-in, stubs/PCIe3521.c. Its state lasts for the whole
    /// process: all the tests stand in this one class, which xunit runs one test at a time.
    /// </summary>
    public class PCIe3521Tests
    {
        /// <summary>
        /// Sets all input levels of a board at once, one bit per input.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        static extern void stub_PCIe3521_SetDigitalInputs(byte board, byte levels);

        [DllImport("PCIe3521.dll")]
        static extern UInt16 stub_PCIe3521_GetAnalogOutput(byte board, byte channel);

        [Fact]
        public void OpensEachBoard()
        {
            // Two boards exist: 0 and 1 are valid indices, -1 and 2 are not.
            Assert.Equal(2, PCIe3521.GetBoardNumber());
            Assert.NotNull(PCIe3521.OpenBoard(0));
            Assert.NotNull(PCIe3521.OpenBoard(1));
        }

        [Theory]
        [InlineData(-1)]
        [InlineData(2)]
        public void RefusesAnIndexOutsideTheBoards(Int32 index)
        {
            // OpenBoard reports a bad index on the console and returns null, so the output is
            // captured to check the message and restored in finally.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Null(PCIe3521.OpenBoard(index));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("index not valid", output.ToString().Trim());
        }

        [Fact]
        public void FinalizerClosesTheBoard()
        {
            // The helper is never inlined, so nothing in this frame keeps the board reachable and
            // the collection below can finalize it.
            IntPtr handle = OpenAndForget();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Nonzero from a call on the old handle shows that the finalizer closed it.
            Assert.NotEqual(0, DllImport.i_PCIe3521_SetDigitalOutputMemoryOn(handle));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IntPtr OpenAndForget()
        {
            IntPtr handle = HandleOf(PCIe3521.OpenBoard(0));
            // Proves the handle works while open, so the later failure is due to closing.
            Assert.Equal(0, DllImport.i_PCIe3521_SetDigitalOutputMemoryOn(handle));
            return handle;
        }

        static IntPtr HandleOf(PCIe3521 board)
        {
            // Reads the private field by name; a rename makes GetField return null and these tests
            // throw.
            return (IntPtr)typeof(PCIe3521).GetField("handle", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(board);
        }

        [Fact]
        public void DisposeClosesTheBoardAtOnce()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            IntPtr handle = HandleOf(board);
            board.Dispose();
            // The handle fails right after Dispose, without waiting for a collection.
            Assert.NotEqual(0, DllImport.i_PCIe3521_SetDigitalOutputMemoryOn(handle));
        }

        [Fact]
        public void RoutineRaisesTimerEventWithTheTimersMask()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            TimerEventArgs received = null;
            using ManualResetEventSlim raised = new ManualResetEventSlim();
            board.TimerEventReceived += (source, args) =>
            {
                received = args;
                raised.Set();
            };
            Assert.Equal(0, board.SetBoardIntRoutine());
            try
            {
                // Starts timer 1 with start count 10 while the routine is installed; the wait
                // below gives it up to 5 s to fire.
                Assert.Equal(0, board.InitAndStartTimer(1, 0, 1, 0, 1, 10, 0));
                Assert.True(raised.Wait(5000));
            }
            finally
            {
                // Stop and reset run in finally, so a failed wait leaves no running timer or
                // installed routine behind for later tests.
                board.StopTimer(1);
                board.ResetBoardIntRoutine();
            }
            // Timer 1 reports the mask 2, with FifoOverflow 0.
            Assert.Equal((2u, (byte)0), (received.InterruptMask, received.FifoOverflow));
        }

        [Fact]
        public void NoTimerEventAfterResetBoardIntRoutine()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            int timerEvents = 0;
            board.TimerEventReceived += (source, args) => Interlocked.Increment(ref timerEvents);
            board.SetBoardIntRoutine();
            // The routine is removed before the timer starts, so the timer's interrupts have no
            // routine to raise the event.
            Assert.Equal(0, board.ResetBoardIntRoutine());
            // Start count 1 lets the timer expire repeatedly within the 50 ms sleep, so a zero
            // count below is meaningful.
            board.InitAndStartTimer(0, 0, 1, 0, 1, 1, 0);
            Thread.Sleep(50);
            board.StopTimer(0);
            Assert.Equal(0, timerEvents);
        }

        [Fact]
        public void SetsAndGetsDigitalOutputsWithMemoryOn()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            byte status = 0;
            // Memory mode persists across tests, so it is set first and all four outputs are
            // cleared with 0x0F.
            Assert.Equal(0, board.SetDigitalOutputMemoryOn());
            Assert.Equal(0, board.Set4DigitalOutputsOff(0x0F));
            Assert.Equal(0, board.Set1DigitalOutputOn(3));
            Assert.Equal(0, board.Set4DigitalOutputsOn(0x05));
            Assert.Equal(0, board.Get4DigitalOutputsStatus(ref status));
            // 0x0D is output 3 from the single call plus bits 0 and 2 from mask 0x05.
            Assert.Equal(0x0D, status);
            Assert.Equal(0, board.Set1DigitalOutputOff(3));
            Assert.Equal(0, board.Get1DigitalOutputsStatus(3, ref status));
            Assert.Equal(0, status);
            Assert.Equal(0, board.Set4DigitalOutputsOff(0x04));
            board.Get4DigitalOutputsStatus(ref status);
            // Clearing bit 2 after output 3 went off leaves 0x01.
            Assert.Equal(0x01, status);
        }

        [Fact]
        public void WithMemoryOffSetsExactlyTheGivenOutputsAndRefusesOff()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            byte status = 0;
            Assert.Equal(0, board.SetDigitalOutputMemoryOff());
            board.Set4DigitalOutputsOn(0x03);
            board.Set1DigitalOutputOn(2);
            board.Get4DigitalOutputsStatus(ref status);
            // Memory off makes each On call replace the outputs: 0x03 followed by output 2 leaves
            // 0x04.
            Assert.Equal(0x04, status);
            Assert.NotEqual(0, board.Set1DigitalOutputOff(2));
            Assert.NotEqual(0, board.Set4DigitalOutputsOff(0x04));
        }

        [Fact]
        public void RefusesAChannelOrTimerOverTheLast()
        {
            PCIe3521 board = PCIe3521.OpenBoard(0);
            byte value = 0;
            UInt16 count = 0;
            // There are four digital and analog channels (0 to 3) and two timers (0 and 1), so 4
            // and 2 are the first values out of range.
            Assert.NotEqual(0, board.Set1DigitalOutputOn(4));
            Assert.NotEqual(0, board.Get1DigitalOutputsStatus(4, ref value));
            Assert.NotEqual(0, board.Read1DigitalInput(4, ref value));
            Assert.NotEqual(0, board.Write1AnalogOutput(4, 0, 0));
            Assert.NotEqual(0, board.InitAndStartTimer(2, 0, 1, 0, 0, 10, 0));
            Assert.NotEqual(0, board.ReadTimerStatus(2, ref value, ref value, ref count));
        }

        [Fact]
        public void ReadsDigitalInputs()
        {
            PCIe3521 board = PCIe3521.OpenBoard(1);
            byte value = 0;
            // Levels 0x0A set inputs 1 and 3, so input 0 reads 0, input 3 reads 1 and the
            // four-input read returns 0x0A.
            stub_PCIe3521_SetDigitalInputs(1, 0x0A);
            Assert.Equal(0, board.Read1DigitalInput(0, ref value));
            Assert.Equal(0, value);
            board.Read1DigitalInput(3, ref value);
            Assert.Equal(1, value);
            Assert.Equal(0, board.Read4DigitalInputs(ref value));
            Assert.Equal(0x0A, value);
        }

        [Fact]
        public void WritesAnalogOutputs()
        {
            PCIe3521 board = PCIe3521.OpenBoard(1);
            Assert.Equal(0, board.Write1AnalogOutput(0, 0, 0x0800));
            Assert.Equal(0, board.WriteMoreAnalogOutputs(2, new byte[] { 2, 3 }, new byte[] { 0, 1 },
                new UInt16[] { 0x0fff, 0x07ff }));
            // Each channel holds what was last written: channel 0 from the single write, channels
            // 2 and 3 from the array write.
            Assert.Equal(0x0800, stub_PCIe3521_GetAnalogOutput(1, 0));
            Assert.Equal(0x0fff, stub_PCIe3521_GetAnalogOutput(1, 2));
            Assert.Equal(0x07ff, stub_PCIe3521_GetAnalogOutput(1, 3));
        }

        [Fact]
        public void TimerCountsDownOverflowsAndTriggers()
        {
            PCIe3521 board = PCIe3521.OpenBoard(1);
            byte status = 0, softwareTrigger = 0;
            UInt16 value = 0;
            // No routine is installed, so the test polls the status instead of waiting for an
            // event.
            Assert.Equal(0, board.InitAndStartTimer(0, 0, 1, 0, 0, 10, 0));
            try
            {
                // SpinUntil polls for up to 5 s until a read succeeds with status 1; its result is
                // not checked, so a timeout shows up as the asserts below failing.
                SpinWait.SpinUntil(() => board.ReadTimerStatus(0, ref status, ref softwareTrigger, ref value) == 0
                    && status == 1, 5000);
                Assert.Equal((1, 0), (status, softwareTrigger));
                // The count lies between 1 and the start count 10.
                Assert.InRange(value, 1, 10);
            }
            finally
            {
                // Stopping in finally keeps a failed assert from leaving timer 0 running into
                // later tests.
                Assert.Equal(0, board.StopTimer(0));
            }
            Assert.Equal(0, board.TriggerTimer(0));
            board.ReadTimerStatus(0, ref status, ref softwareTrigger, ref value);
            // After the stop, a trigger sets the software trigger flag and reloads the count to
            // 10.
            Assert.Equal((1, 10), (softwareTrigger, value));
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCI3501_NET
{
    /// <summary>
    /// One instance per opened board. Instances come only from OpenBoard, because the constructor
    /// is private.
    /// </summary>
    public class PCI3501 : IDisposable
    {
        int index;
        IntPtr handle;

        public delegate void TimerWatchdogEventHandler(object source, TimerWatchdogEventArgs args);
        /// <summary>
        /// Raised from inside the native interrupt callback, so it fires only after
        /// SetBoardIntRoutine has registered the routine.
        /// </summary>
        public event TimerWatchdogEventHandler TimerWatchdogEventReceived;

        public delegate void PldFifoOverflowEventHandler(object source);
        public event PldFifoOverflowEventHandler PldFifoOverflowEventReceived;

        TimerWatchdogEventArgs TimerWatchdogEventArgs;

        /// <summary>
        /// Holding the delegate in a field keeps it reachable as long as this object is, so the
        /// pointer handed to the DLL stays valid.
        /// </summary>
        DllImport.InterruptFunctionEventHandler interruptFunctionHandler;

        private PCI3501()
        {
            // -1 and IntPtr.Zero mark an object with no open board. The same values are restored
            // after closing.
            index = -1;
            handle = IntPtr.Zero;

            // A single args instance is reused for every timer interrupt. A handler that keeps a
            // reference sees later FifoOverflow values.
            TimerWatchdogEventArgs = new TimerWatchdogEventArgs();

            // Create the delegate function
            interruptFunctionHandler = new DllImport.InterruptFunctionEventHandler(this.InterruptFunction);
            GC.KeepAlive(interruptFunctionHandler);
        }

        ~PCI3501()
        {
            // Runs only when Dispose was not called, because Dispose suppresses finalization.
            DllImport.i_PCI3501_CloseBoard(handle);

            index = -1;
            handle = IntPtr.Zero;
        }

        /// <summary>
        /// This function closes the board, with its interrupt routine, at once instead of at the finalizer
        /// </summary>
        public void Dispose()
        {
            DllImport.i_PCI3501_CloseBoard(handle);

            index = -1;
            handle = IntPtr.Zero;
            // Keeps the finalizer from calling CloseBoard a second time for the same object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null on any failure and writes the reason to the console. Valid indexes run from
        /// 0 to the board count minus 1.
        /// </summary>
        public static PCI3501 OpenBoard(int index)
        {
            int numBoards = 0;
            IntPtr deviceHandle = IntPtr.Zero;

            // -1 means the DLL call failed, which is not the same as zero boards. With zero
            // boards, every index fails the range check below.
            if ((numBoards = GetBoardNumber()) == -1)
            {
                Console.WriteLine("GetBoardNumber failed");
                return null;
            }

            if (index < 0 || index >= numBoards)
            {
                Console.WriteLine("index not valid");
                return null;
            }

            // The cast cannot truncate: the board count comes from a byte, so any index that
            // passed the check is at most 254.
            if (DllImport.i_PCI3501_OpenBoardViaIndex((byte)index, ref deviceHandle) != 0)
            {
                Console.WriteLine("i_PCI3501_OpenBoardViaIndex failed");
                return null;
            }

            // The object initializer runs after the private constructor, so the callback delegate
            // exists before the handle is set.
            return new PCI3501
            {
                index = index,
                handle = deviceHandle
            };
        }

        /// <summary>
        /// Returns the board count, 0 to 255, or -1 if the DLL reports an error.
        /// </summary>
        public static int GetBoardNumber()
        {
            byte boardNumber = 0;

            if (DllImport.i_PCI3501_GetNumberOfBoards(ref boardNumber) != 0)
            {
                return -1;
            }

            return boardNumber;
        }

        protected virtual void OnPldFifoOverflowEventReceived()
        {
            if (PldFifoOverflowEventReceived != null)
            {
                PldFifoOverflowEventReceived(this);
            }
        }

        /// <summary>
        /// Called by native code through interruptFunctionHandler. Bit 0x10 is tested first, so for
        /// source 0x12 only the PLD FIFO overflow event fires and the timer event is skipped.
        /// </summary>
        private void InterruptFunction(IntPtr handle, byte overflow, uint source)
        {
            if ((source & 0x10) == 0x10)
            {
                OnPldFifoOverflowEventReceived();
            }

            else if ((source & 0x02) == 0x02)
            {
                TimerWatchdogEventArgs.FifoOverflow = overflow;
                OnTimerWatchdogEventReceived(TimerWatchdogEventArgs);
            }
        }

        // -----------------------------------
        // Board Management Function
        // -----------------------------------

        /// <summary>
        /// This function register the interrupt routine of the board
        /// </summary>
        /// <returns>returnError</returns>
        public int SetBoardIntRoutine()
        {
            // The DLL's short status is widened to int, and 0 means success, as OpenBoard assumes.
            return DllImport.i_PCI3501_SetBoardIntRoutine(handle, interruptFunctionHandler);
        }

        /// <summary>
        /// This function remove the interrupt routine of the board
        /// </summary>
        /// <returns>returnError</returns>
        public int ResetBoardIntRoutine()
        {
            return DllImport.i_PCI3501_ResetBoardIntRoutine(handle);
        }

        // -----------------------------------
        // Digital I/O Functions
        // -----------------------------------

        /// <summary>
        /// This function opens memory for Set1DigitalOutputOn(), Set1DigitalOutputOff(), Set2DigitalOutputsOn() and Set2DigitalOutputsOff(). All the set digital output functions read the status from the memory buffer instead of setting the output port directly.
        /// </summary>
        /// <returns>returnError</returns>
        public int SetDigitalOutputMemoryOn()
        {
            return DllImport.i_PCI3501_SetDigitalOutputMemoryOn(handle);
        }

        /// <summary>
        /// This function closes memory for Set1DigitalOutputOn(), Set1DigitalOutputOff(), Set2DigitalOutputsOn() and Set2DigitalOutputsOff().
        /// </summary>
        /// <returns>returnError</returns>
        public int SetDigitalOutputMemoryOff()
        {
            return DllImport.i_PCI3501_SetDigitalOutputMemoryOff(handle);
        }

        /// <summary>
        /// This function opens 1 digital output channel.
        /// </summary>
        /// <param name="channel">channel to be set</param>
        /// <returns>returnError</returns>
        public int Set1DigitalOutputOn(byte channel)
        {
            return DllImport.i_PCI3501_Set1DigitalOutputOn(handle, channel);
        }

        /// <summary>
        /// This function closes 1 digital output channel.
        /// </summary>
        /// <param name="channel">channel to be set</param>
        /// <returns>returnError</returns>
        public int Set1DigitalOutputOff(byte channel)
        {
            return DllImport.i_PCI3501_Set1DigitalOutputOff(handle, channel);
        }

        /// <summary>
        /// This function sets the 2 digital outputs.
        /// </summary>
        /// <param name="value">outputs value: Bit0 for output 0 (0:Off, 1:On), Bit1 for output 1 (0:Off, 1:On) </param>
        /// <returns>returnError</returns>
        public int Set2DigitalOutputsOn(byte value)
        {
            return DllImport.i_PCI3501_Set2DigitalOutputsOn(handle, value);
        }

        /// <summary>
        /// This function resets the 2 digital outputs.
        /// </summary>
        /// <param name="value">outputs value: Bit0 for output 0 (0:Off, 1:On), Bit1 for output 1 (0:Off, 1:On) </param>
        /// <returns>returnError</returns>
        public int Set2DigitalOutputsOff(byte value)
        {
            return DllImport.i_PCI3501_Set2DigitalOutputsOff(handle, value);
        }

        /// <summary>
        /// This function gets 1 digital output status.
        /// </summary>
        /// <param name="channel">channel to be get</param>
        /// <param name="outputStatus">channel status (0:Off, 1:On)</param>
        /// <returns>returnError</returns>
        public int Get1DigitalOutputsStatus(byte channel, ref byte outputStatus)
        {
            return DllImport.i_PCI3501_Get1DigitalOutputStatus(handle, channel, ref outputStatus);
        }

        /// <summary>
        /// This function gets 2 digital outputs status.
        /// </summary>
        /// <param name="outputStatus">outputs status: Bit0 for output 0 (0:Off, 1:On), Bit1 for output 1 (0:Off, 1:On) </param>
        /// <returns>returnError</returns>
        public int Get2DigitalOutputsStatus(ref byte outputStatus)
        {
            return DllImport.i_PCI3501_Get2DigitalOutputsStatus(handle, ref outputStatus);
        }

        /// <summary>
        /// This function reads status of 1 digital input channel.
        /// </summary>
        /// <param name="channel">input channel to be read</param>
        /// <param name="inputValue">channel status (0=On,1=Off)</param>
        /// <returns>returnError</returns>
        public int Read1DigitalInput(byte channel, ref byte inputValue)
        {
            return DllImport.i_PCI3501_Read1DigitalInput(handle, channel, ref inputValue);
        }

        /// <summary>
        /// This function reads status of 2 digital inputs.
        /// </summary>
        /// <param name="inputValues">inputs status: Bit0 for input 0 (0:On, 1:Off), Bit1 for input 1 (0:On, 1:Off) </param>
        /// <returns>returnError</returns>
        public int Read2DigitalInputs(ref byte inputValues)
        {
            return DllImport.i_PCI3501_Read2DigitalInputs(handle, ref inputValues);
        }

        // -----------------------------------
        // Analog Functions
        // -----------------------------------

        /// <summary>
        /// This function sets 1 analog output.
        /// </summary>
        /// <param name="channelIndex">selected channel from 0 to 3</param>
        /// <param name="polarity">polarity of the output value, 0 for unipolar, 1 for bipolar</param>
        /// <param name="value">value to be set. If it is unipolar, the integer ranges from 0 to the 0x0fff. If it is bipolar, the integer ranges from 0x0800 to 0x7ff</param>
        /// <returns>returnError</returns>
        public int Write1AnalogOutput(byte channelIndex, byte polarity, ushort value)
        {
            // Passed to the DLL as given. This wrapper does not check channel, polarity or value
            // ranges.
            return DllImport.i_PCI3501_Write1AnalogOutput(handle, channelIndex, polarity, value);
        }

        /// <summary>
        /// This function sets more analog output channels at the same time.
        /// </summary>
        /// <param name="channelCount">selected channel count</param>
        ///  <param name="channelArray">selected channel from 0 to 3</param>
        /// <param name="polarityArray">Polarity of the analog output.0 for unipolar,1 for bipolar</param>
        /// <param name="values">Values to be set. If it is unipolar, the integer ranges from 0 to the 0xffff. If it is bipolar, the integer ranges from 0x100 to 0x1ff. </param>
        /// <param name="value">not used</param>
        /// <returns>returnError</returns>
        public int WriteMoreAnalogOutputs(byte channelCount, byte[] channelArray, byte[] polarityArray, ushort[] values, ref IntPtr value)
        {
            // The arrays are forwarded as they are; their lengths must cover channelCount.
            return DllImport.i_PCI3501_WriteMoreAnalogOutputs(handle, channelCount, channelArray, polarityArray, values);
        }

        // -----------------------------------
        // Timer/Watchdog Functions
        // -----------------------------------

        protected virtual void OnTimerWatchdogEventReceived(TimerWatchdogEventArgs eventArgs)
        {
            if (TimerWatchdogEventReceived != null)
            {
                TimerWatchdogEventReceived(this, eventArgs);
            }
        }

        /// <summary>
        /// Benefit a timer/watchdog to init and start
        /// </summary>
        /// <returns>returnError</returns>
        public int InitAndStartTimerWatchdog(uint reloadValue, byte timeBase, byte interruptFlag, byte mode)
        {
            return DllImport.i_PCI3501_InitAndStartTimerWatchdog(handle, reloadValue, timeBase, interruptFlag, mode);
        }

        /// <summary>
        /// Benefit a timer/watchdog to stop
        /// </summary>
        /// <returns>returnError</returns>
        public int StopTimerWatchdog()
        {
            return DllImport.i_PCI3501_StopTimerWatchdog(handle);
        }

        /// <summary>
        /// Trigger again the timer/watchdog
        /// </summary>
        /// <returns>returnError</returns>
        public int TriggerTimerWatchdog()
        {
            return DllImport.i_PCI3501_TriggerTimerWatchdog(handle);
        }


        /// <summary>
        /// Read the timer/watchdog counter value
        /// </summary>
        /// <returns>returnError</returns>
        public int ReadTimerWatchdogValue(ref uint value)
        {
            return DllImport.i_PCI3501_ReadTimerWatchdogValue(handle, ref value);
        }

        /// <summary>
        /// Read the timer/watchdog status
        /// </summary>
        /// <returns>returnError</returns>
        public int ReadTimerWatchdogStatus(ref uint value, ref byte overflow, ref byte softTrigger, ref byte extTrigger)
        {
            return DllImport.i_PCI3501_ReadTimerWatchdogStatus(handle, ref value, ref overflow, ref softTrigger, ref extTrigger);
        }
    }
}

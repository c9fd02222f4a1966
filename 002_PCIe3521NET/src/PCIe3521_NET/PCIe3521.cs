using System;

namespace PCIe3521_NET
{
    /// <summary>
    /// Every instance method forwards this.handle to the DLL and returns the DLL status unchanged.
    /// Zero means success.
    /// </summary>
    public class PCIe3521 : IDisposable
    {
        #region -----Attributes-----

        private Int32 index;
        private IntPtr handle;

        // Event arguments for a Timer event
        private TimerEventArgs timerEventArgs;

        // Callback for Timer Event
        private DllImport.InterruptFunctionEventHandler interruptFunctionHandler;

        /// <summary>
        /// Invoked on a Timer overflow
        /// </summary>
        public delegate void TimerEventHandler(object source, TimerEventArgs args);

        /// <summary>
        /// This is raised from the native interrupt callback, not from a caller's own thread of
        /// control.
        /// </summary>
        public event TimerEventHandler TimerEventReceived;

        #endregion // Attributes
        #region -----Constructors & destructor-----

        /// <summary>
        /// Timer constructor
        /// Reserved for open call
        /// </summary>
        private PCIe3521()
        {
            // Set initial members values
            this.index = -1;
            this.handle = IntPtr.Zero;
            this.timerEventArgs = new TimerEventArgs();
            // Initialize callback
            this.interruptFunctionHandler = this.InterruptFunction;
            GC.KeepAlive(this.interruptFunctionHandler);
        }

         /// <summary>
        /// Timer destructor
        /// </summary>
        ~PCIe3521()
        {
            // The finalizer closes the board only when Dispose was never called, because Dispose
            // suppresses finalization.
            DllImport.i_PCIe3521_CloseBoard(this.handle);
            this.index = -1;
            this.handle = IntPtr.Zero;
        }

        /// <summary>
        /// Close the board, with its interrupt routine, at once instead of at the destructor
        /// </summary>
        public void Dispose()
        {
            DllImport.i_PCIe3521_CloseBoard(this.handle);
            this.index = -1;
            this.handle = IntPtr.Zero;
            // This keeps the finalizer from calling CloseBoard a second time for the same board.
            GC.SuppressFinalize(this);
        }

        #endregion // Constructors & destructor
        #region -----Methods-----

        /// <summary>
        /// Open the board associated to the index
        /// </summary>
        /// <param name="index"> Index of the board to open </param>
        /// <returns> Timer object if success, null if failure </returns>
        public static PCIe3521 OpenBoard(Int32 index)
        {
            Int32 boardNb = 0;
            IntPtr deviceHandle = IntPtr.Zero;

            // Get board number from DLL
            if ((boardNb = GetBoardNumber()) == -1)
            {
                // Each failure path returns null instead of throwing, so callers must check the
                // result.
                Console.WriteLine("GetBoardNumber failed");
                return null;
            }
            // Check board index
            if (index < 0 || index >= boardNb)
            {
                Console.WriteLine("index not valid");
                return null;
            }
            // Open board
            if (DllImport.i_PCIe3521_OpenBoardViaIndex((byte)index, ref deviceHandle) != 0)
            {
                Console.WriteLine("i_PCIe3521_OpenBoardViaIndex failed");
                return null;
            }

            // The initializer runs after the private constructor, so the -1 and IntPtr.Zero
            // defaults are replaced here.
            return new PCIe3521()
            {
                index = index,
                handle = deviceHandle
            };
        }

        /// <summary>
        /// Get the number of boards in the system
        /// </summary>
        /// <returns> Some boards if success, -1 if failure</returns>
        public static Int32 GetBoardNumber()
        {
            byte boardNb = 0;
            // Get number of boards
            if (DllImport.i_PCIe3521_GetNumberOfBoards(ref boardNb) != 0)
            {
                // A nonzero DLL status becomes -1, which cannot collide with a valid count of 0 to
                // 255.
                return -1;
            }
            return boardNb;
        }

        private void InterruptFunction(IntPtr handle, byte overflow, UInt32 source, UInt32 mask,
            IntPtr args, UInt32 argsSize)
        {
            // Only interrupts with bit 1 (value 2) set in source raise the timer event. All other
            // sources are ignored.
            if ((source & 2u) == 2u)
            {
                // The same TimerEventArgs instance is reused and overwritten on each interrupt, so
                // subscribers should copy the values they need before returning.
                this.timerEventArgs.InterruptMask = mask;
                this.timerEventArgs.FifoOverflow = overflow;
                OnTimerEventReceived(this.timerEventArgs);
            }
        }

        /// <summary>
        /// Set the attached board interupt routine
        /// </summary>
        /// <returns></returns>
        public Int32 SetBoardIntRoutine()
        {
            // Set callback
            return DllImport.i_PCIe3521_SetBoardIntRoutine(this.handle, this.interruptFunctionHandler);
        }

        /// <summary>
        /// Reset the attached board interupt routine
        /// </summary>
        /// <returns></returns>
        public Int32 ResetBoardIntRoutine()
        {
            // Unset callback
            return DllImport.i_PCIe3521_ResetBoardIntRoutine(this.handle);
        }

        /// <summary>
        /// Enable memory of digital outputs
        /// </summary>
        /// <returns></returns>
        public Int32 SetDigitalOutputMemoryOn()
        {
            return DllImport.i_PCIe3521_SetDigitalOutputMemoryOn(this.handle);
        }

        /// <summary>
        /// Disable memory of digital outputs
        /// </summary>
        /// <returns></returns>
        public Int32 SetDigitalOutputMemoryOff()
        {
            return DllImport.i_PCIe3521_SetDigitalOutputMemoryOff(this.handle);
        }

        /// <summary>
        /// Activate a digital output channel
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public Int32 Set1DigitalOutputOn(byte channel)
        {
            return DllImport.i_PCIe3521_Set1DigitalOutputOn(this.handle, channel);
        }

        /// <summary>
        /// Deactivate a digital output channel
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public Int32 Set1DigitalOutputOff(byte channel)
        {
            return DllImport.i_PCIe3521_Set1DigitalOutputOff(this.handle, channel);
        }

        /// <summary>
        /// Activate the outputs of a board: bit set to 1 activates a channel
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public Int32 Set4DigitalOutputsOn(byte value)
        {
            return DllImport.i_PCIe3521_Set4DigitalOutputsOn(this.handle, value);
        }

        /// <summary>
        /// Deactivate the outputs of a board: bit set to 1 deactivates a channel
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public Int32 Set4DigitalOutputsOff(byte value)
        {
            return DllImport.i_PCIe3521_Set4DigitalOutputsOff(this.handle, value);
        }

        /// <summary>
        /// Get the status of a digital outputs channel
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public Int32 Get1DigitalOutputsStatus(byte channel, ref byte outputStatus)
        {
            return DllImport.i_PCIe3521_Get1DigitalOutputStatus(this.handle, channel, ref outputStatus);
        }

        /// <summary>
        /// Get the status of the digital outputs in a byte: bit to 1 channel activated
        /// </summary>
        /// <param name="outputStatus"></param>
        /// <returns></returns>
        public Int32 Get4DigitalOutputsStatus(ref byte outputStatus)
        {
            return DllImport.i_PCIe3521_Get4DigitalOutputsStatus(this.handle, ref outputStatus);
        }

        /// <summary>
        /// Read the current value of one digital input
        /// </summary>
        /// <param name="channel">Input number</param>
        /// <returns></returns>
        public Int32 Read1DigitalInput(byte channel, ref byte inputValue)
        {
            return DllImport.i_PCIe3521_Read1DigitalInput(this.handle, channel, ref inputValue);
        }

        /// <summary>
        /// Read all digital inputs in one byte: bit set to 1 input activated
        /// </summary>
        /// <param name="inputValues"></param>
        /// <returns></returns>
        public Int32 Read4DigitalInputs(ref byte inputValues)
        {
            return DllImport.i_PCIe3521_Read4DigitalInputs(this.handle, ref inputValues);
        }

        protected virtual void OnTimerEventReceived(TimerEventArgs eventArgs)
        {
            // Call "TimerEventReceived" if there is some object subscribed
            if (TimerEventReceived != null)
            {
                TimerEventReceived(this, eventArgs);
            }
        }

        /// <summary>
        /// Configure a timer object
        /// </summary>
        /// <param name="timerNb"></param>
        /// <param name="mode"></param>
        /// <param name="timeBase"></param>
        /// <param name="outputMode"></param>
        /// <param name="interruptFlag"></param>
        /// <param name="reloadValue"></param>
        /// <param name="watchdogEnabled"></param>
        /// <returns></returns>
        public Int32 InitAndStartTimer(byte timerNb, byte mode, byte timeBase, byte outputMode, byte interruptFlag,
            UInt16 reloadValue, byte watchdogEnabled)
        {
            // Timer interrupts reach TimerEventReceived only if interruptFlag enables them and
            // SetBoardIntRoutine has been called.
            return DllImport.i_PCIe3521_InitAndStartTimer(this.handle, timerNb, mode, timeBase,
                outputMode, interruptFlag, reloadValue, watchdogEnabled);
        }

        /// <summary>
        /// Disable a timer
        /// </summary>
        /// <param name="timerNb"></param>
        /// <returns></returns>
        public Int32 StopTimer(byte timerNb)
        {
            return DllImport.i_PCIe3521_StopTimer(this.handle, timerNb);
        }

        /// <summary>
        /// Get informations about a timer object
        /// </summary>
        /// <param name="timerNb"></param>
        /// <param name="status"></param>
        /// <param name="softwareTriggerStatus"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Int32 ReadTimerStatus(byte timerNb, ref byte status, ref byte softwareTriggerStatus,
            ref UInt16 value)
        {
            return DllImport.i_PCIe3521_ReadTimerStatus(this.handle, timerNb, ref status,
                ref softwareTriggerStatus, ref value);
        }

        /// <summary>
        /// Trigger a Timer
        /// Reload Timer to the reload value
        /// </summary>
        /// <param name="timerNb"></param>
        /// <returns></returns>
        public Int32 TriggerTimer(byte timerNb)
        {
            return DllImport.i_PCIe3521_TriggerTimer(this.handle, timerNb);
        }

        /// <summary>
        /// Update the analog value of an output
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="polarity"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Int32 Write1AnalogOutput(byte channel, byte polarity, UInt16 value)
        {
            return DllImport.i_PCIe3521_Write1AnalogOutput(this.handle, channel, polarity, value);
        }

        /// <summary>
        /// Update the analog value of some outputs
        /// </summary>
        /// <param name="channelCount"></param>
        /// <param name="channelArray"></param>
        /// <param name="polarityArray"></param>
        /// <param name="valueArray"></param>
        /// <returns></returns>
        public Int32 WriteMoreAnalogOutputs(byte channelCount, byte[] channelArray, byte[] polarityArray,
            UInt16[] valueArray)
        {
            // Each array must hold at least channelCount entries, since nothing here compares the
            // count against their lengths.
            return DllImport.i_PCIe3521_WriteMoreAnalogOutputs(this.handle, channelCount, channelArray,
                polarityArray, valueArray);
        }

        #endregion // Methods
    }
}

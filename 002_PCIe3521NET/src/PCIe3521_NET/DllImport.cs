/*
 * Declares the native entry points of PCIe3521.dll and the callback type the driver calls on
 * interrupts; the PCIe3521 wrapper forwards to them. Each call returns an Int16 status, and the
 * wrapper treats any nonzero value from the count and open calls as failure. A session first reads
 * the board count, then opens a board by index to get a handle. Every later call takes that handle
 * until CloseBoard releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace PCIe3521_NET
{
    /// <summary>
    /// Holds only static extern declarations and the delegate type, so it keeps no state of its
    /// own.
    /// </summary>
    public class DllImport
    {
        #region ANALOG / DIGITAL I / O

        /// <summary>
        /// The count comes back through the ref byte, so it cannot exceed 255 boards.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_GetNumberOfBoards(ref byte boardNumber);

        /// <summary>
        /// The wrapper checks that the index lies from 0 to one less than the board count before
        /// narrowing it to byte. On a zero return, the handle comes back in deviceHandle.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_OpenBoardViaIndex(byte index, ref IntPtr deviceHandle);
         
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_CloseBoard(IntPtr deviceHandle);

        /// <summary>
        /// The delegate is marshalled as a raw function pointer that the native side keeps. The
        /// managed delegate must therefore stay referenced while it is registered, which is why the
        /// wrapper holds it in a field.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_SetBoardIntRoutine(IntPtr h_DeviceHandle,
          [MarshalAs(UnmanagedType.FunctionPtr)]InterruptFunctionEventHandler interruptFunction);
        
        /// <summary>
        /// Unregisters the routine set above. After this the stored delegate may be collected
        /// safely.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_ResetBoardIntRoutine(IntPtr h_DeviceHandle);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_SetDigitalOutputMemoryOn(IntPtr deviceHandle);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_SetDigitalOutputMemoryOff(IntPtr deviceHandle);
        
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Set1DigitalOutputOn(IntPtr deviceHandle, byte channel);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Set1DigitalOutputOff(IntPtr deviceHandle, byte channel);
        
        /// <summary>
        /// The value is a bitmask. For example, 5 (binary 0101) acts on two channels in one call.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Set4DigitalOutputsOn(IntPtr deviceHandle, byte value);
        
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Set4DigitalOutputsOff(IntPtr deviceHandle, byte value);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Get1DigitalOutputStatus(IntPtr deviceHandle, byte channel, ref byte outputStatus);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Get4DigitalOutputsStatus(IntPtr deviceHandle, ref byte outputStatus);
        
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Read1DigitalInput(IntPtr deviceHandle, byte channel, ref byte value);
        
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Read4DigitalInputs(IntPtr deviceHandle, ref byte value);

        #endregion // ANALOG / DIGITAL I / O
        #region TIMER COUNTER

        /// <summary>
        /// The interrupt and watchdog flags are passed as bytes. The reload value is limited to 0
        /// to 65535 by UInt16.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_InitAndStartTimer(IntPtr deviceHandle, byte timerNb, byte mode, 
            byte timeBase, byte outputMode, byte interruptEnabled, UInt16 reloadValue, byte watchdogEnabled);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_StopTimer(IntPtr deviceHandle, byte timerNb);

        /// <summary>
        /// Returns three results through refs. The Int16 is only the call status.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_ReadTimerStatus(IntPtr deviceHandle, byte timerNb, ref byte status, 
            ref byte softwareTriggerStatus, ref UInt16 value);

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_TriggerTimer(IntPtr deviceHandle, byte timerNb);

        #endregion // TIMER COUNTER
        #region ANALOG OUTPUT

        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_Write1AnalogOutput(IntPtr h_DeviceHandle, byte uc_Channel,
            byte uc_Polarity, UInt16 us_Value);

        /// <summary>
        /// The byte count travels with three arrays marshalled as pointers. Entries at the same
        /// position describe one output.
        /// </summary>
        [DllImport("PCIe3521.dll")]
        public static extern Int16 i_PCIe3521_WriteMoreAnalogOutputs(IntPtr h_DeviceHandle, byte uc_ChannelNbr,
            byte[] puc_Channel, byte[] puc_Polarity, UInt16[] pus_Value);

        #endregion // ANALOG OUTPUT

        /// <summary>
        /// Callback invoked when Timer overflows
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InterruptFunctionEventHandler(IntPtr handle, byte overflow, UInt32 source, UInt32 mask,
            IntPtr args, UInt32 argsSize);
    }
}

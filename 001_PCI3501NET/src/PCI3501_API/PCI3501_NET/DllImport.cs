/*
 * Declares the P/Invoke bindings to the native PCI3501.dll that the PCI3501 wrapper class calls.
 * Every function returns a short status code, which the wrapper treats as failure when nonzero.
 * The handle written by i_PCI3501_OpenBoardViaIndex is the first argument of every later call
 * until i_PCI3501_CloseBoard releases it. Parameters passed by ref are filled in by the native
 * side.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace PCI3501_NET
{
    public class DllImport
    {
        /// <summary>
        /// Cdecl must match how the native driver invokes the callback. The delegate instance
        /// passed for registration has to stay reachable until it is unregistered, because the
        /// native side holds only a raw function pointer to it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InterruptFunctionEventHandler(System.IntPtr handle, byte overflow, uint source);

        /// <summary>
        /// The count comes back as a byte, so at most 255 boards can be reported.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_GetNumberOfBoards(ref byte boardNumber);

        /// <summary>
        /// The index is a byte, so the wrapper casts its int index after range-checking it against
        /// the board count.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_OpenBoardViaIndex(byte index, ref IntPtr deviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_CloseBoard(IntPtr deviceHandle);

        /// <summary>
        /// The delegate is marshaled as a plain function pointer, and the native driver later calls
        /// it from outside managed code.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_SetBoardIntRoutine(
            IntPtr h_DeviceHandle,
            [MarshalAs(UnmanagedType.FunctionPtr)] InterruptFunctionEventHandler interruptFunction);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_ResetBoardIntRoutine(IntPtr h_DeviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_SetDigitalOutputMemoryOn(IntPtr deviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_SetDigitalOutputMemoryOff(IntPtr deviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Set1DigitalOutputOn(IntPtr deviceHandle, byte channel);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Set1DigitalOutputOff(IntPtr deviceHandle, byte channel);

        /// <summary>
        /// The value is a bitmask: bit 0 selects output 0 and bit 1 selects output 1.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Set2DigitalOutputsOn(IntPtr deviceHandle, byte value);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Set2DigitalOutputsOff(IntPtr deviceHandle, byte value);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Get1DigitalOutputStatus(IntPtr deviceHandle, byte channel, ref byte outputStatus);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Get2DigitalOutputsStatus(IntPtr deviceHandle, ref byte outputStatus);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Read1DigitalInput(IntPtr deviceHandle, byte channel, ref byte value);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Read2DigitalInputs(IntPtr deviceHandle, ref byte value);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_Write1AnalogOutput(IntPtr deviceHandle, byte channelIndex, byte polarity, ushort value);

        /// <summary>
        /// The arrays are marshaled as bare C arrays with no length, so channelCount is the only
        /// size the native side receives.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_WriteMoreAnalogOutputs(IntPtr deviceHandle, byte channelCount, byte[] channelArray, byte[] polarityArray, ushort[] values);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_InitAndStartTimerWatchdog(
            IntPtr deviceHandle,
            uint reloadValue,
            byte timeBase,
            byte interruptFlag,
            byte mode);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_StopTimerWatchdog(IntPtr deviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_TriggerTimerWatchdog(IntPtr deviceHandle);

        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_ReadTimerWatchdogValue(IntPtr deviceHandle, ref uint value);

        /// <summary>
        /// A single call fills the counter value and all three status flags.
        /// </summary>
        [DllImport("PCI3501.dll")]
        public static extern short i_PCI3501_ReadTimerWatchdogStatus(
            IntPtr deviceHandle,
            ref uint value,
            ref byte overflow,
            ref byte softTrigger,
            ref byte extTrigger);
    }
}

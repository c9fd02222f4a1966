/*
 * Stand-in for the PCI3501 board's native driver, PCI3501.dll: neither the board nor its driver
 * exist here. Built with gcc into PCI3501.dll.so, it exports every function of
 * 001_PCI3501NET/src/PCI3501_API/PCI3501_NET/DllImport.cs and simulates two boards in memory
 * (stubs/board.h): 2 digital outputs, 2 digital inputs, 4 analog outputs and the timer/watchdog.
 * The stub_ exports do what the wiring or the hardware would.
 */
#define DIGITAL_CHANNELS 2
#define TIMERS 1
#include "board.h"

typedef void (*IntRoutine)(void *handle, unsigned char overflow, unsigned int source);

static void call_routine(Handle *handle, unsigned char overflow, unsigned int source, unsigned int mask)
{
    ((IntRoutine)handle->routine)((void *)handle->id, overflow, source);
}

short i_PCI3501_GetNumberOfBoards(unsigned char *boardNumber)
{
    return board_count(boardNumber);
}

short i_PCI3501_OpenBoardViaIndex(unsigned char index, void **deviceHandle)
{
    return board_open(index, deviceHandle);
}

short i_PCI3501_CloseBoard(void *deviceHandle)
{
    return board_close(deviceHandle);
}

short i_PCI3501_SetBoardIntRoutine(void *deviceHandle, IntRoutine interruptFunction)
{
    return board_routine(deviceHandle, (void *)interruptFunction);
}

short i_PCI3501_ResetBoardIntRoutine(void *deviceHandle)
{
    return board_routine(deviceHandle, NULL);
}

short i_PCI3501_SetDigitalOutputMemoryOn(void *deviceHandle)
{
    return output_memory(deviceHandle, 1);
}

short i_PCI3501_SetDigitalOutputMemoryOff(void *deviceHandle)
{
    return output_memory(deviceHandle, 0);
}

short i_PCI3501_Set1DigitalOutputOn(void *deviceHandle, unsigned char channel)
{
    return outputs_set(deviceHandle, channel, 0, 1);
}

short i_PCI3501_Set1DigitalOutputOff(void *deviceHandle, unsigned char channel)
{
    return outputs_set(deviceHandle, channel, 0, 0);
}

short i_PCI3501_Set2DigitalOutputsOn(void *deviceHandle, unsigned char value)
{
    return outputs_set(deviceHandle, -1, value, 1);
}

short i_PCI3501_Set2DigitalOutputsOff(void *deviceHandle, unsigned char value)
{
    return outputs_set(deviceHandle, -1, value, 0);
}

short i_PCI3501_Get1DigitalOutputStatus(void *deviceHandle, unsigned char channel, unsigned char *outputStatus)
{
    return bits_read(deviceHandle, channel, outputStatus, 0);
}

short i_PCI3501_Get2DigitalOutputsStatus(void *deviceHandle, unsigned char *outputStatus)
{
    return bits_read(deviceHandle, -1, outputStatus, 0);
}

short i_PCI3501_Read1DigitalInput(void *deviceHandle, unsigned char channel, unsigned char *value)
{
    return bits_read(deviceHandle, channel, value, 1);
}

short i_PCI3501_Read2DigitalInputs(void *deviceHandle, unsigned char *value)
{
    return bits_read(deviceHandle, -1, value, 1);
}

short i_PCI3501_Write1AnalogOutput(void *deviceHandle, unsigned char channelIndex, unsigned char polarity,
    unsigned short value)
{
    return analog_write(deviceHandle, 1, &channelIndex, &polarity, &value);
}

short i_PCI3501_WriteMoreAnalogOutputs(void *deviceHandle, unsigned char channelCount, unsigned char *channelArray,
    unsigned char *polarityArray, unsigned short *values)
{
    return analog_write(deviceHandle, channelCount, channelArray, polarityArray, values);
}

short i_PCI3501_InitAndStartTimerWatchdog(void *deviceHandle, unsigned int reloadValue, unsigned char timeBase,
    unsigned char interruptFlag, unsigned char mode)
{
    return timer_start(deviceHandle, 0, reloadValue, timeBase, interruptFlag, mode, 0, 0);
}

short i_PCI3501_StopTimerWatchdog(void *deviceHandle)
{
    return timer_stop(deviceHandle, 0);
}

short i_PCI3501_TriggerTimerWatchdog(void *deviceHandle)
{
    return timer_trigger(deviceHandle, 0);
}

short i_PCI3501_ReadTimerWatchdogValue(void *deviceHandle, unsigned int *value)
{
    unsigned char overflow, softTrigger;
    return timer_read(deviceHandle, 0, value, &overflow, &softTrigger);
}

short i_PCI3501_ReadTimerWatchdogStatus(void *deviceHandle, unsigned int *value, unsigned char *overflow,
    unsigned char *softTrigger, unsigned char *extTrigger)
{
    *extTrigger = 0;    /* no external trigger is wired */
    return timer_read(deviceHandle, 0, value, overflow, softTrigger);
}

void stub_PCI3501_SetDigitalInputs(unsigned char board, unsigned char levels)
{
    board_set_inputs(board, levels);
}

unsigned short stub_PCI3501_GetAnalogOutput(unsigned char board, unsigned char channel)
{
    return board_analog(board, channel);
}

void stub_PCI3501_RaiseInterrupt(unsigned char board, unsigned char overflow, unsigned int source)
{
    if (board < BOARDS)
    {
        board_interrupt(board, overflow, source, 0);
    }
}

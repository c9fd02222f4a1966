/*
 * Stand-in for the PCIe3521 board's native driver, PCIe3521.dll: neither the board nor its driver
 * exist here. Built with gcc into PCIe3521.dll.so, it exports every function of
 * 002_PCIe3521NET/src/PCIe3521_NET/DllImport.cs and simulates two boards in memory
 * (stubs/board.h): 4 digital outputs, 4 digital inputs, 4 analog outputs and timers 0 and 1.
 * The stub_ exports do what the wiring would.
 */
#define DIGITAL_CHANNELS 4
#define TIMERS 2
#include "board.h"

typedef void (*IntRoutine)(void *handle, unsigned char overflow, unsigned int source, unsigned int mask,
    void *args, unsigned int argsSize);

static void call_routine(Handle *handle, unsigned char overflow, unsigned int source, unsigned int mask)
{
    ((IntRoutine)handle->routine)((void *)handle->id, overflow, source, mask, NULL, 0);
}

short i_PCIe3521_GetNumberOfBoards(unsigned char *boardNumber)
{
    return board_count(boardNumber);
}

short i_PCIe3521_OpenBoardViaIndex(unsigned char index, void **deviceHandle)
{
    return board_open(index, deviceHandle);
}

short i_PCIe3521_CloseBoard(void *deviceHandle)
{
    return board_close(deviceHandle);
}

short i_PCIe3521_SetBoardIntRoutine(void *deviceHandle, IntRoutine interruptFunction)
{
    return board_routine(deviceHandle, (void *)interruptFunction);
}

short i_PCIe3521_ResetBoardIntRoutine(void *deviceHandle)
{
    return board_routine(deviceHandle, NULL);
}

short i_PCIe3521_SetDigitalOutputMemoryOn(void *deviceHandle)
{
    return output_memory(deviceHandle, 1);
}

short i_PCIe3521_SetDigitalOutputMemoryOff(void *deviceHandle)
{
    return output_memory(deviceHandle, 0);
}

short i_PCIe3521_Set1DigitalOutputOn(void *deviceHandle, unsigned char channel)
{
    return outputs_set(deviceHandle, channel, 0, 1);
}

short i_PCIe3521_Set1DigitalOutputOff(void *deviceHandle, unsigned char channel)
{
    return outputs_set(deviceHandle, channel, 0, 0);
}

short i_PCIe3521_Set4DigitalOutputsOn(void *deviceHandle, unsigned char value)
{
    return outputs_set(deviceHandle, -1, value, 1);
}

short i_PCIe3521_Set4DigitalOutputsOff(void *deviceHandle, unsigned char value)
{
    return outputs_set(deviceHandle, -1, value, 0);
}

short i_PCIe3521_Get1DigitalOutputStatus(void *deviceHandle, unsigned char channel, unsigned char *outputStatus)
{
    return bits_read(deviceHandle, channel, outputStatus, 0);
}

short i_PCIe3521_Get4DigitalOutputsStatus(void *deviceHandle, unsigned char *outputStatus)
{
    return bits_read(deviceHandle, -1, outputStatus, 0);
}

short i_PCIe3521_Read1DigitalInput(void *deviceHandle, unsigned char channel, unsigned char *value)
{
    return bits_read(deviceHandle, channel, value, 1);
}

short i_PCIe3521_Read4DigitalInputs(void *deviceHandle, unsigned char *value)
{
    return bits_read(deviceHandle, -1, value, 1);
}

short i_PCIe3521_InitAndStartTimer(void *deviceHandle, unsigned char timerNb, unsigned char mode,
    unsigned char timeBase, unsigned char outputMode, unsigned char interruptEnabled, unsigned short reloadValue,
    unsigned char watchdogEnabled)
{
    return timer_start(deviceHandle, timerNb, reloadValue, timeBase, interruptEnabled, mode, outputMode,
        watchdogEnabled);
}

short i_PCIe3521_StopTimer(void *deviceHandle, unsigned char timerNb)
{
    return timer_stop(deviceHandle, timerNb);
}

short i_PCIe3521_ReadTimerStatus(void *deviceHandle, unsigned char timerNb, unsigned char *status,
    unsigned char *softwareTriggerStatus, unsigned short *value)
{
    unsigned int count = 0;
    short result = timer_read(deviceHandle, timerNb, &count, status, softwareTriggerStatus);
    if (result == 0)
    {
        *value = (unsigned short)count;
    }
    return result;
}

short i_PCIe3521_TriggerTimer(void *deviceHandle, unsigned char timerNb)
{
    return timer_trigger(deviceHandle, timerNb);
}

short i_PCIe3521_Write1AnalogOutput(void *deviceHandle, unsigned char channel, unsigned char polarity,
    unsigned short value)
{
    return analog_write(deviceHandle, 1, &channel, &polarity, &value);
}

short i_PCIe3521_WriteMoreAnalogOutputs(void *deviceHandle, unsigned char channelCount, unsigned char *channels,
    unsigned char *polarities, unsigned short *values)
{
    return analog_write(deviceHandle, channelCount, channels, polarities, values);
}

void stub_PCIe3521_SetDigitalInputs(unsigned char board, unsigned char levels)
{
    board_set_inputs(board, levels);
}

unsigned short stub_PCIe3521_GetAnalogOutput(unsigned char board, unsigned char channel)
{
    return board_analog(board, channel);
}

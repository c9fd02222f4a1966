/*
 * Stand-in shared by stubs/PCI3501.c and stubs/PCIe3521.c, which take the place of the boards'
 * native drivers (PCI3501.dll, PCIe3521.dll): neither the boards nor their drivers exist here.
 * It simulates in memory two boards with their handles, digital outputs and inputs, four analog
 * outputs and timers counting down in real time. Not a driver: no hardware is touched.
 *
 * The including file defines DIGITAL_CHANNELS, TIMERS and call_routine() before including it.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define BOARDS 2
#define ANALOG_CHANNELS 4
#define ALL_CHANNELS ((1 << DIGITAL_CHANNELS) - 1)

/* Error codes: 0 is success */
#define ERROR_HANDLE 1
#define ERROR_PARAMETER 2
#define ERROR_MEMORY_OFF 3
#define ERROR_SYSTEM 4

typedef struct Handle
{
    uintptr_t id;
    int board;          /* -1 once closed; never freed, so that a routine may close a handle */
    void *routine;
    struct Handle *next;
} Handle;

typedef struct
{
    int running;
    pthread_t thread;
    unsigned char interrupt, overflow, softTrigger;
    unsigned char mode, outputMode, watchdog;     /* stored only */
    unsigned int reload, count;     /* count: the value while stopped */
    long long unit, start;          /* ns per tick; start of the current period */
} Timer;

typedef struct
{
    unsigned char memory, outputs, inputs;
    unsigned short analog[ANALOG_CHANNELS];
    Timer timers[TIMERS];
} Board;

static void call_routine(Handle *handle, unsigned char overflow, unsigned int source, unsigned int mask);

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Board boards[BOARDS];
static Handle *handles;
static uintptr_t lastId;

static long long now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

/* Locks and returns an open handle; unlocks and returns NULL for an ended or unknown one */
static Handle *enter(void *handle)
{
    pthread_mutex_lock(&lock);
    for (Handle *h = handles; h != NULL; h = h->next)
    {
        if ((void *)h->id == handle && h->board >= 0)
        {
            return h;
        }
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Locks and returns the board of an open handle, as enter() does */
static Board *enter_board(void *handle)
{
    Handle *h = enter(handle);
    return h == NULL ? NULL : &boards[h->board];
}

static short leave(short result)
{
    pthread_mutex_unlock(&lock);
    return result;
}

static short board_count(unsigned char *count)
{
    *count = BOARDS;
    return 0;
}

static short board_open(unsigned char index, void **handle)
{
    if (index >= BOARDS)
    {
        return ERROR_PARAMETER;
    }
    Handle *h = calloc(1, sizeof(Handle));
    if (h == NULL)
    {
        return ERROR_SYSTEM;
    }
    pthread_mutex_lock(&lock);
    h->id = ++lastId;
    h->board = index;
    h->next = handles;
    handles = h;
    *handle = (void *)h->id;
    return leave(0);
}

static short board_close(void *handle)
{
    Handle *h = enter(handle);
    if (h == NULL)
    {
        return ERROR_HANDLE;
    }
    h->board = -1;
    return leave(0);
}

/* Registers a routine, or drops it when routine is NULL */
static short board_routine(void *handle, void *routine)
{
    Handle *h = enter(handle);
    if (h == NULL)
    {
        return ERROR_HANDLE;
    }
    h->routine = routine;
    return leave(0);
}

/* Calls the routine of every open handle of the board, as its hardware interrupt would */
static void board_interrupt(int board, unsigned char overflow, unsigned int source, unsigned int mask)
{
    pthread_mutex_lock(&lock);
    for (Handle *h = handles; h != NULL; h = h->next)
    {
        if (h->board == board && h->routine != NULL)
        {
            call_routine(h, overflow, source, mask);
        }
    }
    pthread_mutex_unlock(&lock);
}

static short output_memory(void *handle, unsigned char on)
{
    Board *b = enter_board(handle);
    if (b == NULL)
    {
        return ERROR_HANDLE;
    }
    b->memory = on;
    return leave(0);
}

/* With memory on, sets or clears the outputs of mask (or of channel, unless it is -1); with
   memory off, sets exactly those */
static short outputs_set(void *handle, int channel, unsigned char mask, unsigned char on)
{
    Board *b = enter_board(handle);
    if (b == NULL)
    {
        return ERROR_HANDLE;
    }
    if (channel >= DIGITAL_CHANNELS)
    {
        return leave(ERROR_PARAMETER);
    }
    if (!b->memory && !on)
    {
        return leave(ERROR_MEMORY_OFF);
    }
    mask = channel < 0 ? mask & ALL_CHANNELS : 1 << channel;
    b->outputs = !b->memory ? mask : on ? (b->outputs | mask) : (b->outputs & ~mask);
    return leave(0);
}

/* Reads one channel or, with channel -1, all of them, from the outputs or the inputs */
static short bits_read(void *handle, int channel, unsigned char *value, int inputs)
{
    Board *b = enter_board(handle);
    if (b == NULL)
    {
        return ERROR_HANDLE;
    }
    if (channel >= DIGITAL_CHANNELS)
    {
        return leave(ERROR_PARAMETER);
    }
    unsigned char bits = inputs ? b->inputs : b->outputs;
    *value = channel < 0 ? bits : (bits >> channel) & 1;
    return leave(0);
}

static short analog_write(void *handle, unsigned char count, const unsigned char *channels,
    const unsigned char *polarities, const unsigned short *values)
{
    Board *b = enter_board(handle);
    if (b == NULL)
    {
        return ERROR_HANDLE;
    }
    for (int i = 0; i < count; i++)
    {
        if (channels[i] >= ANALOG_CHANNELS || polarities[i] > 1)
        {
            return leave(ERROR_PARAMETER);
        }
    }
    for (int i = 0; i < count; i++)
    {
        b->analog[channels[i]] = values[i];
    }
    return leave(0);
}

static unsigned int timer_value(Timer *t)
{
    if (!t->running)
    {
        return t->count;
    }
    return t->reload - (unsigned int)((now_ns() - t->start) / t->unit % t->reload);
}

/* The board's counter: at zero it sets the overflow, reloads and interrupts when asked to */
static void *timer_run(void *arg)
{
    Timer *t = arg;
    int board = (int)(((char *)t - (char *)boards) / sizeof(Board));
    unsigned int mask = 1u << (t - boards[board].timers);
    pthread_mutex_lock(&lock);
    while (t->running && pthread_equal(t->thread, pthread_self()))
    {
        long long period = t->unit * t->reload;
        long long elapsed = now_ns() - t->start;
        if (elapsed >= period)
        {
            t->start += elapsed / period * period;
            t->overflow = 1;
            if (t->interrupt)
            {
                board_interrupt(board, 0, 0x02, mask);
            }
        }
        /* the routine may have triggered or restarted the timer: wait from its state as it is now */
        long long wait = t->start + t->unit * t->reload - now_ns();
        struct timespec ts = { 0, wait < 0 ? 0 : wait < 10000000 ? wait : 10000000 };
        pthread_mutex_unlock(&lock);
        nanosleep(&ts, NULL);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Locks and returns the timer of an open handle; NULL (unlocked) with the error in *error */
static Timer *timer_enter(void *handle, int number, short *error)
{
    Board *b = enter_board(handle);
    if (b == NULL || number >= TIMERS)
    {
        *error = b == NULL ? ERROR_HANDLE : leave(ERROR_PARAMETER);
        return NULL;
    }
    return &b->timers[number];
}

static short timer_start(void *handle, int number, unsigned int reload, unsigned char timeBase,
    unsigned char interrupt, unsigned char mode, unsigned char outputMode, unsigned char watchdog)
{
    static const long long units[] = { 1000LL, 1000000LL, 1000000000LL };
    short error;
    Timer *t = timer_enter(handle, number, &error);
    if (t == NULL)
    {
        return error;
    }
    if (timeBase > 2 || reload == 0)
    {
        return leave(ERROR_PARAMETER);
    }
    t->reload = reload;
    t->unit = units[timeBase];
    t->interrupt = interrupt;
    t->mode = mode;
    t->outputMode = outputMode;
    t->watchdog = watchdog;
    t->overflow = 0;
    t->softTrigger = 0;
    t->start = now_ns();
    t->running = 1;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    int failed = pthread_create(&t->thread, &attr, timer_run, t);
    pthread_attr_destroy(&attr);
    if (failed)
    {
        t->running = 0;
        return leave(ERROR_SYSTEM);
    }
    return leave(0);
}

static short timer_stop(void *handle, int number)
{
    short error;
    Timer *t = timer_enter(handle, number, &error);
    if (t == NULL)
    {
        return error;
    }
    t->count = timer_value(t);
    t->running = 0;
    return leave(0);
}

static short timer_trigger(void *handle, int number)
{
    short error;
    Timer *t = timer_enter(handle, number, &error);
    if (t == NULL)
    {
        return error;
    }
    t->start = now_ns();
    t->count = t->reload;
    t->softTrigger = 1;
    return leave(0);
}

static short timer_read(void *handle, int number, unsigned int *value, unsigned char *overflow,
    unsigned char *softTrigger)
{
    short error;
    Timer *t = timer_enter(handle, number, &error);
    if (t == NULL)
    {
        return error;
    }
    *value = timer_value(t);
    *overflow = t->overflow;
    *softTrigger = t->softTrigger;
    return leave(0);
}

/* What the wiring would do: the levels of the inputs, bit n = input n */
static void board_set_inputs(unsigned char board, unsigned char levels)
{
    if (board < BOARDS)
    {
        pthread_mutex_lock(&lock);
        boards[board].inputs = levels & ALL_CHANNELS;
        pthread_mutex_unlock(&lock);
    }
}

static unsigned short board_analog(unsigned char board, unsigned char channel)
{
    if (board >= BOARDS || channel >= ANALOG_CHANNELS)
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    unsigned short value = boards[board].analog[channel];
    pthread_mutex_unlock(&lock);
    return value;
}

/*
 * Stand-in for the Windows calls the program makes through P/Invoke (user32's
 * RegisterWindowMessage and SendNotifyMessage, kernel32's SetErrorMode), which Mono cannot
 * resolve here. Launcher.exe.config maps user32.dll and kernel32's SetErrorMode to this library.
 * A broadcast notification is queued so that PeekMessage can take it, as a window would.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

#define MAX_NAMES 256
#define MAX_QUEUE 64
#define FIRST_MESSAGE 0xC000u

typedef struct { void *hwnd; unsigned int message; uintptr_t wparam; intptr_t lparam; unsigned int time; int x, y; } MSG;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char names[MAX_NAMES][256];
static unsigned int name_count;
static MSG queue[MAX_QUEUE];
static unsigned int queue_start, queue_count;
static int error_mode;

/* The same code for the same name, a new one for each new name; 0 when the table is full. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i, code = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < name_count && strcmp(names[i], name) != 0; i++)
        ;
    if (i < name_count || name_count < MAX_NAMES) {
        if (i == name_count) {
            strncpy(names[i], name, sizeof names[i] - 1);
            name_count++;
        }
        code = FIRST_MESSAGE + i;
    }
    pthread_mutex_unlock(&lock);
    return code;
}

/* Accepts the notification and queues it; the oldest is dropped when the queue is full. */
int SendNotifyMessage(void *hwnd, unsigned int message, uintptr_t wparam, intptr_t lparam)
{
    MSG msg = { hwnd, message, wparam, lparam, 0, 0, 0 };
    pthread_mutex_lock(&lock);
    if (queue_count == MAX_QUEUE) {
        queue_start = (queue_start + 1) % MAX_QUEUE;
        queue_count--;
    }
    queue[(queue_start + queue_count++) % MAX_QUEUE] = msg;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Takes the oldest queued message whose code is in [min, max] (both 0: any); nonzero if one was found. */
int PeekMessage(MSG *msg, void *hwnd, unsigned int min, unsigned int max, unsigned int remove)
{
    unsigned int i, found = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < queue_count && !found; i++) {
        MSG *m = &queue[(queue_start + i) % MAX_QUEUE];
        if ((min == 0 && max == 0) || (m->message >= min && m->message <= max)) {
            *msg = *m;
            found = 1;
            if (remove) {
                for (; i + 1 < queue_count; i++)
                    queue[(queue_start + i) % MAX_QUEUE] = queue[(queue_start + i + 1) % MAX_QUEUE];
                queue_count--;
            }
        }
    }
    pthread_mutex_unlock(&lock);
    (void)hwnd;
    return found;
}

/* Keeps the mode and returns the previous one. */
int SetErrorMode(int mode)
{
    int previous;
    pthread_mutex_lock(&lock);
    previous = error_mode;
    error_mode = mode;
    pthread_mutex_unlock(&lock);
    return previous;
}

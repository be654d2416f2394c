/*
 * Stand-in for the Windows message queue of User32.dll, which Mono does not have. UserBreak polls
 * PeekMessage during window draws to see whether the user asked to stop. Here the queue holds only
 * what PostMessage put in it, one queue for the process; nothing is ever posted by the system, so
 * a draw runs to its end unless a caller posts input.
 */
#include <stdint.h>
#include <string.h>

typedef struct
{
    void *hwnd;
    unsigned int message;
    uintptr_t wParam;
    intptr_t lParam;
    unsigned int time;
    struct { int x, y; } pt;
} MSG;

#define PM_REMOVE 0x0001
#define QUEUE_SIZE 64

static MSG queue[QUEUE_SIZE];
static int count;

int PostMessage(void *hWnd, unsigned int message, uintptr_t wParam, intptr_t lParam)
{
    if (count == QUEUE_SIZE) return 0;
    memset(&queue[count], 0, sizeof(MSG));
    queue[count].hwnd = hWnd;
    queue[count].message = message;
    queue[count].wParam = wParam;
    queue[count].lParam = lParam;
    count++;
    return 1;
}

/* The first message whose number lies in the filter (0, 0 takes any), removed with PM_REMOVE. */
int PeekMessage(MSG *msg, void *hWnd, unsigned int msgFilterMin, unsigned int msgFilterMax, int flags)
{
    (void)hWnd;
    for (int i = 0; i < count; i++)
    {
        if ((msgFilterMin || msgFilterMax) && (queue[i].message < msgFilterMin || queue[i].message > msgFilterMax))
            continue;
        *msg = queue[i];
        if (flags & PM_REMOVE)
        {
            memmove(&queue[i], &queue[i + 1], (count - i - 1) * sizeof(MSG));
            count--;
        }
        return 1;
    }
    return 0;
}

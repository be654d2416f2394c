/*
 * Stand-in for the Windows message queue of User32.dll, which Mono does not have. UserBreak polls
 * PeekMessage during window draws to see whether the user asked to stop; here no input is ever
 * pending, so a draw runs to its end.
 */
int PeekMessage(void *msg, void *hWnd, unsigned int msgFilterMin, unsigned int msgFilterMax, int flags)
{
    (void)msg; (void)hWnd; (void)msgFilterMin; (void)msgFilterMax; (void)flags;
    return 0;
}

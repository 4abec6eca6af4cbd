/* Stand-in for kernel32's SetThreadExecutionState (ScreenAwake) off Windows, built with cc and mapped
   by kernel32.config. It keeps the last state and returns the previous one; no display is kept awake. */
static unsigned int state = 0x80000000u; /* ES_CONTINUOUS, which Windows reports before any request */

unsigned int SetThreadExecutionState(unsigned int next)
{
    unsigned int previous = state;
    state = next;
    return previous;
}

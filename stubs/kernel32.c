/* Stand-in for kernel32's SetThreadExecutionState, which Mono cannot call off Windows (ScreenAwake).
   Built with cc at build time and mapped by the exe's .config (kernel32.config). It keeps the
   thread's last state and returns the previous one, as Windows does; a display is not kept awake. */
static unsigned int state = 0x80000000u; /* ES_CONTINUOUS, which Windows reports before any request */

unsigned int SetThreadExecutionState(unsigned int next)
{
    unsigned int previous = state;
    state = next;
    return previous;
}

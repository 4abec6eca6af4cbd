/*
 * Holds one request that keeps the system and display awake. Acquire calls SetThreadExecutionState
 * once and logs a Win32 error if it returns zero. Dispose clears the request only if it was
 * granted, so repeated calls do nothing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxriVia;

// One process-owned lease for reminder windows. Direct, non-registry Win32; Dispose restores Windows.
internal sealed class ScreenAwake : IDisposable
{
    private const uint Continuous = 0x80000000, SystemRequired = 0x00000001, DisplayRequired = 0x00000002;
    private bool held;

    internal bool Held => held;

    internal void Acquire()
    {
        if (held) return;
        held = SetThreadExecutionState(Continuous | SystemRequired | DisplayRequired) != 0;
        if (!held) Program.LogFailure(new Win32Exception(Marshal.GetLastWin32Error(), "Display wake lease could not be acquired"));
    }

    public void Dispose()
    {
        if (!held) return;
        // Passing only Continuous clears the system and display requirements that Acquire set.
        SetThreadExecutionState(Continuous);
        held = false;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint state);
}

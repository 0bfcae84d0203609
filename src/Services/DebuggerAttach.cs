using System.ComponentModel;
using System.Runtime.InteropServices;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>Eine native Exception, die der angehängte Debugger im Zielprozess gesehen hat.</summary>
public sealed class NativeExceptionEventArgs : EventArgs
{
    public uint ExceptionCode { get; init; }
    public ulong Address { get; init; }
    public bool FirstChance { get; init; }
}

/// <summary>
/// Hängt sich als Debugger an den Zielprozess und meldet dessen native Exceptions. Alle
/// Debug-API-Aufrufe laufen auf dem einen Thread, der sich angehängt hat; Dispose löst den
/// Debugger wieder, der Zielprozess läuft weiter.
/// </summary>
public sealed class DebuggerAttach : IDisposable
{
    private const uint EXCEPTION_DEBUG_EVENT = 1;
    private const uint CREATE_PROCESS_DEBUG_EVENT = 3;
    private const uint LOAD_DLL_DEBUG_EVENT = 6;
    private const uint EXCEPTION_BREAKPOINT = 0x80000003;
    private const uint DBG_CONTINUE = 0x00010002;
    private const uint DBG_EXCEPTION_NOT_HANDLED = 0x80010001;

    private readonly int _pid;
    private volatile bool _stop;

    public event EventHandler<NativeExceptionEventArgs>? ExceptionCaptured;
    public event EventHandler<string>? AttachFailed;

    public DebuggerAttach(int pid) => _pid = pid;

    public void Start() =>
        new Thread(Run) { IsBackground = true, Name = "GuiTestStudio-Debugger" }.Start();

    private void Run()
    {
        if (!NativeMethods.DebugActiveProcess((uint)_pid))
        {
            AttachFailed?.Invoke(this, new Win32Exception(Marshal.GetLastWin32Error()).Message);
            return;
        }
        // Without this, GuiTestStudio exiting while attached would kill the target.
        NativeMethods.DebugSetProcessKillOnExit(false);

        // DEBUG_EVENT: code, pid, tid, then the union, pointer-aligned. In it EXCEPTION_RECORD
        // (code, flags, record pointer, address pointer, …) followed by dwFirstChance.
        int union = IntPtr.Size == 8 ? 16 : 12;
        int firstChance = union + (IntPtr.Size == 8 ? 152 : 80);
        bool attachBreakpointSeen = false;
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            while (!_stop)
            {
                // Short timeout so that Dispose's request is noticed soon.
                if (!NativeMethods.WaitForDebugEvent(buffer, 200))
                    continue;

                uint code = (uint)Marshal.ReadInt32(buffer, 0);
                uint processId = (uint)Marshal.ReadInt32(buffer, 4);
                uint threadId = (uint)Marshal.ReadInt32(buffer, 8);
                uint status = DBG_CONTINUE;

                if (code == EXCEPTION_DEBUG_EVENT)
                {
                    uint exceptionCode = (uint)Marshal.ReadInt32(buffer, union);
                    if (exceptionCode == EXCEPTION_BREAKPOINT && !attachBreakpointSeen)
                    {
                        // The breakpoint that DebugActiveProcess itself causes: ours, not reported.
                        attachBreakpointSeen = true;
                    }
                    else
                    {
                        ExceptionCaptured?.Invoke(this, new NativeExceptionEventArgs
                        {
                            ExceptionCode = exceptionCode,
                            Address = (ulong)(nuint)Marshal.ReadIntPtr(buffer, union + 8 + IntPtr.Size),
                            FirstChance = Marshal.ReadInt32(buffer, firstChance) != 0
                        });
                        // The target's own handlers still get the exception.
                        status = DBG_EXCEPTION_NOT_HANDLED;
                    }
                }
                else if (code is CREATE_PROCESS_DEBUG_EVENT or LOAD_DLL_DEBUG_EVENT)
                {
                    // hFile (first member of both) belongs to the debugger, which must close it.
                    var hFile = Marshal.ReadIntPtr(buffer, union);
                    if (hFile != IntPtr.Zero)
                        NativeMethods.CloseHandle(hFile);
                }

                NativeMethods.ContinueDebugEvent(processId, threadId, status);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            NativeMethods.DebugActiveProcessStop((uint)_pid);
        }
    }

    /// <summary>
    /// Ends the loop; the debugger thread detaches within one wait timeout. Not joined: an
    /// ExceptionCaptured handler may be waiting for the thread that calls Dispose.
    /// </summary>
    public void Dispose() => _stop = true;
}

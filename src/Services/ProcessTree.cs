using System.Runtime.InteropServices;
using GuiTestStudio.Native;

namespace GuiTestStudio.Services;

/// <summary>Prozessbaum unterhalb eines Prozesses (Kinder, Enkel, …) aus einem Toolhelp32-Snapshot.</summary>
public static class ProcessTree
{
    private const uint TH32CS_SNAPPROCESS = 0x2;
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>Ids aller Nachfahren von <paramref name="rootPid"/>, ohne ihn selbst.</summary>
    public static HashSet<int> GetDescendantPids(int rootPid)
    {
        // Parent links are read from one snapshot, so the tree is consistent for that moment.
        var children = new Dictionary<int, List<int>>();
        IntPtr snapshot = NativeMethods.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == InvalidHandle)
            return new HashSet<int>();
        try
        {
            var entry = new NativeMethods.PROCESSENTRY32 { dwSize = Marshal.SizeOf<NativeMethods.PROCESSENTRY32>() };
            for (bool ok = NativeMethods.Process32First(snapshot, ref entry); ok; ok = NativeMethods.Process32Next(snapshot, ref entry))
            {
                int parent = (int)entry.th32ParentProcessID;
                if (!children.TryGetValue(parent, out var list))
                    children[parent] = list = new List<int>();
                list.Add((int)entry.th32ProcessID);
            }
        }
        finally
        {
            NativeMethods.CloseHandle(snapshot);
        }

        // Walks down breadth-first; the visited set stops at a pid whose reused id points back up.
        var result = new HashSet<int>();
        var queue = new Queue<int>();
        queue.Enqueue(rootPid);
        while (queue.Count > 0)
            foreach (int child in children.GetValueOrDefault(queue.Dequeue()) ?? new List<int>())
                if (child != rootPid && result.Add(child))
                    queue.Enqueue(child);
        return result;
    }
}

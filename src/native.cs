/*
 * Declares the GDI and user32 calls used for screen capture and trims process working sets through
 * EmptyWorkingSet. TrimProcesses opens each requested pid, trims it and closes the handle, then
 * trims the current process through TrimMemory.
 */
using System;
using System.Runtime.InteropServices;

internal static class Native {
    /// <summary>
    /// Fields are sequential so the struct can be passed by ref to CreateDIBSection; Program fills
    /// size with 40 and gives a negative height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BMI {
        public int size, w, h;
        public short planes, bpp;
        public int comp, sizeImg, xp, yp, clr, imp;
    }

    [DllImport("user32.dll")] public static extern IntPtr SetProcessDpiAwarenessContext(IntPtr c);
    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr o);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr d, int x, int y, int w, int h, IntPtr s, int sx, int sy, uint rop);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref BMI bmi, uint usage, out IntPtr bits, IntPtr sec, uint off);

    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr h);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

    public static void TrimMemory() {
        // Any exception from the call is swallowed, and its boolean result is ignored.
        try { EmptyWorkingSet(GetCurrentProcess()); } catch { }
    }

    // Recorta el conjunto de trabajo de los procesos indicados y despues el
    // propio. Devuelve cuantos se pudieron recortar.
    public static int TrimProcesses(int[] pids) {
        int n = 0;
        foreach (int pid in pids) {
            IntPtr h = OpenProcess(0x0100 | 0x0400, false, pid); // SET_QUOTA | QUERY_INFORMATION
            // Pids that cannot be opened are skipped and not counted.
            if (h == IntPtr.Zero) continue;
            try { if (EmptyWorkingSet(h)) n++; }
            finally { CloseHandle(h); }
        }
        // The own process is trimmed last and not counted; an empty pids array still trims it and
        // returns 0.
        TrimMemory();
        return n;
    }
}

/*
 * Builds a JSON array with one object per visible, non-minimized top-level window, holding x, y,
 * w, h and title t. EnumWindows calls the callback once per window. Each filter returns true to
 * move on without recording the window, so enumeration never stops early. Accepted windows are
 * appended to a shared StringBuilder, and the first flag decides where commas go.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

internal static class WindowList {
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int L, T, R, B; }

    delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmRect(IntPtr h, int a, out RECT r, int s);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] static extern int DwmInt(IntPtr h, int a, out int v, int s);

    public static string List(int[] skip) {
        StringBuilder sb = new StringBuilder("[");
        bool first = true;
        EnumWindows(delegate(IntPtr h, IntPtr l) {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;

            // Cloaked separa lo que DWM esconde (otros escritorios, la propia
            // UWP de Windows) de lo que de verdad se ve.
            int cloaked;
            // A failed DWM query (nonzero result) keeps the window; only a successful read with a
            // nonzero value drops it.
            if (DwmInt(h, 14, out cloaked, 4) == 0 && cloaked != 0) return true;

            // Fuera las ventanas de los procesos indicados en skip.
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            // The pid is cast to int to match the skip array; an empty skip array removes nothing.
            if (Array.IndexOf(skip, (int)pid) >= 0) return true;

            int ex = GetWindowLong(h, -20);
            // Skips windows whose value at index -20 has both bits 0x20 and 0x00080000 set; either
            // bit alone keeps the window.
            if ((ex & 0x20) != 0 && (ex & 0x00080000) != 0) return true;

            StringBuilder cls = new StringBuilder(256);
            GetClassName(h, cls, 256);
            string c = cls.ToString();
            if (c == "Progman" || c == "WorkerW") return true;

            RECT r;
            // Uses the DWM rectangle when that call succeeds and otherwise falls back to the plain
            // window rectangle.
            if (DwmRect(h, 9, out r, Marshal.SizeOf(typeof(RECT))) != 0) GetWindowRect(h, out r);
            int w = r.R - r.L, hh = r.B - r.T;
            // Drops windows narrower or shorter than 12 px, so a 1920 x 8 strip is skipped.
            if (w < 12 || hh < 12) return true;

            StringBuilder t = new StringBuilder(256);
            // The 256-char buffer caps titles at 255 characters; untitled windows are still listed
            // with an empty t.
            GetWindowText(h, t, 256);

            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"x\":").Append(r.L).Append(",\"y\":").Append(r.T)
              .Append(",\"w\":").Append(w).Append(",\"h\":").Append(hh)
              .Append(",\"t\":").Append(Json.Str(t.ToString())).Append('}');
            return true;
        }, IntPtr.Zero);
        return sb.Append(']').ToString();
    }
}

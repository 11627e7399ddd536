/*
 * Registers global hotkeys on one dedicated background thread and turns WM_HOTKEY messages into
 * hotkey events written through Program.Write. Set runs on the caller's thread. It starts the
 * thread once through Ensure, queues a delegate that replaces the whole registration set, wakes
 * the thread with WM_APP and waits for the delegate's JSON. The ids dictionary is shared under
 * gate and maps each numeric registration to its configured string id.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// Atajos globales.
//
// RegisterHotKey es por hilo, así que se registran desde un hilo propio que
// además es el que bombea los WM_HOTKEY. Desde el principal no escuchan nunca.
internal static class Hotkeys {
    const uint WM_HOTKEY = 0x0312;
    const uint WM_APP = 0x8000;

    static readonly object gate = new object();
    static readonly Queue<Action> work = new Queue<Action>();
    static readonly Dictionary<int, string> ids = new Dictionary<int, string>();
    static Thread th;
    static uint tid;
    /// <summary>
    /// Registration numbers only grow, and only on success, so a number is never reused for a
    /// different string id.
    /// </summary>
    static int next = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct MSG {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x, y;
    }

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr h, int id);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG m, IntPtr h, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PeekMessage(out MSG m, IntPtr h, uint min, uint max, uint remove);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint tid, uint msg, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern short VkKeyScanEx(char c, IntPtr layout);
    [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    static void Ensure() {
        if (th != null) return;
        ManualResetEvent ready = new ManualResetEvent(false);
        th = new Thread(delegate () {
            MSG m;
            // Peeking once creates the thread's message queue before tid is published, so a later
            // PostThreadMessage has a queue to land in.
            PeekMessage(out m, IntPtr.Zero, 0, 0, 0);
            tid = GetCurrentThreadId();
            ready.Set();
            // The loop ends when GetMessage returns 0 or -1; each WM_APP runs at most one queued
            // action.
            while (GetMessage(out m, IntPtr.Zero, 0, 0) > 0) {
                if (m.message == WM_HOTKEY) {
                    string id = null;
                    lock (gate) ids.TryGetValue((int)m.wParam, out id);
                    // Numbers missing from ids, such as those cleared by a later Set, produce no
                    // event.
                    if (id != null) Program.Write("{\"event\":\"hotkey\",\"id\":" + Json.Str(id) + "}");
                } else if (m.message == WM_APP) {
                    Action a = null;
                    lock (gate) { if (work.Count > 0) a = work.Dequeue(); }
                    if (a != null) a();
                }
            }
        });
        th.IsBackground = true;
        th.Start();
        ready.WaitOne(3000);
    }

    // VkKeyScanEx resuelve el caracter para el layout de la ventana activa y
    // dice que modificadores exige; esos se suman a los pedidos.
    static uint Resolve(string key, ref uint mods) {
        // This key name bypasses the layout lookup; any other name longer than one character
        // resolves to 0.
        if (key == "IntlBackslash") return 0xE2;
        if (key.Length != 1) return 0;

        uint pid;
        // The layout comes from the foreground window's thread, so the result depends on which
        // window is active when Set runs.
        uint thread = GetWindowThreadProcessId(GetForegroundWindow(), out pid);
        short r = VkKeyScanEx(key[0], GetKeyboardLayout(thread));
        // -1 means the character has no key in that layout; 0 is returned and Set reports false
        // for it.
        if (r == -1) return 0;

        int extra = (r >> 8) & 0xFF;
        if ((extra & 1) != 0) mods |= 0x0004; // Shift
        if ((extra & 2) != 0) mods |= 0x0002; // Control
        if ((extra & 4) != 0) mods |= 0x0001; // Alt
        // For example, r = 0x0141 gives extra = 1, which adds Shift, and virtual key 0x41.
        return (uint)(r & 0xFF);
    }

    // list llega entero en cada llamada. Devuelve objeto id -> si quedo
    // registrado, porque RegisterHotKey falla si la combinacion ya la tiene
    // otra aplicación y hay que poder decírselo a la config.
    public static string Set(ArrayList list) {
        Ensure();
        string json = "{}";
        ManualResetEvent done = new ManualResetEvent(false);
        lock (gate) work.Enqueue(delegate () {
            StringBuilder sb = new StringBuilder("{");
            // Any exception, such as a missing id or key field, ends the loop, but the entries
            // written so far stay in the returned object.
            try {
                lock (gate) {
                    // Unregistering everything first makes the new list fully replace the old one;
                    // ids left out of the new list stop firing.
                    foreach (int id in new List<int>(ids.Keys)) UnregisterHotKey(IntPtr.Zero, id);
                    ids.Clear();
                }
                bool first = true;
                if (list != null) foreach (object o in list) {
                    Dictionary<string, object> h = o as Dictionary<string, object>;
                    if (h == null) continue;
                    string id = (string)h["id"];
                    string key = (string)h["key"];
                    uint mods = 0x4000; // MOD_NOREPEAT: mantenerla pulsada no repite
                    if (h.ContainsKey("ctrl") && Convert.ToBoolean(h["ctrl"])) mods |= 0x0002;
                    if (h.ContainsKey("alt") && Convert.ToBoolean(h["alt"])) mods |= 0x0001;
                    if (h.ContainsKey("shift") && Convert.ToBoolean(h["shift"])) mods |= 0x0004;

                    uint vk = Resolve(key, ref mods);
                    bool ok = vk != 0 && RegisterHotKey(IntPtr.Zero, next, mods, vk);
                    // A duplicated string id gets two registrations and appears twice as a key in
                    // the result.
                    if (ok) lock (gate) ids[next++] = id;

                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Json.Str(id)).Append(':').Append(ok ? "true" : "false");
                }
            } catch (Exception) { }
            json = sb.Append('}').ToString();
            done.Set();
        });
        PostThreadMessage(tid, WM_APP, IntPtr.Zero, IntPtr.Zero);
        // If the delegate has not finished within 3 s, the initial "{}" is returned.
        done.WaitOne(3000);
        return json;
    }
}

using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

// Un proceso persistente por el que pasan todos los comandos. Mantenerlo vivo
// es la clave de la velocidad: Windows.Media.Ocr arranca una sola vez y las
// capturas ocupan siempre el mismo buffer, por lo que el coste por captura ya
// no incluye ni la creacion del proceso ni la del engine del OCR.
//
// stdout es un canal binario exclusivo. Todo lo que escriba cualquier parte del
// proceso fuera de Program.Write corromperia el stream que lee Node.
internal static class Program {
    static readonly object outLock = new object();
    static Stream raw;
    static byte[] buf = new byte[0];
    static Timer idle;

    [STAThread]
    static void Main() {
        // Per-monitor DPI awareness (v2) has to be set before any window or GDI call, so that
        // window rectangles and captured pixels use the same physical screen coordinates.
        Native.SetProcessDpiAwarenessContext(new IntPtr(-4));
        raw = Console.OpenStandardOutput();
        StreamReader rd = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Tras 8 s sin comandos se suelta el buffer de captura, se recoge la
        // basura y se recorta el conjunto de trabajo del propio proceso.
        idle = new Timer(delegate(object _) {
            // The timer runs on a pool thread. That is why buf is replaced only under outLock, the
            // same lock Grab holds while it fills and sends the buffer.
            lock (outLock) buf = new byte[0];
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Native.TrimMemory();
        }, null, Timeout.Infinite, Timeout.Infinite);

        // The first line announces readiness with id 0, and commands are read only after it.
        Write("{\"id\":0,\"ok\":true,\"data\":\"ready\"}");
        Native.TrimMemory();

        string line;
        while ((line = rd.ReadLine()) != null) {
            if (line.Trim().Length == 0) continue;
            // The id stays 0 when parsing fails before "id" is read, so such errors are reported
            // with id 0.
            int id = 0;
            try {
                Dictionary<string, object> req = json.Deserialize<Dictionary<string, object>>(line);
                id = Convert.ToInt32(req["id"]);
                string cmd = (string)req["cmd"];
                // args may be absent. Commands that index it directly then throw and come back as
                // ok:false.
                Dictionary<string, object> a = req.ContainsKey("args") ? req["args"] as Dictionary<string, object> : null;

                string data;
                switch (cmd) {
                    case "windows": data = WindowList.List(Skip(a)); break;
                    case "grab": data = Grab(id, Int(a, "x"), Int(a, "y"), Int(a, "w"), Int(a, "h")); break;
                    case "ocr": data = Ocr.Run((string)a["path"]); break;
                    case "info": data = Ocr.Info(); break;
                    case "trim": data = Native.TrimProcesses(Pids(a)).ToString(); break;
                    case "hotkeys": {
                        ArrayList list = a != null && a.ContainsKey("list") ? a["list"] as ArrayList : null;
                        data = Hotkeys.Set(list);
                        break;
                    }
                    default: throw new Exception("Comando desconocido: " + cmd);
                }
                // data is already JSON text, so it is inserted without quoting.
                Write("{\"id\":" + id + ",\"ok\":true,\"data\":" + data + "}");
            } catch (Exception e) {
                Write("{\"id\":" + id + ",\"ok\":false,\"error\":" + Json.Str(e.GetBaseException().Message) + "}");
            }
            // The one-shot timer is re-armed after every command, so the idle cleanup fires only 8
            // s after the last one.
            idle.Change(8000, Timeout.Infinite);
        }
    }

    static int Int(Dictionary<string, object> a, string k) { return Convert.ToInt32(a[k]); }

    static int[] Pids(Dictionary<string, object> a) {
        ArrayList l = a != null && a.ContainsKey("pids") ? a["pids"] as ArrayList : null;
        if (l == null) return new int[0];
        int[] r = new int[l.Count];
        for (int i = 0; i < r.Length; i++) r[i] = Convert.ToInt32(l[i]);
        return r;
    }

    // Los pids de Ralberel, para dejarlos fuera de la lista de ventanas.
    static int[] Skip(Dictionary<string, object> a) {
        if (a == null || !a.ContainsKey("skip") || a["skip"] == null) return new int[0];
        ArrayList l = a["skip"] as ArrayList;
        if (l == null) return new int[0];
        int[] r = new int[l.Count];
        for (int i = 0; i < r.Length; i++) r[i] = Convert.ToInt32(l[i]);
        return r;
    }

    // Una linea por mensaje. Se serializa porque el hilo que escucha el atajo
    // de captura y el del proceso pueden escribir a la vez y mezclarian
    // mensajes, algo que el otro lado leeria como un solo JSON incompleto.
    internal static void Write(string s) {
        byte[] b = Encoding.UTF8.GetBytes(s + "\n");
        lock (outLock) { raw.Write(b, 0, b.Length); raw.Flush(); }
    }

    /// <summary>
    /// The pixel frame goes out before the JSON reply: first a "#BIN id n" header line, then
    /// exactly n raw bytes, and only then the normal reply with w and h.
    /// </summary>
    static string Grab(int id, int x, int y, int w, int h) {
        IntPtr screen = Native.GetDC(IntPtr.Zero);
        IntPtr mem = Native.CreateCompatibleDC(screen);

        // Seccion DIB de 32 bits de arriba abajo. El buffer de salida se
        // reutiliza mientras la captura mida lo mismo.
        Native.BMI info = new Native.BMI { size = 40, w = w, h = -h, planes = 1, bpp = 32 };
        IntPtr data;
        IntPtr hbm = Native.CreateDIBSection(screen, ref info, 0, out data, IntPtr.Zero, 0);
        IntPtr old = Native.SelectObject(mem, hbm);

        // SRCCOPY with CAPTUREBLT, so layered windows are included in the copy.
        Native.BitBlt(mem, 0, 0, w, h, screen, x, y, 0x40CC0020);

        // Four bytes per pixel with no row padding. For example, 100x50 gives 20000 bytes.
        int n = w * h * 4;
        // Header and pixels are written under the same lock as Write, so no hotkey event can land
        // between them.
        lock (outLock) {
            try {
                if (buf.Length != n) buf = new byte[n];
                Marshal.Copy(data, buf, 0, n);
            } finally {
                Native.SelectObject(mem, old);
                Native.DeleteObject(hbm);
                Native.DeleteDC(mem);
                Native.ReleaseDC(IntPtr.Zero, screen);
            }

            // GDI stores BGRA. Swapping bytes 0 and 2 gives RGBA, and alpha is forced to 255.
            for (int i = 0; i < n; i += 4) {
                byte t = buf[i]; buf[i] = buf[i + 2]; buf[i + 2] = t; buf[i + 3] = 255;
            }

            byte[] head = Encoding.ASCII.GetBytes("#BIN " + id + " " + n + "\n");
            raw.Write(head, 0, head.Length);
            raw.Write(buf, 0, n);
            raw.Flush();
        }
        return "{\"w\":" + w + ",\"h\":" + h + "}";
    }
}

/*
 * Starts one copy of the built program under mono per instance and lets a test write command lines
 * to its stdin and read its stdout either as UTF-8 lines or as runs of raw bytes. Both readers
 * take bytes straight from the stdout base stream, not through the StreamReader, so nothing sits
 * in a text buffer between a header line and the binary data after it. The constructor returns
 * only once the program's first line has arrived, and Dispose kills the process.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

// Each test drives the built Program.exe under mono as the Node program does: JSON lines on
// stdin, stdout read as bytes.
sealed class Helper : IDisposable {
    public static readonly string Root = FindRoot();
    readonly Process p;
    readonly Stream output;
    public readonly string Ready;

    public Helper() {
        ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/Program.exe")) {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            StandardInputEncoding = new UTF8Encoding(false)
        };
        p = Process.Start(psi)!;
        output = p.StandardOutput.BaseStream;
        Ready = Line();
    }

    /// <summary>
    /// Walks up from the test binary's folder, one parent at a time, until a folder holds
    /// src/Program.csproj.
    /// </summary>
    static string FindRoot() {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src/Program.csproj"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    public void Send(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

    public JsonElement Ask(string line) { Send(line); return JsonDocument.Parse(Line()).RootElement; }

    // One line of stdout, waiting at most 20 s for it.
    public string Line() {
        Task<string> t = Task.Run(() => {
            List<byte> b = new List<byte>();
            // Reading one byte at a time stops exactly at the newline, so no byte after it is
            // consumed and a following Bytes call starts at the right place.
            for (int c; (c = output.ReadByte()) != '\n'; b.Add((byte)c))
                if (c < 0) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(b.ToArray());
        });
        if (!t.Wait(20000)) throw new TimeoutException("no line from the program");
        return t.Result;
    }

    public byte[] Bytes(int n) {
        byte[] b = new byte[n];
        output.ReadExactly(b, 0, n);
        return b;
    }

    public void Dispose() { p.Kill(); p.Dispose(); }
}

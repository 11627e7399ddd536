/*
 * xUnit tests that drive the program through Helper: each test starts its own copy, sends JSON
 * commands carrying an id, and checks the reply's ok, data or error fields; for grab the reply is
 * a "#BIN" header line, raw pixel bytes, then the JSON line. The assembly attribute turns off
 * parallel runs, so tests that share the X display and global hotkeys never overlap. ScreenTests
 * and HotkeyTests launch xterm, xsetroot and xdotool against that display.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests {
    [Fact]
    public void StartsReadyAndAnswersMistakes() {
        using Helper h = new Helper();
        // The first line, read by the Helper constructor, is a ready reply with id 0.
        Assert.Equal("{\"id\":0,\"ok\":true,\"data\":\"ready\"}", h.Ready);
        JsonElement e = h.Ask("not json");
        Assert.False(e.GetProperty("ok").GetBoolean());
        // A line that is not JSON is answered with id 0, the same id as the ready line.
        Assert.Equal(0, e.GetProperty("id").GetInt32());
        // A blank line gets no answer: the next line answers the next command.
        h.Send("");
        e = h.Ask("{\"id\":7,\"cmd\":\"fly\"}");
        Assert.Equal(7, e.GetProperty("id").GetInt32());
        Assert.False(e.GetProperty("ok").GetBoolean());
        Assert.Contains("fly", e.GetProperty("error").GetString());
    }

    [Fact]
    public void Info() {
        using Helper h = new Helper();
        JsonElement d = h.Ask("{\"id\":1,\"cmd\":\"info\"}").GetProperty("data");
        Assert.True(d.GetProperty("ocr").GetBoolean());
        // "en" is what Language.LanguageTag gives for tesseract's "eng", found as the neutral
        // culture whose three-letter code is "eng".
        Assert.Contains("en", d.GetProperty("langs").EnumerateArray().Select(l => l.GetString()));
        // 32767 is the fixed value of OcrEngine.MaxImageDimension in stubs/WinRT.cs.
        Assert.Equal(32767, d.GetProperty("max").GetInt32());
    }

    [Fact]
    public void Ocr() {
        using Helper h = new Helper();
        // Serializing the path yields a quoted JSON string with any backslash or quote escaped,
        // ready to splice into the command text.
        string path = JsonSerializer.Serialize(Path.Combine(Helper.Root, "tests/words.png"));
        JsonElement lines = h.Ask("{\"id\":2,\"cmd\":\"ocr\",\"args\":{\"path\":" + path + "}}").GetProperty("data").GetProperty("lines");
        Assert.Equal(1, lines.GetArrayLength());
        Assert.Equal("Quiet rivers flow", lines[0].GetProperty("text").GetString());
        JsonElement[] words = lines[0].GetProperty("words").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Quiet", "rivers", "flow" }, words.Select(w => w.GetProperty("t").GetString()));
        // The image is 520 x 120.
        foreach (JsonElement w in words) {
            int x = w.GetProperty("x").GetInt32(), y = w.GetProperty("y").GetInt32();
            // The upper bound keeps the whole box inside the image: a word 100 wide must start at
            // x 420 or less.
            Assert.InRange(x, 0, 520 - w.GetProperty("w").GetInt32());
            Assert.InRange(y, 0, 120 - w.GetProperty("h").GetInt32());
        }

        // A missing file makes GetFileFromPathAsync fail, and the program answers ok false.
        JsonElement e = h.Ask("{\"id\":3,\"cmd\":\"ocr\",\"args\":{\"path\":\"/nowhere/none.png\"}}");
        Assert.False(e.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void TrimCountsOnlyProcessesThatExist() {
        using Helper h = new Helper();
        // The test's own pid exists, while int.MaxValue is above any pid Linux hands out, so
        // exactly one is counted.
        JsonElement e = h.Ask("{\"id\":4,\"cmd\":\"trim\",\"args\":{\"pids\":[" + Environment.ProcessId + "," + int.MaxValue + "]}}");
        Assert.Equal(1, e.GetProperty("data").GetInt32());
    }
}

// These need the X server that DISPLAY names (the README's test command starts Xvfb).
public class ScreenTests {
    /// <summary>
    /// Only windows titled "test-..." are kept, so windows that other programs have on the same
    /// display don't change the counts.
    /// </summary>
    static JsonElement[] Windows(Helper h, string skip) {
        return h.Ask("{\"id\":5,\"cmd\":\"windows\",\"args\":{\"skip\":[" + skip + "]}}").GetProperty("data")
            .EnumerateArray().Where(w => w.GetProperty("t").GetString()!.StartsWith("test-")).ToArray();
    }

    // The test's windows, once n of them are mapped.
    static JsonElement[] Mapped(Helper h, int n) {
        // Polls up to 100 times, sleeping 100 ms after each miss, so it gives up after about 10
        // seconds.
        for (int i = 0; i < 100; i++, Thread.Sleep(100)) {
            JsonElement[] all = Windows(h, "");
            if (all.Length >= n) return all;
        }
        throw new TimeoutException("the xterms did not show");
    }

    [Fact]
    public void WindowsListsTopmostFirstAndSkipsPids() {
        using Helper h = new Helper();
        using Process first = Process.Start("xterm", "-T test-first -geometry 30x8+100+120");
        // Each window has to be mapped before the next, so that the stacking order is known.
        Mapped(h, 1);
        using Process second = Process.Start("xterm", "-T test-second -geometry 30x8+400+300");
        try {
            JsonElement[] all = Mapped(h, 2);
            Assert.Equal(new[] { "test-second", "test-first" }, all.Select(w => w.GetProperty("t").GetString()));
            // The reported position matches the xterm's geometry offsets, +400+300.
            Assert.Equal((400, 300), (all[0].GetProperty("x").GetInt32(), all[0].GetProperty("y").GetInt32()));
            Assert.Equal((100, 120), (all[1].GetProperty("x").GetInt32(), all[1].GetProperty("y").GetInt32()));

            // Skipping the first xterm's pid drops its window and leaves only the second.
            Assert.Equal(new[] { "test-second" }, Windows(h, first.Id.ToString()).Select(w => w.GetProperty("t").GetString()));
        } finally {
            first.Kill();
            second.Kill();
        }
    }

    [Fact]
    public void GrabSendsFrameThenSize() {
        using Helper h = new Helper();
        // The program's own connection keeps the server from resetting the root once xsetroot exits.
        Windows(h, "");
        Process.Start("xsetroot", "-solid #204080").WaitForExit();
        // A 3 by 2 grab at 4 bytes a pixel is 24 bytes, the count the header and Bytes call use.
        h.Send("{\"id\":24,\"cmd\":\"grab\",\"args\":{\"x\":1200,\"y\":700,\"w\":3,\"h\":2}}");
        Assert.Equal("#BIN 24 24", h.Line());
        byte[] px = h.Bytes(24);
        // Each pixel reads 0x20, 0x40, 0x80 as set by xsetroot's #204080, in that order, followed
        // by 0xff.
        for (int i = 0; i < 24; i += 4) Assert.Equal(new byte[] { 0x20, 0x40, 0x80, 0xff }, px[i..(i + 4)]);
        JsonElement d = JsonDocument.Parse(h.Line()).RootElement.GetProperty("data");
        Assert.Equal((3, 2), (d.GetProperty("w").GetInt32(), d.GetProperty("h").GetInt32()));

        // Leaving out h makes the request fail instead of producing a frame.
        JsonElement e = h.Ask("{\"id\":25,\"cmd\":\"grab\",\"args\":{\"x\":0,\"y\":0,\"w\":3}}");
        Assert.False(e.GetProperty("ok").GetBoolean());
    }
}

public class HotkeyTests {
    /// <summary>
    /// Two hotkeys: "cap" on Ctrl+Alt+K and "none" on F13, which the first test expects to fail to
    /// register.
    /// </summary>
    const string List = "{\"id\":6,\"cmd\":\"hotkeys\",\"args\":{\"list\":[{\"id\":\"cap\",\"key\":\"k\",\"ctrl\":true,\"alt\":true},{\"id\":\"none\",\"key\":\"F13\"}]}}";

    [Fact]
    public void RegistersAndReportsPresses() {
        using Helper h = new Helper();
        JsonElement d = h.Ask(List).GetProperty("data");
        // The raw JSON keeps the ids in list order, each mapped to whether its registration
        // succeeded.
        Assert.Equal("{\"cap\":true,\"none\":false}", d.GetRawText());
        Process.Start("xdotool", "key ctrl+alt+k").WaitForExit();
        Assert.Equal("{\"event\":\"hotkey\",\"id\":\"cap\"}", h.Line());

        // Another process cannot take a combination that this one holds.
        using Helper other = new Helper();
        // The second program's attempt at Ctrl+Alt+K is refused while the first one holds it.
        Assert.False(other.Ask(List).GetProperty("data").GetProperty("cap").GetBoolean());

        // A new list replaces the old one; "!" needs Shift, which the program adds to ctrl.
        h.Ask("{\"id\":7,\"cmd\":\"hotkeys\",\"args\":{\"list\":[{\"id\":\"bang\",\"key\":\"!\",\"ctrl\":true}]}}");
        // Ctrl+Alt+K is pressed again before Ctrl+!, and the next line is the bang event, so the
        // replaced "cap" binding no longer fires.
        Process.Start("xdotool", "key ctrl+alt+k ctrl+exclam").WaitForExit();
        Assert.Equal("{\"event\":\"hotkey\",\"id\":\"bang\"}", h.Line());
    }
}

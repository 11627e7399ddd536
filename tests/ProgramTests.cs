using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests {
    [Fact]
    public void StartsReadyAndAnswersMistakes() {
        using Helper h = new Helper();
        Assert.Equal("{\"id\":0,\"ok\":true,\"data\":\"ready\"}", h.Ready);
        JsonElement e = h.Ask("not json");
        Assert.False(e.GetProperty("ok").GetBoolean());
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
        Assert.Contains("en", d.GetProperty("langs").EnumerateArray().Select(l => l.GetString()));
        Assert.Equal(32767, d.GetProperty("max").GetInt32());
    }

    [Fact]
    public void Ocr() {
        using Helper h = new Helper();
        string path = JsonSerializer.Serialize(Path.Combine(Helper.Root, "tests/words.png"));
        JsonElement lines = h.Ask("{\"id\":2,\"cmd\":\"ocr\",\"args\":{\"path\":" + path + "}}").GetProperty("data").GetProperty("lines");
        Assert.Equal(1, lines.GetArrayLength());
        Assert.Equal("Quiet rivers flow", lines[0].GetProperty("text").GetString());
        JsonElement[] words = lines[0].GetProperty("words").EnumerateArray().ToArray();
        Assert.Equal(new[] { "Quiet", "rivers", "flow" }, words.Select(w => w.GetProperty("t").GetString()));
        // The image is 520 x 120.
        foreach (JsonElement w in words) {
            int x = w.GetProperty("x").GetInt32(), y = w.GetProperty("y").GetInt32();
            Assert.InRange(x, 0, 520 - w.GetProperty("w").GetInt32());
            Assert.InRange(y, 0, 120 - w.GetProperty("h").GetInt32());
        }

        JsonElement e = h.Ask("{\"id\":3,\"cmd\":\"ocr\",\"args\":{\"path\":\"/nowhere/none.png\"}}");
        Assert.False(e.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void TrimCountsOnlyProcessesThatExist() {
        using Helper h = new Helper();
        JsonElement e = h.Ask("{\"id\":4,\"cmd\":\"trim\",\"args\":{\"pids\":[" + Environment.ProcessId + "," + int.MaxValue + "]}}");
        Assert.Equal(1, e.GetProperty("data").GetInt32());
    }
}

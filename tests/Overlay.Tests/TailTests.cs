/*
 * Tests Tail.Read, which should return only text appended to a log since its previous call and
 * only up to the last complete line. A partial line or a UTF-8 character split across writes is
 * held back for the next call. When the file shrinks, reading should start over. A true second
 * argument records the current end without returning what is already there.
 */
using System.IO;
using System.Text;
using Xunit;

public class TailTests : Isolated
{
    readonly string log = Path.Combine(NewDir(), "chat.txt");

    void Append(string text) { File.AppendAllText(log, text); }

    [Fact]
    public void ReturnsCompleteLinesOnly()
    {
        var tail = new Tail();
        Append("[10:00] Ann: hel");
        Assert.Equal("", tail.Read(log, false));
        Append("lo\n[10:01] Bob: hi\n[10:02] Ann");
        Assert.Equal("[10:00] Ann: hello\n[10:01] Bob: hi\n", tail.Read(log, false));
        Append(": bye\n");
        Assert.Equal("[10:02] Ann: bye\n", tail.Read(log, false));
    }

    [Fact]
    public void KeepsUtf8CharacterSplitAcrossReads()
    {
        var tail = new Tail();
        byte[] bytes = Encoding.UTF8.GetBytes("日本\n");
        // The first four bytes are the first three-byte character plus one byte of the second, so
        // nothing complete can be returned yet.
        using (var fs = new FileStream(log, FileMode.Append)) fs.Write(bytes, 0, 4);
        Assert.Equal("", tail.Read(log, false));
        using (var fs = new FileStream(log, FileMode.Append)) fs.Write(bytes, 4, bytes.Length - 4);
        Assert.Equal("日本\n", tail.Read(log, false));
    }

    [Fact]
    public void StartsAgainAfterTruncation()
    {
        var tail = new Tail();
        Append("an old line\npartial");
        Assert.Equal("an old line\n", tail.Read(log, false));
        // The rewritten file is shorter than the position already read. The next read should
        // therefore start from the beginning, and the held-back "partial" is expected to be
        // dropped.
        File.WriteAllText(log, "new\n");
        Assert.Equal("new\n", tail.Read(log, false));
    }

    [Fact]
    public void BaselineSkipsHistory()
    {
        var tail = new Tail();
        Append("history\n");
        Assert.Equal("", tail.Read(log, true));
        Append("now\n");
        Assert.Equal("now\n", tail.Read(log, false));
    }
}

using System;
using System.IO;
using System.Text;

public class Tail
{
    public long Position;
    // Persist the UTF-8 decoder across polls. Viewer transcripts can flush from their writer thread,
    // and chunk boundaries may split valid multi-byte characters; stateless decoding renders U+FFFD.
    public Decoder Decoder = Encoding.UTF8.GetDecoder();
    // Text after the last newline, held back until its line is complete.
    public string Pending = "";
    // Track the last COMPLETE line, not raw bytes. SL's viewer and several loggers write/flush in
    // chunks, so a poll can land between a timestamp and its message, or between a message and its
    // summary row. Byte-only tracking shows such torn fragments as separate chat lines.
    public string Read(string path, bool baseline)
    {
        // The viewer must be able to keep appending to the file, or delete and replace it, while
        // this handle is open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // The baseline skips existing history by jumping to the current end without returning
            // text.
            if (baseline) { Position = fs.Length; return ""; }
            // A file shorter than the saved offset was truncated or replaced, so reading restarts
            // from the beginning with no carried-over partial text.
            if (fs.Length < Position) { Position = 0; Pending = ""; Decoder = Encoding.UTF8.GetDecoder(); }
            fs.Position = Position;
            // Reads at most 262144 bytes per call. Position advances only by what was read, so any
            // remainder is picked up on later calls.
            int max = (int)Math.Min(fs.Length - Position, 1 << 18);
            byte[] b = new byte[max];
            int n = fs.Read(b, 0, max);
            Position += n;
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(n)];
            // flush false keeps a trailing incomplete UTF-8 sequence in the decoder for the next
            // call.
            int charCount = Decoder.GetChars(b, 0, n, chars, 0, false);
            Pending += new string(chars, 0, charCount);
            int end = Pending.LastIndexOf('\n');
            if (end < 0) return "";
            string complete = Pending.Substring(0, end + 1);
            Pending = Pending.Substring(end + 1);
            return complete;
        }
    }
}

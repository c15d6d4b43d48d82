/*
 * Turns one raw transcript line into a ChatLine. It reads the bracketed timestamp, taking a
 * missing date from a trailing yyyy-MM-dd in the file name or from today. It then uses the Overlay
 * helpers to classify the row by the file it came from. Nearby rows with an IM: prefix are
 * reclassified as IM, Group or Multi. Payment lines, lines with no "name:" speaker, and lines
 * spoken by "Second Life" become notices, and their text goes through ReadableNotice.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

public class ChatLine
{
    /// <summary>
    /// Type is the final display category, while SourceType keeps the kind before the notice and
    /// group-chat refinement; RawContent is null except for notices.
    /// </summary>
    public string Stamp, Body, Sender, Content, RawContent, Type, SourceType, Conversation, ConversationKey;
    // Viewer logs keep literal SLURL/avatar-action markers. Strip those mechanical wrappers only when
    // a readable display value exists.
    internal static string ReadableNotice(string text)
    {
        text = Regex.Replace(text, "</?nolink>", "", RegexOptions.IgnoreCase);
        // A bracketed "[url label]" link collapses to its label alone.
        text = Regex.Replace(text, @"\[(?<url>(?:secondlife://|https?://)[^\s\]]+)\s+(?<label>[^\]]+)\]", m => m.Groups["label"].Value);
        text = Regex.Replace(text, @"secondlife:///app/agent/(?<id>[0-9a-f-]{36})/(?:inspect|about|username|completename|displayname)", m => AvatarNames.Resolve(m.Groups["id"].Value), RegexOptions.IgnoreCase);
        // A map URL such as .../secondlife/My%20Region/128/64/22 becomes "My Region (128, 64,
        // 22)".
        text = Regex.Replace(text, @"https?://(?:maps\.secondlife\.com|slurl\.com)/secondlife/(?<region>[^\s/]+)/(?<x>\d+)/(?<y>\d+)/(?<z>\d+)", m => Uri.UnescapeDataString(m.Groups["region"].Value) + " (" + m.Groups["x"].Value + ", " + m.Groups["y"].Value + ", " + m.Groups["z"].Value + ")", RegexOptions.IgnoreCase);
        return text;
    }
    public static ChatLine Parse(string text, string file)
    {
        // Accepts an optional date, 12- or 24-hour time and optional seconds, e.g. "[14:05]
        // Sender: hi".
        var entry = Regex.Match(text, @"^\[(?<time>(?:\d{4}/\d{1,2}/\d{1,2}\s+)?\d{1,2}:\d{2}(?::\d{2})?(?:\s+[AaPp][Mm])?)\]\s*(?<body>.*)$");
        // Without a timestamp the whole line, minus a trailing CR, is the body.
        string body = text.TrimEnd('\r');
        DateTime stamp;
        if (entry.Success)
        {
            string time = entry.Groups["time"].Value;
            body = entry.Groups["body"].Value.TrimEnd('\r');
            if (time.IndexOf('/') < 0)
            {
                Match date = Regex.Match(Path.GetFileNameWithoutExtension(file), @"(\d{4})-(\d{2})-(\d{2})$");
                string datePrefix = date.Success ? date.Groups[1].Value + "/" + date.Groups[2].Value + "/" + date.Groups[3].Value
                                                  : DateTime.Now.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                time = datePrefix + " " + time;
            }
            string[] formats = { "yyyy/M/d H:mm", "yyyy/M/d H:mm:ss", "yyyy/M/d h:mm tt", "yyyy/M/d h:mm:ss tt" };
            // A time that fails every format is stamped with the current time instead.
            if (!DateTime.TryParseExact(time, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out stamp)) stamp = DateTime.Now;
        }
        else stamp = DateTime.Now;
        // Drops the outer brackets of "[Second Life: ...]" so the speaker match later sees "Second
        // Life" as the name.
        if (body.StartsWith("[Second Life:", StringComparison.OrdinalIgnoreCase) && body.EndsWith("]")) body = body.Substring(1, body.Length - 2);
        // Rows in the Nearby transcript may carry an explicit IM: prefix, optionally followed by [Group].
        string kind = Overlay.Classify(file), conversation = Overlay.TranscriptName(file);
        bool explicitIM = false;
        // "%3A" accepts a URL-encoded colon after IM.
        var imPrefix = Regex.Match(body, @"^IM(?::|%3A)\s+", RegexOptions.IgnoreCase);
        if (kind == "Nearby Chat" && imPrefix.Success)
        {
            explicitIM = true;
            kind = "IM";
            body = body.Substring(imPrefix.Length);
            var groupPrefix = Regex.Match(body, @"^\[(?<group>[^\]]+)\]\s*");
            if (groupPrefix.Success)
            {
                conversation = groupPrefix.Groups["group"].Value;
                kind = Overlay.IsMultiName(conversation) ? "Multi" : "Group";
                body = body.Substring(groupPrefix.Length);
            }
        }
        // Peer is the body without a "Second Life:" prefix or brackets, used only to detect and
        // show payments.
        var peer = Regex.Replace(body, @"^Second Life:\s*", "", RegexOptions.IgnoreCase);
        if (peer.StartsWith("[") && peer.EndsWith("]")) peer = peer.Substring(1, peer.Length - 2);
        // "Sender: X paid you L$5" fails the second clause because its colon comes before the
        // amount, but "You paid X L$10: note" passes.
        bool paymentNotice = Regex.IsMatch(peer, @"^(?:You paid .+|.+ paid you) L\$[\d,]+(?: for .+|:\s*.*)?\.?$", RegexOptions.IgnoreCase)
            && (!Regex.IsMatch(peer, @"^[^:\r\n]+:\s+") || Regex.IsMatch(peer, @"^[^:\r\n]*L\$[\d,]+:\s*"));
        // Singleline lets the content span embedded line breaks.
        var speaker = Regex.Match(body, @"^(?<name>[^:\r\n]+):\s*(?<content>.*)$", RegexOptions.Singleline);
        string sourceType = kind;
        // A group notice is recognised either in the content after the sender or at the start of the line.
        bool groupNotice = kind == "Group" && Regex.IsMatch(speaker.Success ? speaker.Groups["content"].Value : body, @"^Group Notice Sent by:\s*", RegexOptions.IgnoreCase);
        // Also catches a notice line that has no sender before it.
        if (kind == "Group" && Regex.IsMatch(body, @"^Group Notice Sent by:\s*", RegexOptions.IgnoreCase)) groupNotice = true;
        bool isNotice = (paymentNotice || !speaker.Success) || speaker.Groups["name"].Value.Equals("Second Life", StringComparison.OrdinalIgnoreCase);
        if (groupNotice) kind = "Group Notice";
        else if (isNotice) kind = "Notice"; else if (kind == "Group") kind = "Group Chat";
        // A Nearby row marked IM with no group prefix is named after the speaker's account, or
        // left empty if there is no speaker.
        if (explicitIM && sourceType == "IM") conversation = speaker.Success ? Overlay.AccountName(speaker.Groups["name"].Value) : "";
        return new ChatLine {
            Conversation = conversation,
            ConversationKey = Overlay.ConversationKey(conversation, sourceType),
            Stamp = stamp.ToString("yyyy.MM.dd HH:mm tt", CultureInfo.InvariantCulture), Body = body,
            Type = kind,
            SourceType = sourceType,
            Sender = isNotice || !speaker.Success ? "" : Regex.Replace(speaker.Groups["name"].Value, "%3A", ":", RegexOptions.IgnoreCase),
            RawContent = isNotice ? (paymentNotice ? peer : (speaker.Success ? speaker.Groups["content"].Value : body)) : null,
            Content = isNotice ? ReadableNotice(paymentNotice ? peer : (speaker.Success ? speaker.Groups["content"].Value : body)) : speaker.Groups["content"].Value
        };
    }
}

/*
 * Converts note content between Quill delta ops and Markdown or plain text; the class keeps no
 * state of its own beyond its read-only regexes. ConvertDelta parses with TryParseDelta, then
 * either joins the text inserts or runs DeltaToMarkdown. DeltaToMarkdown groups ops into lines
 * with Lines, writes each line's block prefix, and renders inline text through Inline, Emphasis,
 * Escape and CodeSpan. MarkdownToDelta goes the other way: it classifies each line with the
 * regexes, and ParseInline recurses into links and emphasis. Add joins neighbouring inserts as
 * they are produced. MergeDeltas appends ops to a stored document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Converts note content between Quill delta JSON ({"ops":[...]} or a bare ops array), a Markdown
/// subset (headings, bullet/ordered/check lists, bold, italic, strike, links, quotes, inline code,
/// code blocks) and plain text. Each Quill line is one Markdown line.
/// </summary>
internal static class DeltaMarkdownConverter
{
    /// <summary>
    /// Optional indentation, three backticks and an optional language of word characters, '+', '#',
    /// '.' or '-'; "```c#" gives group 1 "c#", a bare fence gives an empty group.
    /// </summary>
    private static readonly Regex FenceLine = new Regex(@"^\s*```\s*([\w+#.-]*)\s*$");
    /// <summary>
    /// One to six hashes, then whitespace and text or the end of the line, so "#x" and seven hashes
    /// stay paragraphs; group 2 is empty for a bare "#".
    /// </summary>
    private static readonly Regex HeadingLine = new Regex(@"^(#{1,6})(?:[ \t]+(.*))?$");
    /// <summary>
    /// Only a '&gt;' in the first column counts, and a single following space or tab is dropped.
    /// </summary>
    private static readonly Regex QuoteLine = new Regex(@"^>[ \t]?(.*)$");
    /// <summary>
    /// Must be tried before BulletLine, which would also match "- [x] a" and keep the box as text.
    /// </summary>
    private static readonly Regex TaskLine = new Regex(@"^([ \t]*)[-*+][ \t]+\[([ xX])\][ \t]+(.*)$");
    private static readonly Regex BulletLine = new Regex(@"^([ \t]*)[-*+][ \t]+(.*)$");
    /// <summary>
    /// The number itself is discarded; DeltaToMarkdown renumbers the items when writing.
    /// </summary>
    private static readonly Regex OrderedLine = new Regex(@"^([ \t]*)\d+[.)][ \t]+(.*)$");
    // A paragraph starting like one of the block forms above gets its marker escaped.
    private static readonly Regex BlockStart = new Regex(@"^(?:(?<c>#)#{0,5}(?:[ \t]|$)|(?<c>>)|[ \t]*(?<c>[-+])[ \t]|[ \t]*\d+(?<c>[.)])[ \t])");

    /// <summary>
    /// A format of "delta" returns the input unchanged, "text" gives plain text, and any other
    /// value, null included, gives Markdown; the comparisons ignore case.
    /// </summary>
    public static string ConvertDelta(string delta, string format)
    {
        if (string.Equals(format, "delta", StringComparison.OrdinalIgnoreCase)) return delta ?? string.Empty;

        // Content that is not delta JSON is returned as it is.
        var ops = TryParseDelta(delta);
        if (ops == null) return delta ?? string.Empty;

        return string.Equals(format, "text", StringComparison.OrdinalIgnoreCase) ? DeltaToPlainText(ops) : DeltaToMarkdown(ops);
    }

    /// <summary>The ops of a Quill document, or null when the text is not one.</summary>
    public static JArray TryParseDelta(string json)
    {
        // Null or blank input yields null, so ConvertDelta and MeasureTextLength treat it as raw
        // text.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var token = JToken.Parse(json);
            // Accepts {"ops":[...]} or a bare array; an object whose "ops" is missing or is not an
            // array yields null.
            var ops = token is JObject obj ? obj["ops"] as JArray : token as JArray;
            // Every op must be an object with an insert, so a change set with retain or delete ops
            // is rejected; an empty array passes and is an empty document.
            return ops != null && ops.All(op => op is JObject o && o["insert"] != null) ? ops : null;
        }
        catch (JsonException)
        {
            // JToken.Parse reports malformed JSON through JsonException subclasses, so bad input
            // becomes null rather than an exception.
            return null;
        }
    }

    /// <summary>The text inserts joined, without the newline that ends every Quill document.</summary>
    public static string DeltaToPlainText(JArray ops)
    {
        // Embeds such as images add nothing: "Hi ", an image, then "there\n" give "Hi there".
        var text = string.Concat(ops.Select(op => op["insert"]).Where(i => i.Type == JTokenType.String).Select(i => (string)i));
        // Only one trailing newline goes, so "a\n\n" becomes "a\n".
        return text.EndsWith("\n") ? text.Substring(0, text.Length - 1) : text;
    }

    /// <summary>
    /// A character count of the visible text, e.g. {"ops":[{"insert":"abc\n"}]} gives 3; non-delta
    /// input is counted as it stands.
    /// </summary>
    public static int MeasureTextLength(string delta)
    {
        var ops = TryParseDelta(delta);
        return ops == null ? (delta ?? string.Empty).Length : DeltaToPlainText(ops).Length;
    }

    public static JArray PlainTextToDelta(string text)
    {
        var ops = new JArray();
        // Empty text gives no ops at all, not a lone newline.
        if (string.IsNullOrEmpty(text)) return ops;
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Line endings are normalised to "\n" and one is appended if missing, since a Quill
        // document ends with a newline.
        ops.Add(new JObject { ["insert"] = text.EndsWith("\n") ? text : text + "\n" });
        return ops;
    }

    /// <summary>
    /// Appends <paramref name="addition"/> after the existing document, leaving its ops as they are.
    /// An empty document is replaced; content that is not delta JSON is kept as plain text.
    /// </summary>
    public static string MergeDeltas(string current, JArray addition)
    {
        // Null or non-delta content becomes a one-insert plain-text document; null gives an empty
        // array.
        var ops = TryParseDelta(current) ?? PlainTextToDelta(current);
        var merged = new JArray();
        // Content made only of newlines, or no ops at all, is dropped so the addition replaces it;
        // any embed counts as content.
        if (!ops.All(op => op["insert"].Type == JTokenType.String && ((string)op["insert"]).Trim('\n').Length == 0))
        {
            foreach (var op in ops) merged.Add(op.DeepClone());
            var last = merged.Last["insert"];
            // The existing text is closed with a newline so the addition starts on a line of its
            // own.
            if (last.Type != JTokenType.String || !((string)last).EndsWith("\n")) merged.Add(new JObject { ["insert"] = "\n" });
        }
        foreach (var op in addition) merged.Add(op.DeepClone());
        return SerializeDelta(merged);
    }

    /// <summary>
    /// Always written in the object form, compact, even when the input was a bare array.
    /// </summary>
    public static string SerializeDelta(JArray ops) => new JObject { ["ops"] = ops }.ToString(Formatting.None);

    // ------------------------------------------------------------------
    // Markdown to delta
    // ------------------------------------------------------------------

    public static JArray MarkdownToDelta(string markdown)
    {
        var ops = new JArray();
        // Empty Markdown gives no ops, unlike PlainTextToDelta, which at least ends text with a
        // newline.
        if (string.IsNullOrEmpty(markdown)) return ops;

        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        // Drops the empty piece after a final newline, so "a\n" is one line; "\n" still yields one
        // empty paragraph.
        if (lines.Count > 1 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);

        // The language of the open code block, or null outside one.
        string fence = null;
        foreach (var line in lines)
        {
            Match m;
            if (fence != null)
            {
                // Inside a block only a bare fence closes it, so "```js" is kept as code; an
                // unclosed fence turns every remaining line into code.
                if (FenceLine.IsMatch(line) && FenceLine.Match(line).Groups[1].Length == 0) { fence = null; continue; }
                // Code lines skip inline parsing; an empty code line adds only its newline, which
                // Add joins to the previous code newline.
                Add(ops, line, null);
                Add(ops, "\n", new JObject { ["code-block"] = fence });
            }
            else if ((m = FenceLine.Match(line)).Success)
            {
                // A fence without a language gets "plain", which DeltaToMarkdown writes back as a
                // bare fence.
                fence = m.Groups[1].Length > 0 ? m.Groups[1].Value : "plain";
            }
            else if ((m = HeadingLine.Match(line)).Success)
            {
                // The level is the count of hashes.
                Line(ops, m.Groups[2].Value, new JObject { ["header"] = m.Groups[1].Length });
            }
            else if ((m = QuoteLine.Match(line)).Success)
            {
                Line(ops, m.Groups[1].Value, new JObject { ["blockquote"] = true });
            }
            else if ((m = TaskLine.Match(line)).Success)
            {
                // A space in the box is unchecked; "x" or "X" is checked.
                Line(ops, m.Groups[3].Value, ListAttributes(m.Groups[2].Value == " " ? "unchecked" : "checked", m.Groups[1].Value));
            }
            else if ((m = BulletLine.Match(line)).Success)
            {
                Line(ops, m.Groups[2].Value, ListAttributes("bullet", m.Groups[1].Value));
            }
            else if ((m = OrderedLine.Match(line)).Success)
            {
                Line(ops, m.Groups[2].Value, ListAttributes("ordered", m.Groups[1].Value));
            }
            else
            {
                Line(ops, line, null);
            }
        }
        return ops;
    }

    /// <summary>
    /// Odd widths round down: three spaces give indent 1, "\t  " gives 2; level 0 stores no indent
    /// key.
    /// </summary>
    private static JObject ListAttributes(string kind, string leading)
    {
        // Two spaces (or a tab) per nesting level.
        var indent = leading.Replace("\t", "  ").Length / 2;
        var attributes = new JObject { ["list"] = kind };
        if (indent > 0) attributes["indent"] = indent;
        return attributes;
    }

    /// <summary>
    /// Quill keeps block formats on the newline that ends a line, so the inline ops come first and
    /// the attributes go on the "\n".
    /// </summary>
    private static void Line(JArray ops, string text, JObject blockAttributes)
    {
        ParseInline(text, null, ops);
        Add(ops, "\n", blockAttributes);
    }

    // Appends an insert, joining it to the previous one when both are text with the same attributes.
    private static void Add(JArray ops, JToken insert, JObject attributes)
    {
        // Empty text inserts are never stored.
        if (insert.Type == JTokenType.String && ((string)insert).Length == 0) return;
        // An empty attribute object is treated as none, so {} and null compare equal when joining.
        if (attributes != null && !attributes.HasValues) attributes = null;
        // Only text joins text: "a" then "b", both bold, become one "ab" op; embeds always stay
        // separate.
        if (ops.Last is JObject last && insert.Type == JTokenType.String && last["insert"].Type == JTokenType.String
            && JToken.DeepEquals(last["attributes"], attributes))
        {
            last["insert"] = (string)last["insert"] + (string)insert;
            return;
        }
        var op = new JObject { ["insert"] = insert };
        if (attributes != null) op["attributes"] = attributes;
        ops.Add(op);
    }

    /// <summary>
    /// Copies rather than mutating, since a caller's attributes are shared by its sibling calls;
    /// nested calls accumulate, e.g. {link, bold}.
    /// </summary>
    private static JObject With(JObject attributes, string name, JToken value)
    {
        var result = attributes == null ? new JObject() : (JObject)attributes.DeepClone();
        result[name] = value;
        return result;
    }

    /// <summary>
    /// Plain characters collect in text; each construct first flushes them, then emits its own ops,
    /// recursing for link labels and emphasis contents with the added attribute.
    /// </summary>
    private static void ParseInline(string s, JObject attributes, JArray ops)
    {
        var text = new StringBuilder();
        void Flush()
        {
            Add(ops, text.ToString(), attributes);
            text.Clear();
        }

        for (var i = 0; i < s.Length;)
        {
            var c = s[i];
            // Only punctuation or symbols can be escaped: "\*" gives "*", while "\a" and a final
            // backslash stay literal.
            if (c == '\\' && i + 1 < s.Length && (char.IsPunctuation(s[i + 1]) || char.IsSymbol(s[i + 1])))
            {
                text.Append(s[i + 1]);
                i += 2;
                continue;
            }
            if (c == '`')
            {
                // A backtick run opens a span that closes only at a run of the same length; with
                // none, the run is copied as text.
                var run = Run(s, i, '`');
                var close = FindCodeEnd(s, i + run, run);
                if (close < 0)
                {
                    text.Append(s, i, run);
                    i += run;
                    continue;
                }
                var code = s.Substring(i + run, close - i - run);
                // One space is stripped from each end when both are present and the content is not
                // all spaces: "`` `x` ``" gives "`x`".
                if (code.Length > 1 && code[0] == ' ' && code[code.Length - 1] == ' ' && code.Trim().Length > 0) code = code.Substring(1, code.Length - 2);
                Flush();
                Add(ops, code, With(attributes, "code", true));
                i = close + run;
                continue;
            }
            // The image label is discarded and the address becomes an image embed; TryLink is
            // started at the '['.
            if (c == '!' && i + 1 < s.Length && s[i + 1] == '[' && TryLink(s, i + 1, out _, out var src, out var imageEnd))
            {
                Flush();
                Add(ops, new JObject { ["image"] = src }, null);
                i = imageEnd;
                continue;
            }
            if (c == '[' && TryLink(s, i, out var label, out var url, out var linkEnd))
            {
                Flush();
                // The label is parsed again so formatting inside link text keeps the link
                // attribute too.
                ParseInline(label, With(attributes, "link", url), ops);
                i = linkEnd;
                continue;
            }
            var handled = false;
            // Double markers are tried first, so "**" is bold rather than two italics.
            foreach (var (marker, name) in new[] { ("**", "bold"), ("__", "bold"), ("~~", "strike"), ("*", "italic"), ("_", "italic") })
            {
                var close = FindEmphasisEnd(s, i, marker);
                if (close < 0) continue;
                Flush();
                // The inner text is parsed recursively, so "***x***" yields italic "x" inside
                // bold.
                ParseInline(s.Substring(i + marker.Length, close - i - marker.Length), With(attributes, name, true), ops);
                i = close + marker.Length;
                handled = true;
                break;
            }
            if (handled) continue;
            text.Append(c);
            i++;
        }
        Flush();
    }

    /// <summary>
    /// Counts equal characters starting at i; 0 when s[i] differs.
    /// </summary>
    private static int Run(string s, int i, char c)
    {
        var n = 0;
        while (i + n < s.Length && s[i + n] == c) n++;
        return n;
    }

    /// <summary>
    /// Runs of another length are skipped whole: in "`a``b`" from index 1, the "``" is passed over
    /// and 5 is returned.
    /// </summary>
    private static int FindCodeEnd(string s, int from, int run)
    {
        for (var k = from; k < s.Length;)
        {
            var n = Run(s, k, '`');
            if (n == run) return k;
            k += Math.Max(n, 1);
        }
        return -1;
    }

    /// <summary>
    /// Where the emphasis opened by <paramref name="marker"/> at <paramref name="i"/> closes, or -1.
    /// A closing run longer than the marker closes at its end, so "***x***" is bold around italic.
    /// </summary>
    private static int FindEmphasisEnd(string s, int i, string marker)
    {
        var c = marker[0];
        var length = marker.Length;
        // The marker must actually start at i, since ParseInline tries every marker at every
        // position.
        if (string.CompareOrdinal(s, i, marker, 0, length) != 0) return -1;
        var start = i + length;
        // An opener followed by whitespace or the end of the text is not emphasis.
        if (start >= s.Length || char.IsWhiteSpace(s[start])) return -1;
        // Underscores inside a word are not emphasis.
        if (c == '_' && i > 0 && char.IsLetterOrDigit(s[i - 1])) return -1;

        // Starts one past the opener, so the emphasised text has at least one character.
        for (var k = start + 1; k < s.Length;)
        {
            // An escaped character cannot close the emphasis.
            if (s[k] == '\\') { k += 2; continue; }
            // A code span is skipped whole so a marker inside it cannot close the emphasis.
            if (s[k] == '`')
            {
                var n = Run(s, k, '`');
                var end = FindCodeEnd(s, k + n, n);
                k = end < 0 ? k + n : end + n;
                continue;
            }
            if (s[k] != c) { k++; continue; }

            var run = Run(s, k, c);
            // A single marker never closes on a run of exactly two, which belongs to bold;
            // otherwise the closer sits at the run's end minus the marker length.
            var close = length == 1 && run == 2 ? -1 : k + run - length;
            // Also skipped: shorter runs, runs after whitespace, and an underscore closer followed
            // by a letter or digit.
            if (run < length || close < 0 || char.IsWhiteSpace(s[k - 1]) || c == '_' && close + length < s.Length && char.IsLetterOrDigit(s[close + length]))
            {
                k += run;
                continue;
            }
            return close;
        }
        return -1;
    }

    /// <summary>
    /// i points at the '['; brackets nest and escapes are skipped while finding the matching ']',
    /// which must be followed at once by '('.
    /// </summary>
    private static bool TryLink(string s, int i, out string label, out string url, out int end)
    {
        label = url = null;
        end = -1;
        var depth = 0;
        var k = i;
        for (; k < s.Length; k++)
        {
            if (s[k] == '\\') { k++; continue; }
            if (s[k] == '[') depth++;
            else if (s[k] == ']' && --depth == 0) break;
        }
        // With no matching ']', k ends at the text length and this check fails.
        if (k + 1 >= s.Length || s[k + 1] != '(') return false;

        var open = k + 1;
        depth = 0;
        var j = open;
        // Parentheses nest, so an address such as "a(b)c" is read whole.
        for (; j < s.Length; j++)
        {
            if (s[j] == '(') depth++;
            else if (s[j] == ')' && --depth == 0) break;
        }
        if (j >= s.Length) return false;

        label = s.Substring(i + 1, k - i - 1);
        url = s.Substring(open + 1, j - open - 1).Trim();
        // A title after the address ([a](url "title")) is dropped.
        var space = url.IndexOfAny(new[] { ' ', '\t' });
        if (space > 0) url = url.Substring(0, space);
        if (url.StartsWith("<") && url.EndsWith(">")) url = url.Substring(1, url.Length - 2);
        // end is the index just after the closing ')', where ParseInline resumes.
        end = j + 1;
        return true;
    }

    // ------------------------------------------------------------------
    // Delta to Markdown
    // ------------------------------------------------------------------

    private static List<(List<(JToken Insert, JObject Attributes)> Segments, JObject Attributes)> Lines(JArray ops)
    {
        // Each entry pairs a line's segments with the attributes of the newline op that ends it,
        // where Quill keeps block formats.
        var lines = new List<(List<(JToken, JObject)>, JObject)>();
        var current = new List<(JToken, JObject)>();
        foreach (var op in ops)
        {
            var insert = op["insert"];
            var attributes = op["attributes"] as JObject;
            // Embeds stay in the current line.
            if (insert.Type != JTokenType.String)
            {
                current.Add((insert, attributes));
                continue;
            }
            // "a\nb" closes a line holding "a" with this op's attributes and starts the next with
            // "b".
            var parts = ((string)insert).Split('\n');
            for (var p = 0; p < parts.Length; p++)
            {
                if (parts[p].Length > 0) current.Add((parts[p], attributes));
                if (p == parts.Length - 1) continue;
                lines.Add((current, attributes));
                current = new List<(JToken, JObject)>();
            }
        }
        // Text after the last newline becomes a line without block attributes; a final newline
        // adds no empty line.
        if (current.Count > 0) lines.Add((current, null));
        return lines;
    }

    /// <summary>
    /// Null, JSON null and false count as unset; true, strings and numbers, 0 included, count as
    /// set.
    /// </summary>
    private static bool IsSet(JToken value) =>
        value != null && value.Type != JTokenType.Null && !(value.Type == JTokenType.Boolean && !(bool)value);

    private static string DeltaToMarkdown(JArray ops)
    {
        var sb = new StringBuilder();
        // The last number written for each indent level.
        var numbers = new Dictionary<int, int>();
        var inFence = false;
        foreach (var (segments, attributes) in Lines(ops))
        {
            var codeBlock = attributes?["code-block"];
            // Consecutive code lines share one fence whose language comes from the first line;
            // embeds in code are dropped.
            if (IsSet(codeBlock))
            {
                if (!inFence)
                {
                    var language = codeBlock.Type == JTokenType.String && (string)codeBlock != "plain" ? (string)codeBlock : string.Empty;
                    sb.Append("```").Append(language).Append('\n');
                    inFence = true;
                }
                sb.Append(string.Concat(segments.Where(x => x.Insert.Type == JTokenType.String).Select(x => (string)x.Insert))).Append('\n');
                continue;
            }
            // The first line that is not code closes the open fence.
            if (inFence)
            {
                sb.Append("```\n");
                inFence = false;
            }

            var list = attributes?["list"]?.Type == JTokenType.String ? (string)attributes["list"] : null;
            var indent = attributes?["indent"]?.Type == JTokenType.Integer ? (int)attributes["indent"] : 0;
            // Numbering restarts after anything that is not an ordered item at the same or a deeper level.
            foreach (var level in numbers.Keys.Where(l => l > indent || l == indent && list != "ordered" || list == null).ToList()) numbers.Remove(level);

            var text = Inline(segments);
            var header = attributes?["header"]?.Type == JTokenType.Integer ? (int)attributes["header"] : 0;
            if (header > 0)
            {
                // Levels above 6 are written as 6.
                sb.Append('#', Math.Min(header, 6)).Append(' ');
            }
            else if (list != null)
            {
                // Two spaces per level, the width ListAttributes reads back as one level.
                sb.Append(' ', indent * 2);
                if (list == "ordered")
                {
                    numbers[indent] = numbers.TryGetValue(indent, out var n) ? n + 1 : 1;
                    // Numbers are counted: ordered items at level 0 with a nested bullet between
                    // them still read 1., 2., 3.
                    sb.Append(numbers[indent]).Append(". ");
                }
                else
                {
                    sb.Append(list == "checked" ? "- [x] " : list == "unchecked" ? "- [ ] " : "- ");
                }
            }
            else if (IsSet(attributes?["blockquote"]))
            {
                sb.Append("> ");
            }
            else
            {
                var m = BlockStart.Match(text);
                // "1. x" becomes "1\. x" and "# x" becomes "\# x", so re-parsing yields a
                // paragraph again and ParseInline removes the backslash.
                if (m.Success) text = text.Insert(m.Groups["c"].Index, "\\");
            }
            sb.Append(text).Append('\n');
        }
        // A document ending in code still gets its closing fence.
        if (inFence) sb.Append("```\n");
        // The newline after the last line is dropped.
        return sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : string.Empty;
    }

    // Consecutive segments with the same link share one [..](..).
    private static string Inline(List<(JToken Insert, JObject Attributes)> segments)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < segments.Count;)
        {
            var link = LinkOf(segments[i]);
            var j = i;
            while (j < segments.Count && LinkOf(segments[j]) == link) j++;
            var run = Emphasis(segments.GetRange(i, j - i));
            // Spaces and parentheses are percent-encoded so TryLink neither cuts the address at a
            // space nor misreads its parentheses: "a (b)" becomes "a%20%28b%29".
            sb.Append(link == null ? run : "[" + run + "](" + link.Replace(" ", "%20").Replace("(", "%28").Replace(")", "%29") + ")");
            i = j;
        }
        return sb.ToString();
    }

    private static string LinkOf((JToken Insert, JObject Attributes) segment) =>
        segment.Insert.Type == JTokenType.String && segment.Attributes?["link"]?.Type == JTokenType.String ? (string)segment.Attributes["link"] : null;

    /// <summary>
    /// Bold, italic and strike markers kept open across segments that share them, so "**a _b_**"
    /// rather than touching runs of markers. Spaces stay outside the markers.
    /// </summary>
    private static string Emphasis(List<(JToken Insert, JObject Attributes)> segments)
    {
        var sb = new StringBuilder();
        // open holds the markers currently written, outermost first; pending holds whitespace kept
        // back until the markers around it are settled.
        var open = new List<string>();
        var pending = string.Empty;
        for (var s = 0; s < segments.Count; s++)
        {
            var (insert, attributes) = segments[s];
            var code = IsSet(attributes?["code"]);
            string core, lead = string.Empty;
            if (insert.Type != JTokenType.String)
            {
                // Only images are written; a data URI would swamp the text, so it becomes a marker.
                var src = (insert as JObject)?["image"]?.ToString();
                // Embeds other than images are dropped.
                if (src == null) continue;
                core = src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? "\\[image\\]" : "![](" + src + ")";
            }
            else
            {
                var text = (string)insert;
                core = code ? text : text.Trim();
                if (core.Length == 0)
                {
                    // Whitespace-only text waits in pending so it ends up outside any markers.
                    pending += text;
                    continue;
                }
                if (!code)
                {
                    // Leading whitespace is written before the markers are opened.
                    lead = text.Substring(0, text.Length - text.TrimStart().Length);
                    core = Escape(core);
                }
                else
                {
                    core = CodeSpan(core);
                }
            }

            // Markers are wanted outermost first, strike, bold, italic, so nesting order stays the
            // same between segments.
            var want = new List<string>();
            if (insert.Type == JTokenType.String)
            {
                if (IsSet(attributes?["strike"])) want.Add("~~");
                if (IsSet(attributes?["bold"])) want.Add("**");
                if (IsSet(attributes?["italic"]))
                {
                    // An italic run already open is kept; a new one uses "_", or "*" where it
                    // touches a word, inside which "_" neither opens nor closes.
                    var reuse = open.Count > want.Count && open.Take(want.Count).SequenceEqual(want) && (open[want.Count] == "_" || open[want.Count] == "*");
                    var e = s;
                    while (e + 1 < segments.Count && segments[e + 1].Insert.Type == JTokenType.String && IsSet(segments[e + 1].Attributes?["italic"])) e++;
                    var last = (string)segments[e].Insert;
                    // Whitespace or the start of the run counts as a space; otherwise the last
                    // character written.
                    var before = pending.Length + lead.Length > 0 || sb.Length == 0 ? ' ' : sb[sb.Length - 1];
                    // Trailing whitespace, the end, or an embed after the italic run count as a
                    // space; else the next segment's first character; "foo" then italic "bar"
                    // gives "foo*bar*".
                    var after = last.TrimEnd().Length < last.Length || e + 1 >= segments.Count || segments[e + 1].Insert.Type != JTokenType.String ? ' ' : ((string)segments[e + 1].Insert)[0];
                    want.Add(reuse ? open[want.Count] : char.IsLetterOrDigit(before) || char.IsLetterOrDigit(after) ? "*" : "_");
                }
            }

            var keep = 0;
            while (keep < open.Count && keep < want.Count && open[keep] == want[keep]) keep++;
            // Markers past the shared prefix are closed innermost first, keeping nesting balanced.
            for (var k = open.Count - 1; k >= keep; k--) sb.Append(open[k]);
            open.RemoveRange(keep, open.Count - keep);
            sb.Append(pending).Append(lead);
            for (var k = keep; k < want.Count; k++)
            {
                sb.Append(want[k]);
                open.Add(want[k]);
            }
            sb.Append(core);
            // Trailing whitespace is held so it follows the closing markers: bold "a " then plain
            // "b" give "**a** b".
            pending = insert.Type == JTokenType.String && !code ? ((string)insert).Substring(((string)insert).TrimEnd().Length) : string.Empty;
        }
        for (var k = open.Count - 1; k >= 0; k--) sb.Append(open[k]);
        return sb.Append(pending).ToString();
    }

    private static string CodeSpan(string code)
    {
        var longest = 0;
        for (var i = 0; i < code.Length; i++) longest = Math.Max(longest, Run(code, i, '`'));
        // The fence is one backtick longer than any run inside: "a``b" gives "```a``b```".
        var fence = new string('`', longest + 1);
        // Padding keeps a backtick at either end apart from the fence, and keeps space-wrapped
        // code intact after ParseInline strips one space: "`x" gives "`` `x ``".
        var pad = code.StartsWith("`") || code.EndsWith("`") || code.Length > 1 && code[0] == ' ' && code[code.Length - 1] == ' ' ? " " : string.Empty;
        return fence + pad + code + pad + fence;
    }

    private static string Escape(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            var intraWord = i > 0 && char.IsLetterOrDigit(text[i - 1]) && i + 1 < text.Length && char.IsLetterOrDigit(text[i + 1]);
            // '_' between letters or digits stays bare, as in "snake_case", since it cannot open
            // emphasis there; '~' is escaped only in a pair.
            if (c == '\\' || c == '*' || c == '`' || c == '[' || c == ']' || c == '_' && !intraWord
                || c == '~' && (i + 1 < text.Length && text[i + 1] == '~' || i > 0 && text[i - 1] == '~'))
            {
                sb.Append('\\');
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}

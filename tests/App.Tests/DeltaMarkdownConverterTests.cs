/*
 * Exercises DeltaMarkdownConverter, which turns Quill delta JSON (inserts whose line formats sit
 * on the newline op) into Markdown or plain text and back. Most tests go Markdown, ops, serialized
 * delta, Markdown and expect the canonical spelling; others pin exact ops, escaping, pass-through
 * of non-delta content, and how MergeDeltas appends to a note.
 */
using Newtonsoft.Json.Linq;
using Xunit;

public class DeltaMarkdownConverterTests
{
    /// <summary>
    /// Serializes the ops as a stored note holds them, then converts that string to Markdown, so
    /// each use tests both directions.
    /// </summary>
    private static string Markdown(JArray ops) => DeltaMarkdownConverter.ConvertDelta(DeltaMarkdownConverter.SerializeDelta(ops), "markdown");

    /// <summary>
    /// Each input is already in the converter's own spelling and must come back character for
    /// character: '-' bullets, two-space nesting, '_' italics, fenced code kept verbatim, a blank
    /// line between paragraphs.
    /// </summary>
    [Theory]
    [InlineData("# Title\n## Section\n###### Small")]
    [InlineData("- one\n- two\n  - nested\n    - deeper\n- three")]
    [InlineData("1. first\n2. second\n  1. inner\n3. third")]
    [InlineData("- [ ] open task\n- [x] done task")]
    [InlineData("plain **bold** and _italic_ and ~~gone~~ text")]
    [InlineData("**bold _both_ bold** then **_all_** and wo*rd*s")]
    [InlineData("see [the site](https://example.org/a_b) or [**bold link**](https://example.org)")]
    [InlineData("> quoted **line**\n> second")]
    [InlineData("run `dotnet test` or ``a`b``")]
    [InlineData("```csharp\nvar x = \"*not bold*\";\n\n  indented\n```\nafter")]
    [InlineData("```\nplain code\n```")]
    [InlineData("first paragraph\n\nsecond paragraph")]
    public void MarkdownSurvivesDeltaAndBack(string markdown)
    {
        Assert.Equal(markdown, Markdown(DeltaMarkdownConverter.MarkdownToDelta(markdown)));
    }

    /// <summary>
    /// Other spellings are written back canonically: '*i*' becomes '_i_', '***all***' becomes
    /// '**_all_**', '*', '+' and '1)' markers become '- ' and '1. ', a tab indents two spaces, link
    /// brackets and titles are dropped, a bare '#' becomes '# ', and an unclosed '**' is escaped.
    /// </summary>
    [Theory]
    [InlineData("***all*** __b__ *i* **a *b***", "**_all_ b** _i_ **a _b_**")]
    [InlineData("* star\n+ plus\n1) paren\n\t- tab", "- star\n- plus\n1. paren\n  - tab")]
    [InlineData("[t](<http://x/y> \"title\") ![](http://x/i.png)\n#", "[t](http://x/y) ![](http://x/i.png)\n# ")]
    [InlineData("**open and `*code*` and \\*", "\\*\\*open and `*code*` and \\*")]
    public void OtherMarkdownSpellingsAreRead(string markdown, string canonical)
    {
        Assert.Equal(canonical, Markdown(DeltaMarkdownConverter.MarkdownToDelta(markdown)));
    }

    [Fact]
    public void MarkdownBecomesQuillBlockAndInlineAttributes()
    {
        var ops = DeltaMarkdownConverter.MarkdownToDelta("## Head\n- **b** [l](http://x)\n  2. n\n> q\n```js\nc\n```\n");

        // Block formats sit on each line's newline op: the nested item '  2. n' gets indent 1 and
        // no number, and the fence language becomes the code-block value.
        var expected = JArray.Parse(@"[
            {'insert':'Head'},{'insert':'\n','attributes':{'header':2}},
            {'insert':'b','attributes':{'bold':true}},{'insert':' '},{'insert':'l','attributes':{'link':'http://x'}},
            {'insert':'\n','attributes':{'list':'bullet'}},
            {'insert':'n'},{'insert':'\n','attributes':{'list':'ordered','indent':1}},
            {'insert':'q'},{'insert':'\n','attributes':{'blockquote':true}},
            {'insert':'c'},{'insert':'\n','attributes':{'code-block':'js'}}]");
        Assert.True(JToken.DeepEquals(expected, ops), ops.ToString());
    }

    [Fact]
    public void OverlappingFormattingFromTheEditorRoundTrips()
    {
        var ops = JArray.Parse(@"[
            {'insert':'a','attributes':{'bold':true}},
            {'insert':'b','attributes':{'bold':true,'italic':true}},
            {'insert':' '},{'insert':'c','attributes':{'italic':true}},{'insert':' '},
            {'insert':'d','attributes':{'strike':true,'bold':true}},
            {'insert':'e\n'}]");

        var markdown = Markdown(ops);

        // Italic inside bold is written with '*' while standalone italic uses '_', strike wraps
        // the bold 'd', and the last line's newline is not written.
        Assert.Equal("**a*b*** _c_ ~~**d**~~e", markdown);
        // Reading that Markdown back must give the editor's ops exactly, attribute sets and all.
        Assert.True(JToken.DeepEquals(ops, DeltaMarkdownConverter.MarkdownToDelta(markdown)), DeltaMarkdownConverter.MarkdownToDelta(markdown).ToString());
    }

    [Theory]
    [InlineData("# not a heading")]
    [InlineData("- not a list")]
    [InlineData("3. not ordered")]
    [InlineData("> not a quote")]
    [InlineData("2 * 3 * 4 = 24, snake_case_name, _under_, [x] and a\\b ~~x~~ `tick`")]
    public void PlainTextThatLooksLikeMarkdownIsEscaped(string text)
    {
        var markdown = Markdown(DeltaMarkdownConverter.PlainTextToDelta(text));

        // The Markdown must differ, so something was escaped, yet reading it back gives the same
        // text and the same ops as PlainTextToDelta.
        Assert.NotEqual(text, markdown);
        Assert.Equal(text, DeltaMarkdownConverter.DeltaToPlainText(DeltaMarkdownConverter.MarkdownToDelta(markdown)));
        Assert.True(JToken.DeepEquals(DeltaMarkdownConverter.PlainTextToDelta(text), DeltaMarkdownConverter.MarkdownToDelta(markdown)));
    }

    [Fact]
    public void PlainTextRoundTripsWithUnifiedLineEndings()
    {
        var delta = DeltaMarkdownConverter.SerializeDelta(DeltaMarkdownConverter.PlainTextToDelta("line one\r\n\r\nline **three**\r\n"));

        // CRLF becomes LF in one unformatted insert; converting to text drops the final newline,
        // and empty text gives no ops.
        Assert.Equal("{\"ops\":[{\"insert\":\"line one\\n\\nline **three**\\n\"}]}", delta);
        Assert.Equal("line one\n\nline **three**", DeltaMarkdownConverter.ConvertDelta(delta, "text"));
        Assert.Empty(DeltaMarkdownConverter.PlainTextToDelta(""));
    }

    [Fact]
    public void TextSkipsEmbedsAndFormatting()
    {
        const string delta = "[{\"insert\":\"Hi \"},{\"insert\":\"there\",\"attributes\":{\"bold\":true}},{\"insert\":{\"image\":\"data:image/png;base64,AA==\"}},{\"insert\":\"\\n\",\"attributes\":{\"header\":1}}]";

        Assert.Equal("Hi there", DeltaMarkdownConverter.ConvertDelta(delta, "text"));
        // The image embed is skipped in text but written as an escaped '[image]' in Markdown; the
        // header on the newline adds '# '. The 'delta' format returns the input unchanged, and the
        // length counted is that of 'Hi there', 8.
        Assert.Equal("# Hi **there**\\[image\\]", DeltaMarkdownConverter.ConvertDelta(delta, "markdown"));
        Assert.Equal(delta, DeltaMarkdownConverter.ConvertDelta(delta, "delta"));
        Assert.Equal(8, DeltaMarkdownConverter.MeasureTextLength(delta));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"ops\":\"x\"}")]
    [InlineData("[{\"retain\":3}]")]
    [InlineData("")]
    public void NonDeltaContentIsRejectedAndPassedThrough(string content)
    {
        // Bad JSON, non-array ops, a retain op and the empty string are not deltas: each converts
        // to itself and measures by its raw length.
        Assert.Null(DeltaMarkdownConverter.TryParseDelta(content));
        Assert.Equal(content, DeltaMarkdownConverter.ConvertDelta(content, "markdown"));
        Assert.Equal(content.Length, DeltaMarkdownConverter.MeasureTextLength(content));
    }

    [Fact]
    public void MergeAppendsAfterTheExistingOpsUntouched()
    {
        const string current = "{\"ops\":[{\"insert\":\"x\",\"attributes\":{\"color\":\"#f00\"}},{\"insert\":\"\\n\",\"attributes\":{\"align\":\"center\"}}]}";

        var merged = DeltaMarkdownConverter.MergeDeltas(current, DeltaMarkdownConverter.MarkdownToDelta("- added"));

        Assert.Equal("{\"ops\":[{\"insert\":\"x\",\"attributes\":{\"color\":\"#f00\"}},{\"insert\":\"\\n\",\"attributes\":{\"align\":\"center\"}},"
            + "{\"insert\":\"added\"},{\"insert\":\"\\n\",\"attributes\":{\"list\":\"bullet\"}}]}", merged);
        // The merged text is 'x', a newline, then 'added', so the length grows by six; the
        // existing color and align attributes stay as they were.
        Assert.Equal(DeltaMarkdownConverter.MeasureTextLength(current) + "\nadded".Length, DeltaMarkdownConverter.MeasureTextLength(merged));
    }

    [Theory]
    [InlineData(null, "new")]
    [InlineData("[{\"insert\":\"\\n\"}]", "new")]
    [InlineData("{\"ops\":[{\"insert\":\"old\"}]}", "old\nnew")]
    [InlineData("legacy text", "legacy text\nnew")]
    public void MergeReplacesAnEmptyNoteAndEndsTheLastLineFirst(string current, string text)
    {
        // A missing note or one holding only a newline is replaced; otherwise a newline ends the
        // old last line first, and non-delta text is kept as plain text.
        var merged = DeltaMarkdownConverter.MergeDeltas(current, DeltaMarkdownConverter.PlainTextToDelta("new"));

        Assert.Equal(text, DeltaMarkdownConverter.ConvertDelta(merged, "text"));
    }
}

/*
 * Tests two automation helpers against plain strings and small files in a temporary folder.
 * TailLogTests writes log files with chosen last-write times and checks that TailLog reads the
 * newest file, bounds the number of lines it returns and counts error lines. UiSelectorTests
 * checks the accepted selector and property-path forms and that malformed text throws
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NeatView.Automation;
using Xunit;

public class TailLogTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "neatview-tests-" + Guid.NewGuid().ToString("N"));

    public TailLogTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Writes count lines built by line(i), then sets the last-write time; setting it after writing
    /// matters, because writing the file would update that time.
    /// </summary>
    private string Write(string name, int count, DateTime written, Func<int, string> line)
    {
        var path = Path.Combine(_folder, name);
        var lines = new List<string>();
        for (int i = 0; i < count; i++) lines.Add(line(i));
        File.WriteAllLines(path, lines);
        File.SetLastWriteTimeUtc(path, written);
        return path;
    }

    [Fact]
    public void ReturnsLastLinesOfNewestLogAndCountsErrors()
    {
        Write("log-20240101.txt", 5, DateTime.UtcNow.AddDays(-1), i => "old " + i);
        var newest = Write("log-20240102.txt", 10, DateTime.UtcNow, i => i == 8 ? "2024-01-02 10:00:00.000 +00:00 [ERR] failed" : "2024-01-02 [INF] line " + i);

        var result = UiAutomation.TailLog(_folder, 3);

        Assert.True(result.Ok);
        Assert.Equal(newest, result.Data["file"]);
        Assert.Equal(new[] { "2024-01-02 [INF] line 7", "2024-01-02 10:00:00.000 +00:00 [ERR] failed", "2024-01-02 [INF] line 9" }, (List<string>)result.Data["lines"]);
        Assert.Equal(1, result.Data["errorCount"]);
    }

    [Fact]
    public void ZeroLinesMeansFiftyAndLargeCountsStopAtFiveHundred()
    {
        Write("log-20240102.txt", 600, DateTime.UtcNow, i => "line " + i);

        // Zero selects the default of 50 lines.
        Assert.Equal(50, UiAutomation.TailLog(_folder, 0).Data["count"]);
        var all = UiAutomation.TailLog(_folder, 10000);
        // 10000 is clamped to 500, so out of 600 lines the tail starts at index 100.
        Assert.Equal(500, all.Data["count"]);
        Assert.Equal("line 100", ((List<string>)all.Data["lines"])[0]);
    }

    [Fact]
    public void ExceptionLinesCountAsErrors()
    {
        // The [FTL] line and the exception-type line each count, the indented "at" line does not,
        // giving 2.
        Write("log-20240102.txt", 3, DateTime.UtcNow, i => i == 0 ? "[FTL] crash" : i == 1 ? "System.InvalidOperationException: bad" : "   at Foo()");

        Assert.Equal(2, UiAutomation.TailLog(_folder, 10).Data["errorCount"]);
    }

    [Fact]
    public void FailsWithoutLogFile()
    {
        // A folder holding only a non-log file, and a folder that does not exist, both give NO_LOG
        // rather than an exception.
        File.WriteAllText(Path.Combine(_folder, "notes.db"), "x");

        var result = UiAutomation.TailLog(_folder, 10);
        Assert.False(result.Ok);
        Assert.Equal("NO_LOG", result.Error);
        Assert.Equal("NO_LOG", UiAutomation.TailLog(Path.Combine(_folder, "missing"), 10).Error);
    }
}

public class UiSelectorTests
{
    [Fact]
    public void ParsesEachSelectorForm()
    {
        // Null or blank text selects the topmost item.
        Assert.True(UiSelector.Parse(null).IsTopmost);
        Assert.True(UiSelector.Parse("  ").IsTopmost);

        // "#n" selects by index and is not an element selector.
        var index = UiSelector.Parse("#3");
        Assert.Equal(3, index.Index);
        Assert.False(index.IsElement);

        // A bare name is a type selector, with Index -1 meaning no index was given.
        var type = UiSelector.Parse("NotesPageViewModel");
        Assert.Equal("NotesPageViewModel", type.TypeName);
        Assert.Equal(-1, type.Index);
        Assert.False(type.IsElement);

        var named = UiSelector.Parse("@SaveButton");
        Assert.True(named.IsElement);
        Assert.Equal("SaveButton", named.Name);

        // "@Type:n" selects an element by type and index, with no name.
        var typed = UiSelector.Parse("@ComboBox:2");
        Assert.True(typed.IsElement);
        Assert.Null(typed.Name);
        Assert.Equal("ComboBox", typed.TypeName);
        Assert.Equal(2, typed.Index);
    }

    [Theory]
    [InlineData("#")]
    [InlineData("#x")]
    [InlineData("#-1")]
    [InlineData("@")]
    [InlineData("@:2")]
    [InlineData("@ComboBox:x")]
    public void RejectsMalformedSelectors(string text)
    {
        // Rejected, in order: an empty index, a non-numeric index, a negative index, an empty
        // element, a missing type before the colon, and a non-numeric element index.
        Assert.Throws<FormatException>(() => UiSelector.Parse(text));
    }

    [Fact]
    public void SplitsPathsIntoPropertiesAndIndexers()
    {
        // Each indexer becomes its own segment with its brackets kept, and consecutive indexers
        // stay separate.
        Assert.Equal(new[] { "SelectedNote", "Name" }, UiSelector.ParsePath("SelectedNote.Name"));
        Assert.Equal(new[] { "Items", "[0]", "Category" }, UiSelector.ParsePath("Items[0].Category"));
        Assert.Equal(new[] { "Grid", "[1]", "[2]" }, UiSelector.ParsePath("Grid[1][2]"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("A..B")]
    [InlineData("Items[0")]
    [InlineData("Items[0]x")]
    public void RejectsMalformedPaths(string path)
    {
        // Rejected: an empty path, an empty segment between dots, an unclosed bracket, and text
        // directly after a closing bracket.
        Assert.Throws<FormatException>(() => UiSelector.ParsePath(path));
    }
}

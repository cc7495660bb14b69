/*
 * Runs the program through its entry point against a temporary Bookmarks JSON file and checks the
 * three text files it writes. Each record is a URL line, one line per folder path holding it, then
 * a blank line. Later runs mark vanished paths with [del] and the UTC date. Write timestamps show
 * whether a file was left untouched.
 */
using System.ComponentModel;
using System.Reflection;
using Xunit;

public class SdbookmarksTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private string Json => Path.Combine(dir, "Bookmarks");
    private string Out => Path.Combine(dir, "out");
    private string Read(string name) => File.ReadAllText(Path.Combine(Out, name));

    private const string Docs = "https://docs.example/\r\n/Bookmarks bar/Folder/Docs\r\n\r\n";
    /// <summary>
    /// Example sits under the bar and under Folder, so its record has two paths and it also appears
    /// in multiple.txt.
    /// </summary>
    private const string Twice = "https://example.com/\r\n/Bookmarks bar/Example\r\n/Bookmarks bar/Folder/Example\r\n\r\n";

    public void Dispose() => Directory.Delete(dir, true);

    private static string Url(string name, string url) => $$"""{"name":"{{name}}","type":"url","url":"{{url}}"}""";

    private static string Folder(string name, params string[] children) =>
        $$"""{"name":"{{name}}","type":"folder","children":[{{string.Join(",", children)}}]}""";

    private void WriteBookmarks(bool withDocs)
    {
        string example = Url("Example", "https://example.com/");
        // Passing false drops Docs from Folder, which is how a removal is simulated.
        string folder = withDocs ? Folder("Folder", Url("Docs", "https://docs.example/"), example) : Folder("Folder", example);
        File.WriteAllText(Json, $$"""
            {"checksum":"0","roots":{"bookmark_bar":{{Folder("Bookmarks bar", folder, example)}},
            "other":{{Folder("Other bookmarks")}},"synced":{{Folder("Mobile bookmarks")}} } }
            """);
    }

    /// <summary>
    /// Reflection wraps anything the program throws in TargetInvocationException.
    /// </summary>
    private static void Run(params string[] args) => typeof(CommandLineParser).Assembly.EntryPoint.Invoke(null, [args]);

    private DateTime Written(string name) => File.GetLastWriteTimeUtc(Path.Combine(Out, name));

    private DateTime Touch(string name)
    {
        // An old fixed time makes any later rewrite visible, and the value is read back so it
        // matches the file system's precision.
        File.SetLastWriteTimeUtc(Path.Combine(Out, name), new DateTime(2000, 1, 1));
        return Written(name);
    }

    [Fact]
    public void FirstRunWritesRecordAndReports()
    {
        WriteBookmarks(true);
        Run(Json, Out, "true");
        Assert.Equal(Docs + Twice, Read("bookmarks.txt"));
        Assert.Equal(Twice, Read("multiple.txt"));
        Assert.Equal("", Read("removed.txt"));
    }

    [Fact]
    public void LaterRunsMarkRemovedPathAndClearTheMark()
    {
        WriteBookmarks(true);
        Run(Json, Out, "true");
        DateTime record = Touch("bookmarks.txt");
        Run(Json, Out, "true");
        // The unchanged timestamp shows that identical output is not rewritten.
        Assert.Equal(record, Written("bookmarks.txt"));

        DateTime multiple = Touch("multiple.txt");
        WriteBookmarks(false);
        Run(Json, Out, "true");
        // Only the path under Folder gets the marker because Docs lived nowhere else.
        string removed = Docs.Replace("/Bookmarks bar/Folder", $"[del] {DateTime.UtcNow:yyyy-MM-dd} /Bookmarks bar/Folder");
        Assert.Equal(removed + Twice, Read("bookmarks.txt"));
        Assert.Equal(removed, Read("removed.txt"));
        // The content of multiple.txt is unchanged, so it is not rewritten.
        Assert.Equal(multiple, Written("multiple.txt"));

        WriteBookmarks(true);
        Run(Json, Out, "true");
        // Restoring Docs drops the marker and empties removed.txt.
        Assert.Equal(Docs + Twice, Read("bookmarks.txt"));
        Assert.Equal("", Read("removed.txt"));
    }

    [Fact]
    public void WrongArgumentCountPrintsUsageAndWritesNothing()
    {
        WriteBookmarks(true);
        TextWriter console = Console.Out;
        StringWriter output = new();
        Console.SetOut(output);
        try
        {
            Run(Json, Out);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("Usage: sdbookmarks <Bookmarks file> <folder> <program to start>", output.ToString().Trim());
        // With two arguments the output folder is not even created.
        Assert.False(Directory.Exists(Out));
    }

    [Fact]
    public void ProgramIsStartedAfterTheRecordIsWritten()
    {
        WriteBookmarks(true);
        // Starting a missing program fails with Win32Exception, yet the record already exists, so
        // writing comes first.
        var error = Assert.Throws<TargetInvocationException>(() => Run(Json, Out, Path.Combine(dir, "no-such-browser")));
        Assert.IsType<Win32Exception>(error.InnerException);
        Assert.Equal(Docs + Twice, Read("bookmarks.txt"));
    }

    [Fact]
    public void SplitArgumentsJoinsAQuotedGroup()
    {
        // A leading quote opens a group that is joined with spaces until a lone quote token closes
        // it; a second opening quote throws the given exception type.
        Assert.Equal(["C:\\My Files", "next"], CommandLineParser.SplitArguments<Exception>(["\"C:\\My", "Files", "\"", "next"]));
        Assert.Throws<Exception>(() => CommandLineParser.SplitArguments<Exception>(["\"a", "\"b"]));
    }
}

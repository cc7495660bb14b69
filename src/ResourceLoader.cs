/// <summary>
/// Maps fixed integer ids to literal strings: line breaks, the path separator, the deletion marker,
/// date formats, the usage message and three output file names; unknown ids throw
/// ArgumentOutOfRangeException.
/// </summary>
public static class ResourceLoader
{
    public static string GetString(int id)
    {
        return id switch
        {
            1912739461 => "\r\n",
            1912739580 => "\r\n\r\n",
            1912739469 => "/",
            1912739517 => "[del] ",
            1912739482 => "yyyy-MM-dd",
            1912739496 => "yyyy-MM-dd ",
            1912739561 => "Usage: sdbookmarks <Bookmarks file> <folder> <program to start>",
            1912739763 => "bookmarks.txt",
            1912739743 => "multiple.txt",
            1912739836 => "removed.txt",
            _ => throw new ArgumentOutOfRangeException(nameof(id))
        };
    }
}

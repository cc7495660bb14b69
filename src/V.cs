using System.Text;

public static class V
{
    public static void n(StringBuilder sb, string value, int startIndex)
    {
        sb.Append(value, startIndex, value.Length - startIndex);
    }
}

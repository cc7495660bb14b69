/*
 * Rejoins tokens split by quoting: a quote-led token opens a group, later tokens join it with
 * spaces, and a lone quote closes it.
 */
using System;
using System.Collections.Generic;
using System.Text;

public static class CommandLineParser
{
    public static List<string> SplitArguments<E>(string[] arguments)
        where E: Exception, new()
    {
        StringBuilder sb;
        var list = new List<string>(arguments.Length);
        sb = new StringBuilder();
        foreach (var cmd in arguments)
        {
            if (cmd[0] == '"') // quote
            {
                if (sb.Length > 0)
                {
                    // While a group is open, only a bare quote token may close it; a longer
                    // quote-led token throws E.
                    if (cmd.Length > 1)
                        throw new E();
                    list.Add(sb.ToString());
                    sb.Clear();
                }
                else
                    sb.Append(cmd, 1, cmd.Length - 1); // opening quote
            }
            else if (sb.Length > 0)
            {
                // Tokens "b, c and " yield one entry: b c.
                sb.Append(' ');
                sb.Append(cmd);
            }
            else
                list.Add(cmd);
        }
        return list;
    }
}

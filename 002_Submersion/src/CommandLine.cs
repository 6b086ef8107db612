/*
 * Answers flag and key-value queries from the process's command-line arguments, matching keys
 * exactly.
 */
using System;

namespace Submersion;

public static class CommandLine
{
    public static bool Has(string key) => Array.IndexOf(Environment.GetCommandLineArgs(), key) >= 0;

    public static string Value(string key)
    {
        var args = Environment.GetCommandLineArgs();
        var index = Array.IndexOf(args, key);
        // A missing key, or a key given last with nothing after it, returns an empty string.
        return index < 0 || index + 1 >= args.Length ? string.Empty : args[index + 1];
    }
}

/*
 * Turns startup arguments into an optional port name, a factory-mode flag and a version flag. It
 * returns false at the first argument it does not recognise. Case is ignored, and either a slash
 * or a dash prefix is accepted for switches.
 */
using System;

namespace BTFlasher
{
    /// <summary>
    /// Command-line parsing for <see cref="Program.Main"/> (testable without console).
    /// </summary>
    internal static class StartupCommandLine
    {
        /// <summary>
        /// Parses startup args. Unknown switches set <paramref name="unrecognizedArg"/> and return false
        /// before console log piping is applied.
        /// </summary>
        public static bool TryParse(
            string[] args,
            out string optionalPort,
            out bool allMode,
            out bool wantsVersion,
            out string unrecognizedArg)
        {
            optionalPort = null;
            allMode = false;
            wantsVersion = false;
            unrecognizedArg = null;

            // A null array counts as success with every output left at its default.
            if (args == null)
                return true;

            foreach (string raw in args)
            {
                // Arguments are trimmed first, so whitespace-only entries are skipped.
                string arg = raw.Trim();
                if (string.IsNullOrEmpty(arg))
                    continue;
                // Any argument beginning with COM, in any case, is a port, but only the first is
                // kept, upper-cased: "com3 COM5" yields "COM3".
                if (arg.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                    optionalPort = optionalPort ?? arg.ToUpperInvariant();
                else if (arg.Equals("/factory", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("-factory", StringComparison.OrdinalIgnoreCase))
                    allMode = true;
                else if (arg.Equals("/version", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("-version", StringComparison.OrdinalIgnoreCase))
                    wantsVersion = true;
                else
                {
                    // Parsing stops here, so later arguments are never checked, and outputs
                    // already set stay set: "COM3 /x" returns false with optionalPort "COM3".
                    unrecognizedArg = arg;
                    return false;
                }
            }

            return true;
        }
    }
}

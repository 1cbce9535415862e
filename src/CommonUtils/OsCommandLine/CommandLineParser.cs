using System;
using System.Linq;

namespace CommonUtils.OsCommandLine
{
    /// <summary>
    /// Parses a command line
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// Split on spaces only. Quotes are kept, and a quoted value holding spaces becomes several
        /// entries. A null command line gives none.
        /// </summary>
        private readonly string[] m_args;

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandLineParser(string commandLine) => m_args = (commandLine ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Whether the switch /name or -name is given
        /// </summary>
        public bool HasSwitch(string name) => m_args.Any(a => a.Length > 1 && (a[0] == '/' || a[0] == '-') && string.Equals(a.Substring(1), name, StringComparison.OrdinalIgnoreCase));
    }
}

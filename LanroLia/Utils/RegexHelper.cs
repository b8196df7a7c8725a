using System.Text.RegularExpressions;

namespace LanroLia.Utils
{
    /// <summary>Masks secret values in text written to the log.</summary>
    public static class RegexHelper
    {
        /// <summary>
        ///     Masks the value of a field written as '<paramref name="fieldName" /><paramref name="separator" /> value'
        ///     or as an option '<paramref name="optionPrefix" /><paramref name="fieldName" /> value':
        ///     the value is replaced by <paramref name="mask" />.
        /// </summary>
        public static string MaskField(string input, string fieldName, string separator, string mask, string optionPrefix)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(fieldName))
            {
                return input;
            }

            var replacement = "${name}" + (mask ?? string.Empty).Replace("$", "$$");
            var field = Regex.Escape(fieldName);
            if (!string.IsNullOrEmpty(optionPrefix))
            {
                input = Regex.Replace(input, $@"(?<name>(?:{Regex.Escape(optionPrefix)})+{field})\s+(?:'[^']*'|""[^""]*""|\S+)",
                    replacement, RegexOptions.IgnoreCase);
            }

            if (!string.IsNullOrEmpty(separator))
            {
                input = Regex.Replace(input, $@"(?<name>{field}[""']?\s*{Regex.Escape(separator)})\s*(?:'[^']*'|""[^""]*""|[^\s,;}}]+)",
                    replacement, RegexOptions.IgnoreCase);
            }

            return input;
        }

        /// <summary>Masks the value of a command-line option ('-name value', '--name value', '--name=value').</summary>
        public static string MaskCommandLineField(string commandLine, string fieldName, string mask)
        {
            if (string.IsNullOrEmpty(commandLine) || string.IsNullOrEmpty(fieldName))
            {
                return commandLine;
            }

            return Regex.Replace(commandLine,
                $@"(?<name>--?{Regex.Escape(fieldName)})(?<sep>\s+|=)(?:'[^']*'|""[^""]*""|\S+)",
                "${name}${sep}" + (mask ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}

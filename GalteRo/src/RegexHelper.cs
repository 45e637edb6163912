/*
 * Checks whether a pattern is a usable case-insensitive regex, rejecting blank patterns and ones
 * containing "**" or ".*.*".
 */
using System;
using System.Text.RegularExpressions;

namespace GalteRo
{
    public class RegexHelper
    {
        public static bool IsValidRegex(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return false;

            if (pattern.Contains("**") || pattern.Contains(".*.*"))
            {
                return false;
            }

            try
            {
                // Matching the empty string forces the pattern to be parsed; only
                // ArgumentException is caught, so any other exception propagates.
                Regex.Match("", pattern, RegexOptions.IgnoreCase);
            }

            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }
    }

}

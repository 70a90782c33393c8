/*
 * Adds a Capitalize string extension that upper-cases only the first character using the current
 * culture, so "abc" becomes "Abc". It throws for null or empty input.
 */
using System;
using System.Linq;

namespace InstalatorCore.Extensions
{
    public static class StringExtensions
    {
        // wielka litera na poczatku wyrazu
        public static string Capitalize(this string input)
        {
            if (input == null)
                throw new ArgumentNullException("input");
            if (input == "")
                throw new ArgumentException("input cannot be empty", "input");
            return input.First().ToString().ToUpper() + input.Substring(1);
        }
    }
}

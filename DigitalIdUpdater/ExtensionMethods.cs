using System;

namespace DigitalIdUpdater
{
    /// <summary>
    /// Contains extension methods
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns a value indicating whether a specified string is either null, empty or consists only of white space characters.
        /// </summary>
        /// <param name="value">String to check</param>
        public static bool IsNullOrWhiteSpace(this string value)
        {
            // Instance-call form of string.IsNullOrWhiteSpace, so a null reference returns true
            // instead of throwing.
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;

namespace ZalvoVik
{
    /// <summary>
    /// Settings shared by the request parsers, the SQL helper and the GP helper.
    /// </summary>
    internal static class ZalvoVikSettings
    {
        // what is formatted goes into SQL text and request values
        internal static readonly CultureInfo appCulture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Ordinal ignore-case compares character codes only, so matches never change with the
        /// thread culture.
        /// </summary>
        internal const StringComparison appStringComparisonIgnoreCase = StringComparison.OrdinalIgnoreCase;
        internal static readonly TraceSwitch TraceLevelSwitch = new TraceSwitch("TraceLevelSwitch", "Zalvario trace level");
        internal const string dash = "--------------------------------------------------";
    }
}

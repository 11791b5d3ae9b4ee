// Part of the working replacement for the outside spreadsheet library (Aspose.Cells): rewrites the
// cell references of a formula for the formats that do not write them as A1.
using System.Text.RegularExpressions;

namespace Aspose.Cells
{
    internal static class FormulaText
    {
        private static readonly Regex Reference = new Regex(
            @"(?<![\w.$'!])(?:(?<sheet>[A-Za-z_][\w.]*|'[^']*')!)?(?<cell>\$?(?<column>[A-Za-z]{1,3})\$?(?<row>\d+))(?![\w(!])");

        /// <summary>
        /// Rewrites each A1 reference outside quoted text, and each comma there into the format's
        /// argument separator. write gets the sheet ("" for this sheet), the reference as written
        /// and its 1-based row and column.
        /// </summary>
        public static string Rewrite(string formula, string argumentSeparator, Func<string, string, int, int, string> write)
        {
            var parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Reference.Replace(parts[i], match => write(
                    match.Groups["sheet"].Value,
                    match.Groups["cell"].Value,
                    int.Parse(match.Groups["row"].Value),
                    match.Groups["column"].Value.ToUpperInvariant().Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1)))
                    .Replace(",", argumentSeparator);
            }

            return string.Join("\"", parts);
        }
    }
}

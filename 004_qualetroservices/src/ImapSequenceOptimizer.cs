/*
 * Compacts a comma-separated list of numbers and colon ranges into a sorted list of merged runs.
 * Optimize parses each token into a low–high pair, sorts the pairs by their low end, and sweeps
 * them once. It extends the current run while the next pair overlaps or touches it, then hands
 * each finished run to AddGroup. AddGroup writes the run as "start:end" or as separate numbers,
 * depending on minRangeLength. Empty input, or input with no token that parses, yields an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace qualetro.services
{
    public static class ImapSequenceOptimizer
    {
        public static string Optimize(string sequence, int minRangeLength = 2)
        {
            if (string.IsNullOrWhiteSpace(sequence))
            {
                return string.Empty;
            }

            List<(long Low, long High)> values = [];

            foreach (string token in sequence.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string value = token.Trim();

                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                if (value.Contains(':'))
                {
                    string[] parts = value.Split(':');

                    // Reversed ranges such as "10:8" become 8..10; tokens with more than one colon
                    // or a non-numeric side are dropped without notice.
                    if (parts.Length == 2 &&
                        long.TryParse(parts[0].Trim(), out long a) &&
                        long.TryParse(parts[1].Trim(), out long b))
                    {
                        long low = Math.Min(a, b);
                        long high = Math.Max(a, b);

                        // The range is kept whole; the work does not grow with its width.
                        values.Add((low, high));
                    }
                }
                else if (long.TryParse(value, out long single))
                {
                    values.Add((single, single));
                }
            }

            if (values.Count == 0)
            {
                return string.Empty;
            }

            // Grouping runs of consecutive or overlapping ranges (a repeated number overlaps
            // itself) needs ascending order.
            var sorted = values.OrderBy(r => r.Low).ToList();

            List<string> groups = new();

            long start = sorted[0].Low;
            long prev = sorted[0].High;

            for (int i = 1; i < sorted.Count; i++)
            {
                var current = sorted[i];

                // Example: "5,3,4,10:8,9,20" sorts to 3, 4, 5, 8..10, 9, 20. The values 3 to 5
                // merge because each low is prev + 1, 9 falls inside 8..10, and the result is
                // "3:5,8:10,20".
                if (current.Low <= prev || current.Low == prev + 1)
                {
                    prev = Math.Max(prev, current.High);
                    continue;
                }

                AddGroup(groups, start, prev, minRangeLength);

                start = current.Low;
                prev = current.High;
            }

            // The loop only flushes a run when a gap appears, so the last run is still open here
            // and must be written.
            AddGroup(groups, start, prev, minRangeLength);

            return string.Join(",", groups);
        }

        /// <summary>
        /// Runs shorter than minRangeLength are written as single numbers, so with minRangeLength 4
        /// the run 3..5 becomes "3,4,5". A minRangeLength of 1 or less makes even a lone number
        /// come out as a range, such as "20:20".
        /// </summary>
        private static void AddGroup(List<string> parts, long start, long prev, int minRangeLength)
        {
            long length = prev - start + 1;

            if (length >= minRangeLength)
            {
                parts.Add($"{start}:{prev}");
            }
            else if (length == 2)
            {
                parts.Add(start.ToString());
                parts.Add(prev.ToString());
            }
            else
            {
                for (long n = 0; n < length; n++)
                {
                    parts.Add((start + n).ToString());
                }
            }
        }
    }

}

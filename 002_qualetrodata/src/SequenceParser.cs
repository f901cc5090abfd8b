/*
 * Turns IMAP-style sequence sets such as "1:4,6,*" into either a SQL WHERE fragment or an explicit
 * list of numbers. Each comma-separated piece is a single number or a range, and "*" stands for
 * maxNumber. SequenceToSql matches the Uid column when imapItems is null. Otherwise it treats the
 * numbers as 1-based positions in imapItems and maps them to RecNo values. Both methods turn any
 * parse or range error into a plain Exception, so the original exception type is lost.
 */
namespace qualetro.data;

public class SequenceParser : ISequenceParser
{
    /// <summary>
    /// Parse the sequence and return a SQL condition that selects the matching messages.
    /// </summary>
    /// <param name="sequence">Example: 1:4,5,6,7:9</param>
    /// <param name="maxNumber">The number to take if the sequence has an '*'.</param>
    public string SequenceToSql(string sequence, long maxNumber, List<ImapItem> imapItems)
    {
        try
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (string seq in sequence.Split(','))
            {
                string s = seq.Trim();

                if (s.IndexOf(':') > -1)
                {
                    // A colon guarantees a second element. Anything after a second colon is
                    // ignored, so "1:2:3" is read as 1..2.
                    string[] vals = s.Split(':');
                    long r1 = 0;
                    long r2 = 0;

                    if (vals[0].Trim() == "*")
                    {
                        r1 = maxNumber;
                    }
                    else
                    {
                        // Non-numeric text makes Convert.ToInt64 throw, and the catch at the end
                        // reports it as a parse error.
                        r1 = Convert.ToInt64(vals[0].Trim());
                    }

                    if (vals[1].Trim() == "*")
                    {
                        r2 = maxNumber;
                    }
                    else
                    {
                        r2 = Convert.ToInt64(vals[1].Trim());
                    }

                    // A reversed range is the same range; upper bounds above maxNumber are
                    // clamped, lower bounds are not.
                    if (r1 > r2)
                    {
                        (r1, r2) = (r2, r1);
                    }

                    if (r2 > maxNumber)
                    {
                        r2 = maxNumber;
                    }

                    // Example: items with RecNo [10,12,15], maxNumber 3 and "2:*" give r1 = 2,
                    // which maps to 12, and r2 = 3, which maps to 15. The result is "RecNo BETWEEN
                    // 12 AND 15". A non-null empty list skips this mapping but still selects on
                    // RecNo.
                    if (imapItems != null && imapItems.Count > 0)
                    {
                        r1 = RecNoAt(imapItems, r1);
                        // Once r2 has reached maxNumber, the last item's RecNo is used instead of
                        // looking up a position.
                        if (r2 < maxNumber)
                        {
                            r2 = RecNoAt(imapItems, r2);
                        }
                        else
                        {
                            //we need to get the maximum RecNo in the list
                            r2 = imapItems[imapItems.Count - 1].RecNo;
                        }
                    }

                    if (imapItems == null)
                    {
                        sb.Append($" OR (Uid BETWEEN {r1} AND {r2})");
                    }
                    else
                    {
                        sb.Append($" OR (RecNo BETWEEN {r1} AND {r2})");
                    }
                }
                else
                {
                    // A single number is not clamped to maxNumber. Any non-null list, even an
                    // empty one, goes through RecNoAt, which throws on an empty list.
                    long number = s.Trim() == "*" ? maxNumber : Convert.ToInt64(s);
                    if (imapItems != null)
                    {
                        number = RecNoAt(imapItems, number);
                    }

                    if (imapItems == null)
                    {
                        sb.Append($" OR (Uid={number})");
                    }
                    else
                    {
                        sb.Append($" OR (RecNo={number})");
                    }
                }
            }
            // Every piece starts with " OR ", so only the leading one is removed. For example,
            // "1:4,6" with null items gives "(Uid BETWEEN 1 AND 4) OR (Uid=6)".
            string where = sb.ToString().Trim();
            if (where.StartsWith("OR "))
            {
                where = where.Substring(3).Trim();
            }
            return where;
        }
        catch
        {
            throw new Exception("Error parsing the sequence");
        }
    }

    /// <summary>
    /// Converts a 1-based position to the RecNo at that index. Positions outside 1..Count, such as
    /// 0, throw.
    /// </summary>
    private static long RecNoAt(List<ImapItem> imapItems, long number)
    {
        if (number < 1 || number > imapItems.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(number));
        }
        return imapItems[(int)number - 1].RecNo;
    }

    /// <summary>
    /// Parse the sequence and return a list of numbers.
    /// </summary>
    /// <param name="sequence">Example: 1:4,5,6,7:9</param>
    /// <param name="maxNumber">The number to take if the sequence has an '*'.</param>
    public List<long> GetNumbersFromSequence(string sequence, long maxNumber)
    {
        try
        {
            // Numbers are added in sequence order and duplicates are kept, so "1:3,2" gives
            // [1,2,3,2].
            List<long> numbers = new List<long>();

            foreach (string seq in sequence.Split(','))
            {
                string s = seq.Trim();

                if (s.IndexOf(':') > -1)
                {
                    string[] vals = s.Split(':');
                    long r1 = 0;
                    long r2 = 0;

                    if (vals[0].Trim() == "*")
                    {
                        r1 = maxNumber;
                    }
                    else
                    {
                        r1 = Convert.ToInt64(vals[0].Trim());
                    }

                    if (vals[1].Trim() == "*")
                    {
                        r2 = maxNumber;
                    }
                    else
                    {
                        r2 = Convert.ToInt64(vals[1].Trim());
                    }

                    if (r1 > r2)
                    {
                        (r1, r2) = (r2, r1);
                    }

                    if (r2 > maxNumber)
                    {
                        r2 = maxNumber;
                    }

                    // After the swap, r2 is at least r1, so this check only bites when r1 is
                    // negative. Single numbers are never checked.
                    if (r1 < 0 || r2 < 0)
                    {
                        throw new FormatException("Sequence numbers cannot be negative");
                    }

                    // When both bounds exceed maxNumber, clamping leaves r1 > r2 and the loop adds
                    // nothing: "7:9" with maxNumber 5 adds no numbers.
                    for (long i = r1; i <= r2; i++)
                    {
                        numbers.Add(i);
                    }
                }
                else
                {
                    long number = s.Trim() == "*" ? maxNumber : Convert.ToInt64(s);
                    numbers.Add(number);
                }
            }
            return numbers;
        }
        catch
        {
            throw new Exception("Error parsing the sequence");
        }
    }
}

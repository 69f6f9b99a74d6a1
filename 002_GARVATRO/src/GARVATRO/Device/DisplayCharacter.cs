/*
 * Converts one signed byte, read as a character, into an integer display code. Digits give their
 * own value, a fixed set of letters gives codes from 0 to 31, and anything else takes the default
 * branch.
 */
namespace GARVATRO.Device
{
    /// <summary>
    /// Maps a character to its display code; unknown characters map to the blank code.
    /// </summary>
    public static class DisplayCharacter
    {
        /// <summary>
        /// Every literal tested below is ASCII, so only non-negative bytes can reach a specific
        /// case.
        /// </summary>
        public static int ToCode(sbyte c)
        {
            char ch = (char)c;
            if (ch >= '0' && ch <= '9')
            {
                // Subtracting '0' turns '7' (55) into 7, so digits give 0 to 9.
                return ch - '0';
            }

            switch (ch)
            {
                // 'O', 'I', 'S' and 'B' reuse the codes of digits 0, 1, 5 and 8, so each such pair
                // gives the same result.
                case 'O': return 0;
                case 'I': return 1;
                case 'S': return 5;
                case 'B': return 8;
                case 'P': return 11;
                case 'F': return 12;
                // Matching is case-sensitive: lowercase 'o' gives 15 while uppercase 'O' gives 0.
                case 'n': return 13;
                case 't': return 14;
                case 'o': return 15;
                case 'b': return 16;
                case 'c': return 17;
                case 'd': return 18;
                case 'h': return 19;
                case 'i': return 20;
                case 'r': return 21;
                case 'u': return 22;
                case 'A': return 23;
                case 'C': return 24;
                case 'E': return 25;
                case 'H': return 26;
                case 'J': return 27;
                case 'L': return 28;
                case 'N': return 29;
                case 'U': return 30;
                case 'Y': return 31;
                // No case returns 10, so this code marks exactly the unmatched inputs.
                default: return 10;
            }
        }
    }
}

/*
 * Parses one complete JSON text from a TextReader by recursive descent with a single character of
 * lookahead. Read parses one value and then demands that only white space remains. ReadValue
 * dispatches on the first non-space character to object, array, string, literal or number parsing,
 * recursing for nested values. Every failure becomes a FormatException carrying the count of
 * characters consumed so far.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Runtime.Serialization.Json
{
    /// <summary>
    /// Reads one JSON value: an object as Dictionary&lt;string, object&gt;, an array as object[], an
    /// integer as long, another number as decimal (double beyond decimal's range), a string, a bool
    /// or null. Malformed JSON throws FormatException. A number beyond double's range throws only
    /// with raiseOnNumberError; otherwise it reads as an infinite double.
    /// </summary>
    internal class JavaScriptReader
    {
        private readonly TextReader m_cReader;
        private readonly bool m_bRaiseOnNumberError;
        /// <summary>
        /// -2 means nothing is buffered; -1 is the TextReader's end of input, so the two must stay
        /// distinct.
        /// </summary>
        private int m_nNext = -2;
        /// <summary>
        /// Counts characters taken by Next; in "[1,x]" the error on 'x' reports character 3, its
        /// zero-based index.
        /// </summary>
        private int m_nPosition;

        public JavaScriptReader(TextReader cReader, bool raiseOnNumberError)
        {
            m_cReader = cReader;
            m_bRaiseOnNumberError = raiseOnNumberError;
        }

        public object Read()
        {
            object cValue = ReadValue();

            // Trailing content such as "1 2" fails here.
            if (SkipSpaces() != -1)
                throw Error("Extra characters after the value");

            return cValue;
        }

        private object ReadValue()
        {
            // c is only peeked; the object and array branches consume it through Accept, the
            // string branch through ReadString and the literals through ExpectWord.
            int c = SkipSpaces();

            if (Accept('{'))
            {
                Dictionary<string, object> cObject = new Dictionary<string, object>();

                // Handles an empty object; inside the loop a trailing comma, as in {"a":1,},
                // reaches ReadString and fails on the missing quote.
                if (SkipSpaces() != '}')
                {
                    do
                    {
                        SkipSpaces();
                        string sName = ReadString();

                        SkipSpaces();
                        Expect(':');
                        // A repeated name keeps its last value.
                        cObject[sName] = ReadValue();
                        SkipSpaces();
                    } while (Accept(','));
                }

                Expect('}');
                return cObject;
            }

            if (Accept('['))
            {
                List<object> lstItems = new List<object>();

                // After a trailing comma, as in [1,], ReadValue meets ']' and fails as an
                // unexpected character.
                if (SkipSpaces() != ']')
                {
                    do
                    {
                        lstItems.Add(ReadValue());
                        SkipSpaces();
                    } while (Accept(','));
                }

                Expect(']');
                return lstItems.ToArray();
            }

            switch (c)
            {
                case '"': return ReadString();
                case 't': ExpectWord("true"); return true;
                case 'f': ExpectWord("false"); return false;
                case 'n': ExpectWord("null"); return null;
                // Input ended where a value was needed, as in "" or "[1,".
                case -1: throw Error("Unexpected end of input");
            }

            if (c == '-' || (c >= '0' && c <= '9'))
                return ReadNumber();

            throw Error("Unexpected character '" + (char)c + "'");
        }

        private object ReadNumber()
        {
            StringBuilder sbNumber = new StringBuilder();

            // An optional minus; "-" with nothing after it fails in TakeDigits.
            Take(sbNumber, "-");
            // "0" or a nonzero digit followed by digits
            if (!Take(sbNumber, "0"))
                TakeDigits(sbNumber);

            bool bInteger = true;

            // Digits are required after the point and after the exponent marker, so "1." and "1e"
            // fail.
            if (Take(sbNumber, "."))
            {
                bInteger = false;
                TakeDigits(sbNumber);
            }

            if (Take(sbNumber, "eE"))
            {
                bInteger = false;
                Take(sbNumber, "+-");
                TakeDigits(sbNumber);
            }

            string sNumber = sbNumber.ToString();

            // Example: "12" returns long 12; "9223372036854775808" overflows long and returns as
            // decimal; "1.5" and "1e2" skip this attempt and return decimals 1.5 and 100.
            if (bInteger && long.TryParse(sNumber, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long nValue))
                return nValue;

            if (decimal.TryParse(sNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal mValue))
                return mValue;

            // A value such as "1e400" is beyond decimal and yields no finite double, so it reaches
            // the raise-or-infinity choice below.
            if (double.TryParse(sNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out double dValue) && !double.IsInfinity(dValue))
                return dValue;

            if (m_bRaiseOnNumberError)
                throw Error("Number out of range: " + sNumber);

            return sNumber[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
        }

        private bool Take(StringBuilder sbNumber, string sAllowed)
        {
            // Peek() < 0 is tested first, so end of input is never looked up among the allowed
            // characters.
            if (Peek() < 0 || sAllowed.IndexOf((char)Peek()) < 0)
                return false;

            sbNumber.Append((char)Next());
            return true;
        }

        private void TakeDigits(StringBuilder sbNumber)
        {
            bool bAny = false;

            while (Take(sbNumber, "0123456789"))
                bAny = true;

            if (!bAny)
                throw Error("Expected a digit");
        }

        private string ReadString()
        {
            StringBuilder sbText = new StringBuilder();

            Expect('"');

            for (int c = Next(); c != '"'; c = Next())
            {
                // End of input (-1) is below 0x20 too, so an unterminated string and a raw control
                // character share this check.
                if (c < 0x20)
                    throw Error(c == -1 ? "Unterminated string" : "Control character in a string");

                if (c == '\\')
                {
                    c = Next();

                    // Each escape letter's index picks the decoded character at the same index,
                    // e.g. 'n' at 5 becomes a newline; a backslash at end of input matches nothing
                    // and fails as an invalid escape.
                    int nEscape = "\"\\/bfnrt".IndexOf((char)c);

                    if (nEscape >= 0)
                    {
                        c = "\"\\/\b\f\n\r\t"[nEscape];
                    }
                    else if (c == 'u')
                    {
                        c = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            int nDigit = "0123456789abcdef".IndexOf(char.ToLowerInvariant((char)Next()));

                            if (nDigit < 0)
                                throw Error("Invalid \\u escape");

                            c = (c << 4) | nDigit;
                        }
                    }
                    else
                    {
                        throw Error("Invalid escape");
                    }
                }

                sbText.Append((char)c);
            }

            return sbText.ToString();
        }

        private void ExpectWord(string sWord)
        {
            // The first letter is still unconsumed after SkipSpaces, so every letter is checked;
            // "tru" fails expecting 'e'.
            foreach (char c in sWord)
                Expect(c);
        }

        private void Expect(char c)
        {
            if (!Accept(c))
                throw Error("Expected '" + c + "'");
        }

        private bool Accept(char c)
        {
            if (Peek() != c)
                return false;

            Next();
            return true;
        }

        /// <summary>
        /// Skips white space and returns the next character (-1 at the end).
        /// </summary>
        private int SkipSpaces()
        {
            // Only the four JSON white-space characters are skipped.
            while (Peek() == ' ' || Peek() == '\t' || Peek() == '\r' || Peek() == '\n')
                Next();

            return Peek();
        }

        private int Peek()
        {
            // Reads lazily, so the reader is never more than one character ahead.
            if (m_nNext == -2)
                m_nNext = m_cReader.Read();

            return m_nNext;
        }

        private int Next()
        {
            int c = Peek();

            m_nNext = -2;
            m_nPosition++;
            return c;
        }

        /// <summary>
        /// Returns rather than throws, so callers write throw Error(...) and each failing branch
        /// visibly ends.
        /// </summary>
        private FormatException Error(string sMessage)
        {
            return new FormatException(string.Format("JSON: {0} at character {1}.", sMessage, m_nPosition));
        }
    }
}

using System;

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// Sortable keys over Symbols, whose order matches ordinal char order, so a key can be placed
    /// between two neighbours without renumbering them.
    /// </summary>
    public class OrderMarker: IComparable<OrderMarker>, IComparable
    {
        const char zeroChar = '0';
        const char oneChar = '1';
        const string Symbols = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        private static char highChar;
        private static char midChar;

        static OrderMarker()
        {
            ResetSetHighChar();
        }

        public static void SetHighChar(char c)
        {
            // highChar is static, so a change affects Next and Between for every marker at once.
            highChar = c;

            int ind = Symbols.IndexOf(c);

            // For 'z' (index 61) midChar is 'U' (index 30); Between appends it after a run of high
            // chars.
            midChar = Symbols[ind / 2];
        }

        /// <summary>
        /// "|" sorts after the lowercase chars
        /// </summary>
        public static OrderMarker Infinity {
            get {
                return new OrderMarker("|");  
            }
        }

        public static void ResetSetHighChar()
        {
            SetHighChar('z');
        }

        private static char NextChar(char c)
        {
            return Symbols[Symbols.IndexOf(c) + 1];
        }

        private static char MidChar(char c1, char c2)
        {
            int index1 = Symbols.IndexOf(c1);
            int index2 = Symbols.IndexOf(c2);
            if (index2 < 0) index2 = Symbols.Length; // c2 sorts after all the symbols, as Infinity's "|"

            // Rounds up: '0' and 'z' give 'V' (index 31); neighbours '0' and '1' give '1', which
            // equals c2 and means no room.
            int mid = (index2 - index1 + 1) / 2 + index1;

            // Past the table, e.g. 'z' against Infinity, c2 itself comes back.
            return mid < Symbols.Length ? Symbols[mid] : c2;
        }

        // these assume that it is an equal length order
        private static string GenNext(string order)
        {
            // Only the last char is stepped: "0" gives "1", "9" gives "A", and with the default
            // high char "0z" gives "0z1".
            int oneBeforeEnd = order.Length - 1;
            char c = order[oneBeforeEnd];

            // keep adding more digits when the the start of the order is higher than the highChar
            if (c == highChar)
            {
                return order + oneChar;
            }

            // add one onto the end...
            return order.Substring(0, oneBeforeEnd) + NextChar(c);
        }

        /// <summary>
        /// Given two marker strings, find a string between them that fits the pattern
        /// "Between" means it's bigger than a but less than b.
        /// To match it's neighbors, you want the returned string to append by zeros or stopping early
        /// </summary>
        /// <param name="o1"></param>
        /// <param name="o2"></param>
        /// <returns></returns>
        private static string Between(string o1, string o2)
        {
            // Examples: ("0","2") gives "1"; ("0","12") gives "1", a prefix of o2 and so still
            // before it; ("0","1") has no room at the first char and gives "0U".
            int o1StrLen = o1.Length;
            int o2StrLen = o2.Length;

            // move a 
            string addTheseBuffZeros = "";

            // if a and b are the same, we do nothing
            if (o1 == o2)
                return o1;

            // loop through both strings until we see something different in them

            int ind = 0;

            while (true)
            {
                char c1;
                if (ind < o1StrLen)
                {
                    c1 = o1[ind];
                }
                else
                {
                    // Past o1's end it reads as padded with '0', and the padding is kept in
                    // addTheseBuffZeros for the result.
                    c1 = zeroChar;
                    addTheseBuffZeros += zeroChar;
                }

                char c2 = (ind < o2StrLen) ? o2[ind] : zeroChar;

                // if it's different, find the mid point in the alpha table between them
                // we know that c1 < c2
                if (c1 != c2)
                {
                    char midc = MidChar(c1, c2);

                    // if the mid point isn't equal to c2 we're golden: this string is smaller
                    // if it is equal, and we're at the end of c2, we have a problem
                    if (midc != c2 || ind != o2StrLen - 1)
                    {
                        // we found a mid char, so we need to put: (o1 buffered with 0's to the point we analyzed) + midc
                        if (ind < o1StrLen)
                        {
                            // just cut off the string and put the value there
                            return o1.Substring(0, ind) + midc;
                        }
                        if (ind == o1StrLen)
                        {
                            return o1 + midc;
                        }
                        return o1 + addTheseBuffZeros + midc;
                    }

                    // now midc == c2, so we can keep looking with the next character, since it's definately between this char and the end of b.
                    ind++;

                    // skip the high chars in o1, then generate a mid char at the first one that isn't
                    while (true)
                    {
                        if (ind < o1StrLen)
                        {
                            c1 = o1[ind];
                        }
                        else
                        {
                            c1 = zeroChar;
                        }

                        if (c1 == highChar)
                        {
                            ind++;
                            continue;
                        }

                        // found somewhere in a not a high char, so we can generate a valid mid char
                        if (ind < o1StrLen)
                        {
                            // Keeps o1 up to ind and raises the next char: above o1 there, still
                            // below o2 at the earlier differing char. E.g. ("05","1") gives "0X".
                            return o1.Substring(0, ind) + MidChar(c1, highChar);
                        }
                        
                        if (ind == o1StrLen)
                        {
                            // E.g. ("0z","1") skips the high 'z' and gives "0zU".
                            return o1 + midChar;
                        }

                        return o1 + addTheseBuffZeros + midChar;
                    }
                }

                // keep looking in this pass
                ind++;
            }
        }


        // pass through - not even making a copy of it
        public OrderMarker(string value)
        {
            this.value = value;
        }

        public string Text { get { return value; } }

         readonly string value;

        public override string ToString()
        {
            return value;
        }


        #region IComparable<OrderMarker> Members

        /// <summary>
        /// Ordinal, char by char, and a proper prefix sorts first: "1" &lt; "1U" &lt; "2". Next and
        /// Between depend on this order.
        /// </summary>
        public int CompareTo(OrderMarker other)
        {
            // A null other compares as equal, not as smaller.
            if (other == null) return 0;

            // we don't add any zeros, we just compare each array and return 
            string a = this.value;
            string b = other.value;

            int ind = 0;
            while (true)
            {
                if (a.Length == ind)
                {
                    return (b.Length == ind) ? 0 : -1;
                }

                if (b.Length == ind)
                {
                    return 1;
                }

                int cmp = a[ind].CompareTo(b[ind]);
                if (cmp != 0)
                {
                    return cmp;
                }

                ind++;
            }
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            return CompareTo(obj as OrderMarker);
        }

        #endregion

        #region Properties
        public static OrderMarker Zero { get { return new OrderMarker("0"); } }
        public OrderMarker Next { get { return new OrderMarker(GenNext(this.value)); } }
        #endregion

        public static OrderMarker Between(OrderMarker a, OrderMarker b)
        {
            return new OrderMarker(Between(a.value, b.value));
        }



        #region IEquatable<OrderMarker> Members

        public override bool Equals(object obj)
        {
            return Equals(obj as OrderMarker);
        }

        public bool Equals(OrderMarker other)
        {
            if (other == null) return false;
            return this.value == other.value;
        }

        #endregion


        public override int GetHashCode()
        {
            // Hash of the text only, matching Equals.
            return this.value.GetHashCode();
        }
    }
}

/*
 * Formats a number as a short string with a Chinese magnitude unit, through a lazily created
 * shared instance.
 */
using System;
using System.Collections.Generic;

namespace CommonTool
{
    public class CnNumberFromat
    {
        /// <summary>
        /// Keys are digit counts of the integer part, values the unit for that count; there is no
        /// key beyond 9.
        /// </summary>
        private Dictionary<int, string> names = new Dictionary<int, string>()
    {
        {1, ""},
        {2, "十"},
        {3, "百"},
        {4, "千"},
        {5, "万"},
        {6, "十万"},
        {7, "百万"},
        {8, "千万"},
        {9, "亿"}
    };

        private static CnNumberFromat instance;
        public static CnNumberFromat Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CnNumberFromat();
                }
                return instance;
            }
        }

        public string Format(double arg)
        {
            double number = 0;
            try
            {
                number = arg;
            }
            catch (Exception e)
            {
                throw e;
            }
            // Values under 1000 print as they are. Otherwise the thousands count is divided by ten
            // while idx climbs from 4 until one digit is left, so only the leading digit and a
            // unit remain: 52000 gives 52 at idx 4, then 5 at idx 5, so "5万"; a leading 1 drops
            // the digit, so 1500 gives "千"; ten or more digits return the plain number.
            if (number >= 1000)
            {
                int length = (int)(number / 1000);
                int idx = 4;
                while (length > 0)
                {
                    if (names.ContainsKey(idx))
                    {
                        if (length < 10)
                        {
                            return (length == 1 ? "" : length.ToString()) + names[idx];
                        }
                    }
                    else
                    {
                        return number.ToString();
                    }
                    idx++;
                    length = length / 10;
                }
            }
            return number.ToString();
        }
    }
}

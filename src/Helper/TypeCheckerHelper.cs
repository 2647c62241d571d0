/*
 * Tests values for numeric runtime types and text against wildcard patterns. IsNumeric matches the
 * exact type against nine integer and floating types, and IndexOf turns each pattern into a
 * case-insensitive regular expression.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CounsellorBL.Helper
{
    public static class TypeCheckerHelper
    {
        // ushort/short double/float
        private static readonly Type[] _AllNumeric = new[]
        {
            typeof(System.UInt16)
            , typeof(System.Int16)
            , typeof(System.UInt32)
            , typeof(System.Int32)
            , typeof(System.UInt64)
            , typeof(System.Int64)
            , typeof(System.Decimal)
            , typeof(System.Single)
            , typeof(System.Double)
        };

        /// <summary>
        /// Determine whether a value of a specified type is numeric.
        /// </summary>
        /// <param name="Expression">value</param>
        /// <returns>bool</returns>
        public static bool IsNumeric(object Expression)
        {
            if (Expression == null || Expression is DateTime)
                return false;

            // Exact type match, so byte, sbyte and enums give false while a boxed nullable int
            // with a value gives true.
            return IsNumericType(Expression.GetType());
        }

        public static bool IsNumericType(Type o)
        {
            return _AllNumeric.Contains(o);
        }

        public static bool IndexOf(string i_sText, string[] i_saTestPattern)
        {
            //先用 遮 過 與 正規化 作檢查，看看內容到底是不是有特定字串
            bool bResult = false;
            // A null pattern array gives false; a null text with any pattern makes IsMatch throw.
            if (null != i_saTestPattern)
            {
                int len = i_saTestPattern.Length;
                for (int i = 0; i < len; i++)
                {
                    // "*" becomes [\s\S]*, matching any run including newlines; other characters
                    // stay regex syntax and the match is unanchored, so "a*c" is found in
                    // "xxabcxx".
                    Regex regex = new Regex(i_saTestPattern[i].Replace("*", @"[\s\S]*", StringComparison.OrdinalIgnoreCase),
                        RegexOptions.IgnoreCase);
                    if (regex.IsMatch(i_sText))
                    {
                        bResult = true;
                    }
                }
            }

            return bResult;
        }
    }
}

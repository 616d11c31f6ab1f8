// Stand-in for the StringTokenFormatter package, which the package registry here does not serve. It
// holds only FormatToken, which puts the value of each property of tokenValues in place of
// {PropertyName} in the text.
using System;
using System.Globalization;

namespace StringTokenFormatter
{
    public static class StringExtensions
    {
        public static string FormatToken(this string text, object tokenValues)
        {
            foreach (var property in tokenValues.GetType().GetProperties())
                text = text.Replace("{" + property.Name + "}", Convert.ToString(property.GetValue(tokenValues), CultureInfo.CurrentCulture));
            return text;
        }
    }
}

/*
 * Static text helpers, each tagged with a GenesyFunction attribute that gives its script name and,
 * for most, a short alias. Most return null or empty input unchanged before doing anything else,
 * while length, contains and split return 0, false and null instead. The two casing helpers change
 * only the first character, and split-case recognizes only the ASCII letters A to Z. string.concat
 * writes into an IndentTextWriter passed in by the caller, or into a new one, and returns that
 * writer.
 */
using System;
using System.IO;
using System.Text;
using Genesy.Nodes;
using Talnovia.ServiceModel;

namespace Genesy.Core
{
   public static class GenesyStringFunctions
   {
        [GenesyFunction("string.unique")]
        public static string StringUnique(string baseName, object seed = null, bool reset = false)
        {
            // Reset runs before Next, so the returned identifier already reflects the reset of
            // baseName.
            if (reset)
            {
                Services.UniqueIdentifier.Reset(baseName);
            }
            return Services.UniqueIdentifier.Next(baseName, seed);
        }

        [GenesyFunction("string.toCamelCase", "toCamelCase")]
        public static string StringToCamelCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.Length == 1)
                return text.ToUpper();

            // Only the first character is uppercased and the rest is kept: "myValue" becomes
            // "MyValue".
            return text[0].ToString().ToUpper() + text.Substring(1);
        }

        [GenesyFunction("string.toSplitCase", "toSplitCase")]
        public static string StringToSplitCase(string text, string splitToken)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                // Example with splitToken "_": "MyValueX" gives "my_value_x". The first character
                // never gets a token, and each later capital gets one before it is lowercased.
                if (i > 0 && ch >= 'A' && ch <= 'Z')
                    result.Append(splitToken);

                if (ch >= 'A' && ch <= 'Z')
                    ch = (char)(ch + 'a' - 'A');

                result.Append(ch);
            }

            return result.ToString();
        }

        [GenesyFunction("string.escape", "escape")]
        public static string StringEscape(string text, string charList, string escapeChar)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                // Each character found in charList is preceded by escapeChar; for example, "a.b"
                // with charList "." and escapeChar "\" gives "a\.b".
                if (charList.Contains(ch))
                    result.Append(escapeChar);

                result.Append(ch);
            }

            return result.ToString();
        }

        [GenesyFunction("string.length", "length")]
        public static int StringLength(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            return text.Length;
        }

        [GenesyFunction("string.split", "split")]
        public static string[] StringSplit(string text, string separator)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // Only the first character of separator is used, so with the separator ", " the text
            // "a,b" is split on the comma alone.
            return text.Split(separator[0]);
        }

        [GenesyFunction("string.toPascalCase", "toPascalCase")]
        public static string StringToPascalCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            if (text.Length == 1)
                return text.ToLower();

            // Only the first character is lowercased: "MyValue" becomes "myValue".
            return text[0].ToString().ToLower() + text.Substring(1);
        }

        [GenesyFunction("string.toLowerCase", "toLowerCase")]
        public static string StringToLowerCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.ToLower();
        }

        [GenesyFunction("string.toUpperCase", "toUpperCase")]
        public static string StringToUpperCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.ToUpper();
        }

        [GenesyFunction("string.replace", "replace")]
        public static string StringReplace(string text, string findValue, string replaceValue)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.Replace(findValue, replaceValue);
        }

        [GenesyFunction("string.trim", "trim")]
        public static string StringTrim(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return text.Trim();
        }

        [GenesyFunction("string.contains", "contains")]
        public static bool StringContains(string text, string value)
        {
            if (text == null || value == null)
                return false;

            return text.Contains(value);
        }

        [GenesyFunction("string.subString", "subString")]
        public static string StringSubString(string text, int startIndex, int length)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // A length of 0 means up to the end of the text: "abcdef" with startIndex 2 gives
            // "cdef".
            if (length == 0)
                return text.Substring(startIndex);

            return text.Substring(startIndex, length);
        }

        [GenesyFunction("string", "string")]
        public static string String(object value)
        {
            return value.ExtractText(ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine);
        }

        [GenesyFunction("string.concat")]
        public static IndentTextWriter StringConcat(IndentTextWriter textWriter, params object[] values)
        {
            // Because the writer is returned, a later call can pass it back in to append more
            // values.
            if (textWriter == null)
                textWriter = new IndentTextWriter(new StringWriter());

            values.ExtractText(textWriter, ExtractTextFlags.KeepTab | ExtractTextFlags.KeepNewLine);
            return textWriter;
        }

        [GenesyFunction("integer.parse")]
        public static int? IntegerParse(string value)
        {
            if (value == null)
                return default;

            // A null input yields a null result, while text that is not an integer makes
            // Int32.Parse throw.
            return Int32.Parse(value);
        }
   }
}

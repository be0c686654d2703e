/*
 * Encrypts and decrypts strings with Windows DPAPI, using machine scope and a fixed entropy value,
 * and stores the result as Base64 text. It also provides extension methods that convert loosely
 * typed values to numbers, booleans, dates and strings. Most converters catch every exception and
 * return a default instead. MakeInt and MakeStr route results through NullIfZero and NullIfEmpty,
 * so a zero or blank result also falls back to the default.
 */
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DataIntegratorShared
{
    public static class DataHandling
    {
        /// <summary>
        /// Protect and Unprotect must get the same bytes; changing this value makes every stored
        /// value undecryptable.
        /// </summary>
        public static byte[] entropy = Encoding.Unicode.GetBytes("Encryption Is Silly");

        /// <summary>
        /// The string is converted to UTF-16 bytes and protected with LocalMachine scope, so any
        /// account on the same machine can unprotect it. Base64 keeps the result JSON-safe.
        /// </summary>
        public static string enc_str(SecureString inp)
        {
            byte[] encryptedBytes = ProtectedData.Protect(Encoding.Unicode.GetBytes(To_insec_str(inp)), entropy, DataProtectionScope.LocalMachine);
            return System.Convert.ToBase64String(encryptedBytes);
        }

        public static string enc_str(string inp)
        {
            // Null passes through, so optional fields round-trip as null.
            if (inp == null) return null;
        
            return enc_str(To_sec_str(inp));
        }

        public static string Decrypt(string enc_inp)
        {
            if (enc_inp == null) return null;

            // Input that isn't Base64 throws FormatException. Unprotect throws
            // CryptographicException on another machine or with different entropy.
            byte[] encryptedBytes = System.Convert.FromBase64String(enc_inp);
            byte[] decrypt = ProtectedData.Unprotect(encryptedBytes, entropy, DataProtectionScope.LocalMachine);

            var decrypted_string = Encoding.Unicode.GetString(decrypt);

            SecureString output = new SecureString();
            foreach (char c in decrypted_string)
            {
                output.AppendChar(c);
            }
            output.MakeReadOnly();

            string finalResult = string.Empty;
            // The BSTR copy is zeroed and freed in finally even if marshaling throws; the returned
            // string equals the decrypted text.
            IntPtr ptr = Marshal.SecureStringToBSTR(output);
            try
            {
                finalResult = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }

            return finalResult;
        }

        public static SecureString To_sec_str(string inp)
        {
            var output = new SecureString();
            // A null input throws here; the string overload of enc_str checks for null before
            // calling this.
            foreach (char c in inp)
            {
                output.AppendChar(c);
            }
            output.MakeReadOnly();
            return output;
        }

        public static string To_insec_str(SecureString inp)
        {
            string finalResult = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(inp);
            try
            {
                finalResult = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return finalResult;
        }

        public static decimal MakeDec(this object input)
        {
            try
            {
                var value = System.Convert.ToDecimal(input);
                var text = System.Convert.ToString(value);
                // A value that already shows "." is returned as is; the check assumes a culture
                // that uses "." as the decimal separator.
                if (text.IndexOf(".") > 0) return value;

                // Gives whole numbers a scale of two: 5 becomes "5.00" and then 5.00m.
                text += ".00";
                return System.Convert.ToDecimal(text);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Keeps precision+1 digits after the dot, then rounds with decimal.Round's default to-even
        /// rule. For 3.14159 with precision 2, "3.14159" is padded, cut to "3.141", and rounded to
        /// 3.14; 2.675 rounds to 2.68. Whole numbers are padded: 7 becomes "7.00". Precision 0 to 4
        /// always fits the four padded zeros; beyond that Substring can throw, and the catch
        /// returns 0.
        /// </summary>
        public static decimal MakeDec(this object input, int precision)
        {
            try
            {
                var text = System.Convert.ToString(System.Convert.ToDecimal(input));
                var dotIndex = text.IndexOf(".");
                if (dotIndex > 0)
                {
                    text += "0000";
                    text = text.Substring(0, dotIndex + precision + 2);
                    return decimal.Round(System.Convert.ToDecimal(text), precision);
                }

                text += ".0000";
                text = text.Substring(0, text.IndexOf(".") + precision + 1);
                return System.Convert.ToDecimal(text);
            }
            catch
            {
                return 0m;
            }
        }

        public static double MakeDbl(this object input)
        {
            try
            {
                return System.Convert.ToDouble(input);
            }
            catch
            {
                return 0d;
            }
        }

        public static string MakeEnumIntString(this Enum input)
        {
            // Converts the enum's underlying value; MakeInt gives 0 for the zero member, so this
            // returns "0".
            return input.MakeInt().ToString();
        }

        public static byte MakeByte(this object input, byte defaultValue = 0)
        {
            try
            {
                // Zero maps to defaultValue. Values outside 0–255 throw OverflowException and also
                // return defaultValue.
                return System.Convert.ToByte(input) == 0 ? defaultValue : System.Convert.ToByte(input);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static bool MakeBool(this object input, bool defaultValue = false)
        {
            try
            {
                if (input == null) return defaultValue;

                // A single-digit string goes through MakeInt: "1" and "2" give true, "0" gives
                // false. Strings such as "true" are parsed by Convert.ToBoolean; "yes" falls to
                // defaultValue.
                if (input is string text && text.Length == 1 && char.IsNumber(System.Convert.ToChar(input)))
                    return System.Convert.ToBoolean(input.MakeInt());

                return System.Convert.ToBoolean(input);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static int MakeInt(this object input, int defaultValue = 0)
        {
            try
            {
                // Zero counts as missing: with defaultValue 5, an input of 0 returns 5.
                return System.Convert.ToInt32(input).NullIfZero() ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static DateTime MakeDateTime(this object input, DateTime? defaultValue = null)
        {
            try
            {
                // A null input throws on GetType. The catch then returns defaultValue, or
                // DateTime.Now if none was given.
                if (input.GetType() == typeof(string))
                    input = Regex.Replace(input.ToString(), "[^\\u0009\\u000A\\u000D\\u0020-\\u007E]", "");

                return System.Convert.ToDateTime(input);
            }
            catch
            {
                if (defaultValue.HasValue) return defaultValue.Value;

                return DateTime.Now;
            }
        }

        public static DateTime? MakeDate(this DateTime? input)
        {
            if (!input.HasValue) return null;

            // Drops the time of day and keeps null as null.
            return input.MakeDateTime().Date;
        }

        public static DateTime MakeDate(this DateTime input)
        {
            return input.Date;
        }

        public static string MakeShortDate(this object input, CultureInfo culture = null)
        {
            culture = culture ?? new CultureInfo("en-US");
            try
            {
                return input == null ? null : System.Convert.ToDateTime(input).ToString("d", culture);
            }
            catch
            {
                // On failure this returns today's date in the current culture's format, not the
                // culture passed in.
                return DateTime.Now.ToShortDateString();
            }
        }

        public static string MakeMonthDayYear(this object input, CultureInfo culture = null)
        {
            if (culture == null) culture = new CultureInfo("en-US");

            try
            {
                // Uses the full month name, a two-digit day and a four-digit year. A null input
                // converts to DateTime.MinValue rather than failing.
                return System.Convert.ToDateTime(input).ToString("MMMM dd, yyyy", culture);
            }
            catch
            {
                return DateTime.Now.ToString("MMMM dd, yyyy");
            }
        }

        public static bool MakeDateTime(this object input, ref DateTime output)
        {
            try
            {
                // Assigned only after a successful conversion, so on failure output keeps its
                // earlier value.
                output = System.Convert.ToDateTime(input);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static long MakeLong(this object input, long defaultValue = 0L)
        {
            try
            {
                // Like MakeInt, zero is replaced by defaultValue.
                return System.Convert.ToInt64(input) == 0L ? defaultValue : System.Convert.ToInt64(input);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string MakeStr(this object input, string defaultValue = "")
        {
            try
            {
                // Null converts to "" and a whitespace-only string counts as blank, so both return
                // defaultValue.
                return System.Convert.ToString(input).NullIfEmpty() ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string NullIfEmpty(this string s, string nullEquivalent = null)
        {
            // nullEquivalent lets a caller treat one sentinel string as null too.
            if (string.IsNullOrWhiteSpace(s) || s == nullEquivalent) return null;

            return s;
        }

        public static long? NullIfZero(this long s)
        {
            return s != 0L ? s : (long?)null;
        }

        /// <summary>
        /// These overloads turn zero into null, so callers can write "?? default".
        /// </summary>
        public static int? NullIfZero(this int s)
        {
            return s != 0 ? s : (int?)null;
        }

        public static int? NullIfZero(this int? s)
        {
            return s == 0 ? null : s;
        }

        public static decimal? NullIfZero(this decimal? s)
        {
            return s == 0m ? null : s;
        }

        public static byte? NullIfZero(this byte? s)
        {
            return s == 0 ? null : s;
        }

        public static byte? NullIfZero(this byte s)
        {
            return s != 0 ? s : (byte?)null;
        }

        public static SqlDateTime makeSQLDateTime(this DateTime shouldBeSQL)
        {
            // Throws SqlTypeException for values outside SqlDateTime's range, such as
            // DateTime.MinValue.
            return new SqlDateTime(shouldBeSQL);
        }
    }
}

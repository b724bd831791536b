/*
 * Extension helpers that convert values: they map sex codes to gender names, translate between
 * DBNull and null, turn objects into trimmed strings, give nullable structs a default, get enum
 * member names and unwrap nested exceptions. Each method is a standalone static extension with no
 * shared state.
 */
using CORE.RequestAndResponses;

using Polly;

using System;
using System.Net.Http;
using System.Security.Cryptography;

namespace Quarelix.SyncSide
{
    public static class Extensions
    {
        
        public static string ConvertSLSexToGender(this string sex)
        {
            // Matching ignores case, so "M" gives "Male". Any value not listed, such as "X", is
            // returned unchanged with its casing kept. A null string throws here because ToLower
            // is called on it.
            switch (sex.ToLower())
            {
                case "gaweca":
                    return "Male";
                case "weca":
                    return "Female";
                case "f":
                    return "Female";
                case "m":
                    return "Male";
                case "u":
                    return "Unknown";
                case "":
                    return "";
                default:
                    return sex;
            }
        }


        public static object DbNullToNull(this object obj)
        {
            switch (obj)
            {
                case DBNull:
                    return null;
            }
            return obj;
        }

        public static string ToStringFromObject(this object obj)
        {
            if (obj == null) return "";
            var result = obj.ToString().Trim();
            // Text that is exactly "[]" after trimming, such as an empty JSON array, counts as
            // empty.
            if (result == "[]") return "";
            return result;
        }

        public static object NullToDbNull(this object obj)
        {
            return obj ?? DBNull.Value;
        }
        public static bool IsDbNull(this object obj)
        {
            return obj is DBNull;
        }

        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default(T)) where T : struct
        {
            return obj ?? defaultValue;
        }


        public static string EnumToString(this Enum obj)
        {
            // Enum.GetName returns null when the value matches no named member, for example a
            // combination of flags.
            return Enum.GetName(obj.GetType(), obj);
        }


        public static Exception GetInnerException(this Exception ex)
        {
            var result = ex;
            // Follows the InnerException chain to its deepest exception. If there is no inner
            // exception, ex itself is returned.
            while (result.InnerException != null)
                result = result.InnerException;
            return result;
        }
    }

}

/*
 * Helpers for a lowercase hex MD5 of a string's UTF-8 bytes and for cutting a time down to a whole
 * span.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared;

public static class Tools
{
    public static string GetMd5Hash(string input)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    public static class Time
    {
        public static DateTime RoundDown(DateTime dateTime, TimeSpan span)
        {
            // Keeps the Kind; 12:03:40.5 with one minute gives 12:03:00.
            return new DateTime(dateTime.Ticks - dateTime.Ticks % span.Ticks, dateTime.Kind);
        }
    }
}

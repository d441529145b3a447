/*
 * Byte-array helpers: element-wise comparison, uppercase hex encoding and decoding, zero padding
 * on the left, and searching for a byte sequence.
 */
using System;
using System.Text;

namespace Utilities
{
    public static class ArrayUtils
    {
        public static bool ArraysEqual(byte[] a1, byte[] a2)
        {
            // The same reference, including both being null, counts as equal before any element is
            // read.
            if (a1 == a2)
                return true;
            if (a1 == null || a2 == null)
                return false;

            if (a1.Length != a2.Length)
                return false;

            for (var i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;

            return true;
        }

        public static string ToHexEnoded(byte[] bytes)
        {
            if (bytes == null)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static byte[] FromHexEncoded(string s)
        {
            // Each byte takes two characters, so the last character of an odd-length string is
            // ignored; for example "0A1" yields one byte, 0x0A.
            var res = new byte[s.Length/2];
            for (var i = 0; i < res.Length; i++)
                res[i] = byte.Parse(s.Substring(i*2, 2), System.Globalization.NumberStyles.HexNumber);

            return res;
        }

        public static byte[] PadLeft(byte[] asBytes, int desiredLength)
        {
            var padCount = desiredLength - asBytes.Length;
            // An array already at or beyond the length is returned as the same instance; otherwise
            // zeros fill the front, so [0xAB] padded to 3 gives [0, 0, 0xAB].
            if (padCount <= 0)
                return asBytes;

            var newArray = new byte[desiredLength];

            Array.Copy(asBytes, 0, newArray, padCount, asBytes.Length);
            return newArray;
        }

        public static int IndexOf(byte[] array, byte[] subarray, int startAt)
        {
            var i = startAt;
            while (i < array.Length)
            {
                var okayAt = i;
                var sub = 0;
                while (sub < subarray.Length && i != array.Length && array[i] == subarray[sub])
                {
                    i++;
                    sub++;
                }

                if (sub == subarray.Length)
                    return okayAt;

                // After a partial match the scan restarts one past the candidate start, so
                // searching [1,2,1,2,3] for [1,2,3] fails at 0, then matches at 2.
                i = okayAt + 1;
            }

            return -1;
        }
    }
}

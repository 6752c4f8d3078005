// Stand-in for the maker's brirelio.Next library: only the members that src/ calls.
using System;
using System.Linq;

namespace brirelio.Next
{
    public static class Extensions
    {
        public static void ShouldBeNotNullArgument(this object value, string name)
            => ArgumentNullException.ThrowIfNull(value, name);

        public static byte[] Combine(this byte[] first, byte[] second)
            => first.Concat(second).ToArray();

        public static string ToHexString(this byte[] bytes)
            => Convert.ToHexString(bytes);

        public static string WriteLine(this string line, string category)
        {
            Console.WriteLine($"[{category}] {line}");
            return line;
        }
    }
}

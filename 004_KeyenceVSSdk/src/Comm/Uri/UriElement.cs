/*
 * Provides the base for URI segments: a value object wrapping one string, compared and hashed by
 * that string, plus a helper that joins two strings with a single slash.
 */
using Keyence.VSSdk.Framework;
using System.Diagnostics.CodeAnalysis;

namespace Keyence.VSSdk.Comm.Uri
{
    internal abstract class UriElement : ValueObjectBase<UriElement>
    {
        public const string DelimiterString = "/";
        public const char DelimterValue = '/';

        public string Value { get; }

        protected UriElement(string value)
        {
            Value = value;
        }

        public static string Combine(string lhs, string rhs)
        {
            string combined = lhs;
            if (!combined.EndsWith(DelimiterString))
            {
                combined += DelimiterString;
            }
            combined += rhs;
            return combined;
        }

        protected override bool EqualsCore(UriElement other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}

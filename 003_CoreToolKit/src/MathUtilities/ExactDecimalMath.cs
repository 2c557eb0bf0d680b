/*
 * Computes sums of products and ratios of products of decimal values exactly: each decimal is
 * unpacked into its 96-bit integer coefficient and base-ten scale, all arithmetic runs on
 * BigInteger, and rounding happens once at the end. RoundSumOfProducts aligns the scales of its
 * terms, adds them, then rounds through RoundCoefficient. RoundProductRatio gets its two products
 * from Decompose and rounds the division inline. Both pack the final coefficient and scale back
 * into a decimal through CreateDecimal. The static fields are read-only, so calls share no mutable
 * state.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace CoreToolKit.MathUtilities
{
    /// <summary>Arithmétique <see cref="decimal"/> exacte sans annulation flottante.</summary>
    public static class ExactDecimalMath
    {
        /// <summary>Nombre de termes additionnés au plus pour protéger la mémoire.</summary>
        public const int MaximumTerms = 256;
        /// <summary>Nombre de facteurs accepté dans un même terme.</summary>
        public const int MaximumFactorsPerTerm = 16;
        /// <summary>
        /// The largest magnitude a decimal's 96-bit coefficient can hold, 2^96 - 1; CreateDecimal
        /// rejects anything above it.
        /// </summary>
        private static readonly BigInteger MaximumCoefficient = ((BigInteger)1 << 96) - BigInteger.One;
        /// <summary>
        /// Keeps the low 32 bits, so the coefficient can be cut into the three words a decimal
        /// stores.
        /// </summary>
        private static readonly BigInteger WordMask = new BigInteger(uint.MaxValue);

        /// <summary>
        /// Additionne une séquence de termes puis arrondit une seule fois le résultat.
        /// </summary>
        public static decimal RoundSumOfProducts(IEnumerable<IEnumerable<decimal>> terms, int decimalPlaces, MidpointRounding rounding)
        {
            // Applies the default limit of MaximumTerms, which is 256.
            return RoundSumOfProducts(terms, decimalPlaces, rounding, MaximumTerms);
        }

        /// <summary>
        /// Additionne une séquence bornée de termes puis arrondit une seule fois.
        /// </summary>
        public static decimal RoundSumOfProducts(IEnumerable<IEnumerable<decimal>> terms, int decimalPlaces, MidpointRounding rounding, int maximumTerms)
        {
            if (terms == null) throw new ArgumentNullException(nameof(terms));
            if (decimalPlaces < 0 || decimalPlaces > 28) throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
            if (rounding != MidpointRounding.ToEven && rounding != MidpointRounding.AwayFromZero) throw new ArgumentOutOfRangeException(nameof(rounding));
            // A limit of zero turns the term count check off, because the check below only runs
            // when the limit is positive.
            if (maximumTerms < 0) throw new ArgumentOutOfRangeException(nameof(maximumTerms));

            BigInteger total = BigInteger.Zero;
            int totalScale = 0;
            int count = 0;
            foreach (IEnumerable<decimal> term in terms)
            {
                if (maximumTerms > 0 && ++count > maximumTerms) throw new ArgumentException("Le nombre maximal de termes est dépassé.", nameof(terms));

                if (term == null) throw new ArgumentException(
                    "Un terme de la somme est absent.",
                    nameof(terms));

                BigInteger product = BigInteger.One;
                int productScale = 0;
                int factorCount = 0;
                foreach (decimal factor in term)
                {
                    if (++factorCount > MaximumFactorsPerTerm) throw new ArgumentException("Le nombre maximal de facteurs est dépassé.", nameof(terms));
                    int[] bits = decimal.GetBits(factor);
                    // Rebuilds the unsigned coefficient from the three low words of
                    // decimal.GetBits; for example, 1.25 gives 125 with scale 2.
                    BigInteger value = new BigInteger((uint)bits[0]) + (new BigInteger((uint)bits[1]) << 32) + (new BigInteger((uint)bits[2]) << 64);
                    product *= (bits[3] < 0) ? -value : value;
                    // The scale sits in bits 16–23 of the flags word, and the sign bit makes the
                    // word negative. Scales add when factors multiply: 1.5 × 0.25 becomes 15 × 25
                    // = 375 at scale 1 + 2 = 3, which is 0.375.
                    productScale += (bits[3] >> 16) & 0xff;
                }

                // Normalise seulement l'échelle : aucun arrondi intermédiaire n'est effectué.
                if (productScale > totalScale)
                {
                    // Whichever side has the smaller scale is multiplied up, so nothing is lost.
                    // For example, 375 at scale 3 plus 2 at scale 0 becomes 375 + 2000 = 2375 at
                    // scale 3.
                    total *= PowerOfTen(productScale - totalScale);
                    totalScale = productScale;
                }
                else product *= PowerOfTen(totalScale - productScale);
                total += product;
            }

            // With no terms, the total is zero at scale 0, and the result is zero carrying
            // decimalPlaces of scale.
            return CreateDecimal(RoundCoefficient(total, totalScale, decimalPlaces, rounding), decimalPlaces);
        }

        private static BigInteger RoundCoefficient(BigInteger coefficient, int sourceScale, int targetScale, MidpointRounding rounding)
        {
            // Widening the scale needs no rounding; the coefficient is only multiplied.
            if (sourceScale <= targetScale) return coefficient * PowerOfTen(targetScale - sourceScale);
            BigInteger divisor = PowerOfTen(sourceScale - targetScale), quotient = BigInteger.DivRem(coefficient, divisor, out BigInteger remainder);
            // DivRem truncates toward zero, and the remainder takes the coefficient's sign.
            // Doubling the absolute remainder and comparing it with the divisor tells whether the
            // dropped part is below, at or above one half.
            int comparison = (BigInteger.Abs(remainder) * 2).CompareTo(divisor);
            // Adding the sign moves the result away from zero. For example, 2375 at scale 3
            // rounded to 2 places is 237 with remainder 5, a tie; 237 is odd, so both modes give
            // 238. For -2365 under ToEven, -236 is even and stays.
            if (comparison > 0 || (comparison == 0 && (rounding == MidpointRounding.AwayFromZero || !quotient.IsEven))) quotient += coefficient.Sign;
            return quotient;
        }

        private static decimal CreateDecimal(BigInteger coefficient, int scale)
        {
            bool negative = coefficient.Sign < 0;
            BigInteger value = BigInteger.Abs(coefficient);
            // Trailing zero digits are stripped to shrink an oversized coefficient. The loop stops
            // at the first nonzero digit, so the value never changes.
            while (value > MaximumCoefficient && scale > 0)
            {
                BigInteger quotient = BigInteger.DivRem(value, 10, out BigInteger rounded);
                if (!rounded.IsZero) break;
                value = quotient;
                scale--;
            }
            if (value > MaximumCoefficient) throw new OverflowException("Le résultat arrondi ne peut pas être représenté exactement par decimal.");
            uint low = (uint)(value & WordMask);
            // The unchecked casts reinterpret each 32-bit word as the signed int the decimal
            // constructor expects.
            int mid = unchecked((int)(uint)((value >> 32) & WordMask)), hi = unchecked((int)(uint)((value >> 64) & WordMask));
            return new decimal(unchecked((int)low), mid, hi, negative, (byte)scale);
        }

        private static BigInteger PowerOfTen(int exponent) => BigInteger.Pow(10, exponent);

        /// <summary>Arrondit un produit de numérateurs divisé par un produit de dénominateurs.</summary>
        public static decimal RoundProductRatio(IEnumerable<decimal> numerators, IEnumerable<decimal> denominators, int decimalPlaces, MidpointRounding rounding)
        {
            if (decimalPlaces < 0 || decimalPlaces > 28) throw new ArgumentOutOfRangeException(nameof(decimalPlaces));
            if (rounding != MidpointRounding.ToEven && rounding != MidpointRounding.AwayFromZero) throw new ArgumentOutOfRangeException(nameof(rounding));
            var (numerator, numeratorScale) = Decompose(numerators);
            var (denominator, denominatorScale) = Decompose(denominators);
            if (denominator.IsZero) throw new DivideByZeroException();
            // The quotient (N/10^ns)/(D/10^ds) × 10^p equals N×10^(ds+p)/(D×10^ns). Using absolute
            // values keeps the remainder non-negative, so rounding only ever adds one. For
            // example, 1/3 at 2 places gives 100/3 = 33 remainder 1, which rounds down to 0.33.
            BigInteger scaled = BigInteger.Abs(numerator) * PowerOfTen(denominatorScale + decimalPlaces);
            BigInteger divisor = BigInteger.Abs(denominator) * PowerOfTen(numeratorScale);
            BigInteger quotient = BigInteger.DivRem(scaled, divisor, out BigInteger remainder);
            int comparison = (remainder * 2).CompareTo(divisor);
            if (comparison > 0 || (comparison == 0 && (rounding == MidpointRounding.AwayFromZero || !quotient.IsEven))) quotient += BigInteger.One;
            // The sign is put back as the product of the two signs; a zero numerator yields zero.
            return CreateDecimal(quotient * new BigInteger(numerator.Sign) * new BigInteger(denominator.Sign), decimalPlaces);
        }

        internal static (BigInteger coefficient, int scale) Decompose(IEnumerable<decimal> factors)
        {
            if (factors == null) throw new ArgumentNullException(nameof(factors));
            // An empty sequence yields coefficient 1 at scale 0, so empty denominators divide by
            // one.
            BigInteger result = BigInteger.One; int scale = 0; int count = 0;
            foreach (decimal d in factors)
            {
                if (++count > MaximumFactorsPerTerm) throw new ArgumentException("Le nombre maximal de facteurs est dépassé.", nameof(factors));
                int[] b = decimal.GetBits(d);
                BigInteger value = new BigInteger((uint)b[0]) + (new BigInteger((uint)b[1]) << 32) + (new BigInteger((uint)b[2]) << 64);
                result *= b[3] < 0 ? -value : value; scale += (b[3] >> 16) & 0xff;
            }
            return (result, scale);
        }
    }
}

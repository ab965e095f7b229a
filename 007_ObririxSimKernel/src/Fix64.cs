using System.Runtime.CompilerServices;

namespace Obririx.Sim.Kernel;

/// <summary>
/// 32.32 signed fixed point with saturating arithmetic.
/// </summary>
public readonly struct Fix64 : IEquatable<Fix64>, IComparable<Fix64>
{
    public const int FractionBits = 32;
    private const long OneRaw = 1L << FractionBits;

    public static readonly Fix64 Zero = new(0);
    public static readonly Fix64 One = new(OneRaw);
    public static readonly Fix64 Half = new(OneRaw / 2);
    public static readonly Fix64 MaxValue = new(long.MaxValue);
    public static readonly Fix64 MinValue = new(long.MinValue);
    public static readonly Fix64 Epsilon = new(1);

    public readonly long Raw;

    private Fix64(long raw) => Raw = raw;

    public static Fix64 FromRaw(long raw) => new(raw);

    public static Fix64 FromInt(long value)
    {
        // saturate: the left shift would wrap a large proposed value to a
        // NEGATIVE raw
        if (value > int.MaxValue)
        {
            return MaxValue;
        }
        if (value < int.MinValue)
        {
            return MinValue;
        }
        // Value is within int range here, so the shift fits: int.MaxValue << 32 stays below
        // long.MaxValue. FromInt(3) gives raw 3 * 2^32.
        return new Fix64(checked(value << FractionBits));
    }

    /// <summary>Ratio numerator / denominator, rounded toward negative infinity. Saturates at the representable range.</summary>
    public static Fix64 FromRatio(long numerator, long denominator)
        => Divide128((Int128)numerator << FractionBits, denominator);

    public static Fix64 operator +(Fix64 a, Fix64 b)
    {
        var sum = a.Raw + b.Raw;
        // overflow when operands share a sign and the sum's sign differs
        if (((a.Raw ^ sum) & (b.Raw ^ sum)) < 0)
        {
            // On overflow both operands have a's sign, so a's sign picks the bound.
            return a.Raw >= 0 ? MaxValue : MinValue;
        }
        return new Fix64(sum);
    }

    public static Fix64 operator -(Fix64 a, Fix64 b)
    {
        // a - b overflows when the operand signs differ and the result sign
        // differs from a's (the subtraction analog of addition's rule)
        var difference = a.Raw - b.Raw;
        if (((a.Raw ^ b.Raw) & (a.Raw ^ difference)) < 0)
        {
            // On overflow the true difference has a's sign, so a's sign picks the bound.
            return a.Raw >= 0 ? MaxValue : MinValue;
        }
        return new Fix64(difference);
    }

    /// <summary>Saturates: -MinValue would wrap back to MinValue.</summary>
    public static Fix64 operator -(Fix64 a) => a.Raw == long.MinValue ? MaxValue : new Fix64(-a.Raw);

    /// <summary>
    /// A 64x64 product always fits Int128, and the arithmetic right shift floors. Half * Half is
    /// (2^31 * 2^31) &gt;&gt; 32 = 2^30 raw, which is 0.25.
    /// </summary>
    public static Fix64 operator *(Fix64 a, Fix64 b)
        => Saturate(((Int128)a.Raw * b.Raw) >> FractionBits);

    /// <summary>Rounds toward negative infinity. Saturates at the representable range.</summary>
    public static Fix64 operator /(Fix64 a, Fix64 b)
    {
        if (b.Raw == 0)
        {
            throw new DivideByZeroException("Fix64 division by zero");
        }
        // Pre-shifting the dividend keeps 32 fraction bits in the quotient. One / FromInt(3) is
        // floor(2^64 / (3 * 2^32)) = 1431655765 raw.
        return Divide128(((Int128)a.Raw << FractionBits), b.Raw);
    }

    public static Fix64 operator *(Fix64 a, long k)
        => Saturate((Int128)a.Raw * k);

    public static bool operator ==(Fix64 a, Fix64 b) => a.Raw == b.Raw;
    public static bool operator !=(Fix64 a, Fix64 b) => a.Raw != b.Raw;
    public static bool operator <(Fix64 a, Fix64 b) => a.Raw < b.Raw;
    public static bool operator >(Fix64 a, Fix64 b) => a.Raw > b.Raw;
    public static bool operator <=(Fix64 a, Fix64 b) => a.Raw <= b.Raw;
    public static bool operator >=(Fix64 a, Fix64 b) => a.Raw >= b.Raw;

    /// <summary>Floor to integer, exact (two's complement shift).</summary>
    public long FloorToInt() => Raw >> FractionBits;

    /// <summary>
    /// Adds one less than OneRaw before flooring. Int128 keeps values near MaxValue from wrapping.
    /// </summary>
    public long CeilingToInt() => (long)(((Int128)Raw + (OneRaw - 1)) >> FractionBits);

    /// <summary>
    /// Negating in Int128 keeps MinValue from wrapping. 2.5 rounds to 3 and -2.5 rounds to -3.
    /// </summary>
    public long RoundToInt()
    {
        // round half away from zero
        return Raw < 0
            ? -(long)((-(Int128)Raw + (OneRaw / 2)) >> FractionBits)
            : (long)(((Int128)Raw + (OneRaw / 2)) >> FractionBits);
    }

    public Fix64 Abs() => Raw < 0 ? -this : this;

    /// <summary>Integer sqrt of the shifted 128-bit value, truncated.</summary>
    public Fix64 Sqrt()
    {
        if (Raw < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Raw), "Fix64.Sqrt of a negative value");
        }
        // sqrt(raw / 2^32) = sqrt(raw * 2^32) / 2^32
        var n = (UInt128)(ulong)Raw << FractionBits;
        // Raw is non-negative here, so the ulong cast keeps its value. The root of a value below
        // 2^95 is below 2^48 and fits in long.
        return new Fix64((long)ISqrt(n));
    }

    public static Fix64 Min(Fix64 a, Fix64 b) => a.Raw <= b.Raw ? a : b;
    public static Fix64 Max(Fix64 a, Fix64 b) => a.Raw >= b.Raw ? a : b;
    public static Fix64 Clamp(Fix64 v, Fix64 lo, Fix64 hi) => v.Raw < lo.Raw ? lo : v.Raw > hi.Raw ? hi : v;

    private static Fix64 Saturate(Int128 v)
    {
        if (v > long.MaxValue)
        {
            return MaxValue;
        }
        if (v < long.MinValue)
        {
            return MinValue;
        }
        return new Fix64((long)v);
    }

    // 128-bit / 64-bit division rounding toward negative infinity, saturating
    private static Fix64 Divide128(Int128 num, long den)
    {
        if (den == 0)
        {
            throw new DivideByZeroException("Fix64 division by zero");
        }
        // num is a long shifted by at most 32 bits, so the Int128 quotient cannot overflow before
        // Saturate. -7 / 2 gives q = -3 and r = -1, which floors to -4.
        var q = num / den;
        var r = num % den;
        // Int128 '/' truncates; step down when the signs differ to floor
        if (r != 0 && ((r < 0) != (den < 0)))
        {
            q -= 1;
        }
        return Saturate(q);
    }

    private static ulong ISqrt(UInt128 n)
    {
        if (n == 0)
        {
            return 0;
        }
        UInt128 x = n;
        // Newton iteration from above. It stops when the estimate no longer decreases, leaving
        // floor(sqrt(n)).
        UInt128 y = (x + 1) >> 1;
        while (y < x)
        {
            x = y;
            y = (x + n / x) >> 1;
        }
        return (ulong)x;
    }

    public bool Equals(Fix64 other) => Raw == other.Raw;
    public override bool Equals(object? obj) => obj is Fix64 f && f.Raw == Raw;
    public override int GetHashCode() => Raw.GetHashCode();
    public int CompareTo(Fix64 other) => Raw.CompareTo(other.Raw);

    public override string ToString()
    {
        // exact finite decimal: integer part + up to 32 fractional digits
        const long Scale = 1L << FractionBits;
        Int128 raw = Raw;
        bool neg = raw < 0;
        if (neg)
        {
            // Negated in Int128 so long.MinValue does not wrap.
            raw = -raw;
        }

        Int128 intPart = raw >> FractionBits;
        Int128 frac = raw & (Scale - 1);
        var s = intPart.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (frac != 0)
        {
            // 32 fractional bits need up to 32 decimal digits
            var sb = new System.Text.StringBuilder(s.Length + 1 + FractionBits).Append(s).Append('.');
            var f = (long)frac; // < 2^32: *10 cannot overflow
            while (f != 0)
            {
                f *= 10;
                // f is below 10 * 2^32, so the high part is a single decimal digit. Each multiply
                // by 10 adds a trailing zero bit, so f reaches zero within 32 digits.
                sb.Append((char)('0' + (f >> FractionBits)));
                f &= Scale - 1;
            }
            s = sb.ToString();
        }
        return neg ? "-" + s : s;
    }
}

public static class IntMath
{
    public static int Min(int a, int b) => a <= b ? a : b;
    public static int Max(int a, int b) => a >= b ? a : b;
    public static long Min(long a, long b) => a <= b ? a : b;
    public static long Max(long a, long b) => a >= b ? a : b;
    public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    public static long Clamp(long v, long lo, long hi) => v < lo ? lo : v > hi ? hi : v;
    public static int Abs(int v) => v < 0 ? -v : v;
    public static long Abs(long v) => v < 0 ? -v : v;

    /// <summary>Floor division for negative numerators (C# truncates toward zero).</summary>
    public static long FloorDiv(long a, long b)
    {
        // b == 0 throws DivideByZeroException. FloorDiv(-7, 2) is -4, not -3.
        var q = a / b;
        if (a % b != 0 && (a < 0) != (b < 0))
        {
            q -= 1;
        }
        return q;
    }

    /// <summary>Non-negative modulo for the torus: result is in [0, b) for b &gt; 0.</summary>
    public static long Mod(long a, long b)
    {
        // C# % keeps the sign of a, so adding b moves a negative remainder into [0, b). Mod(-1, 5)
        // is 4.
        var r = a % b;
        return r < 0 ? r + b : r;
    }
}

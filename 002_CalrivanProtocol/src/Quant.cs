namespace Calrivan.Protocol;

/// <summary>
/// Wire quantization: millimetres cross the wire as 16-bit fixed point with
/// 1/32 metre per unit ("steps").
/// </summary>
public static class Quant
{
    public const int StepsPerMetre = 32;

    /// <summary>
    /// Truncates toward zero, e.g. 1000 mm gives 32 and 31 mm gives 0. The long product avoids int
    /// overflow. Negative input, or 2048000 mm and above, wraps in the ushort cast.
    /// </summary>
    public static ushort Q(int mm) => (ushort)(mm * (long)StepsPerMetre / 1000);
    public static int Mm(ushort q) => (int)((q * 1000L + 500) / StepsPerMetre);
}

/*
 * Formats byte counts with decimal (1000-based) units for display, in a detailed form and a
 * compact form.
 */
namespace VelviRix.App.Core;

public static class ByteFormat
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    public static string Format(long bytes)
    {
        if (bytes <= 0)
        {
            // Bytes are never shown: values under 1000 become fractional KB (500 gives 0.5 KB),
            // and 0 or negatives give 0 KB.
            return "0 KB";
        }
        double value = bytes;
        var unit = 0;
        while (value >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        if (unit == 0)
        {
            value /= 1000;
            unit = 1;
        }
        // Decimals shrink as the number grows: 1,234,567 gives 1.23 MB, 12,345,678 gives 12.3 MB
        // and 123,456,789 gives 123 MB.
        var number = value >= 100 ? value.ToString("0") : value >= 10 ? value.ToString("0.#") : value.ToString("0.##");
        return number + " " + Units[unit];
    }

    // Compact form; the number comes before the unit so a clipped cell keeps
    // its meaning.
    public static string Short(long bytes)
    {
        if (bytes <= 0)
        {
            return "0";
        }
        double value = bytes;
        var unit = 0;
        while (value >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // Unlike Format, small values stay in bytes: 999 gives 999 B and 1,500 gives 1.5 KB.
        return (value >= 10 ? value.ToString("0") : value.ToString("0.#")) + " " + Units[unit];
    }
}

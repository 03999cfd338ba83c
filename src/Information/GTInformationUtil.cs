/*
 * Formats a byte count with a 1024-based unit and comma grouping; e.g. 1536 gives i = 1 and "1.5
 * KB", while zero or negative input gives "0".
 */
using System;
using System.Globalization;

namespace dalsavik.Information;

public static class GTInformationUtil
{
    public static string GetSizeWithUnit(long bytes)
    {
        if (bytes <= 0) return "0";
        string[] suffix = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
        var i = (int)Math.Floor(Math.Log10(bytes) / Math.Log10(1024));
        decimal d = Convert.ToDecimal(bytes / Math.Pow(1024, i));
        var info = new NumberFormatInfo() { NumberDecimalSeparator = "." };
        return d.ToString("#,##0.#", info) + " " + suffix[i];
    }
}

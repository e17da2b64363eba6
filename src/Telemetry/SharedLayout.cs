/*
 * Defines constants for a shared telemetry layout, plus helpers that parse key=value text and
 * decode zero-terminated UTF-8 buffers.
 */
using System;
using System.Collections.Generic;

namespace PELDENIX.Tracker2.Telemetry;

public static class SharedLayout
{
    public const string MapName = "Local\\PELDENIXTelemetryV2";
    public const uint Magic = 0x324A4A56;
    public const uint Version = 3;
    public const int EventRing = 32;
    public const int SeqOffset = 8;
    public const int ExpectedSize = 20968;

    public static Dictionary<string, string> Attrs(string raw, char sep)
    {
        var d = new Dictionary<string, string>();
        foreach (var part in raw.Split(sep, StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            // Parts lacking '=' or with an empty key are skipped, and a repeated key keeps its
            // last value: "a=1;b;a=2" gives {a:2}.
            if (i > 0) d[part[..i].Trim()] = part[(i + 1)..].Trim();
        }

        return d;
    }

    public static string Str(byte[]? b)
    {
        if (b == null) return "";
        // Decoding stops at the first zero byte, or uses the whole array if none exists.
        var t = Array.IndexOf<byte>(b, 0);
        return System.Text.Encoding.UTF8.GetString(b, 0, t < 0 ? b.Length : t);
    }
}

using System;
using System.Linq;

namespace QuanoRio;

/// <summary>
/// Solverix Gen3 protocol constants and helpers.
/// </summary>
public static class Gen3Protocol
{
    /// <summary>Serial link speed (38400 baud).</summary>
    public const int BaudRate = 38400;

    /// <summary>
    /// No status for this long means push is off or the link/receiver is dead.
    /// </summary>
    public const int MaxSilenceMs = 6000;

    /// <summary>Known firmware tokens.</summary>
    public static readonly string[] Gen3Firmware = { "TS_GEN2.5", "TS_GEN3" };
    public static readonly string[] Gen2Firmware = { "TS_GEN2", "gen2" };

    /// <summary>Classifies the "FW?" response.</summary>
    public static string ClassifyFirmware(string raw, out string fw)
    {
        fw = "";
        if (string.IsNullOrWhiteSpace(raw)) return "Yanıt yok";
        int i = raw.IndexOf("FW?", StringComparison.Ordinal);
        // Text after the first "FW?" echo is the firmware token; with no echo the whole reply is
        // used. fw is the trimmed text even when unrecognised.
        string text = (i < 0 ? raw : raw[(i + 3)..]).Trim();
        fw = text;
        // Gen3 is tested before Gen2 because "TS_GEN2.5" also starts with "TS_GEN2" and would
        // otherwise classify as Gen2.
        if (Gen3Firmware.Any(v => text.StartsWith(v, StringComparison.OrdinalIgnoreCase))) return "Gen3";
        if (Gen2Firmware.Any(v => text.StartsWith(v, StringComparison.OrdinalIgnoreCase))) return "Gen2";
        return "Tanınmayan";
    }

    public const int NodeBadTimesAllowed = 1;
}

/*
 * Turns a serial character stream into typed packets. Feed keeps unconsumed input in a buffer
 * across calls and cuts out SOH…EOT frames for ParseFrame. Text before a frame, and complete
 * newline-ended lines, go to FlushText, which makes judge hits, hits or plain text packets from
 * them. Partial frames and partial lines wait in the buffer for the next chunk. The static
 * ExplainText and Printable helpers format text replies for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuanoRio;

public abstract record Packet;
/// <summary>
/// Each flag reads one status character: for example Comm '2' makes HeadOffline true but
/// BodyOffline false, and Battery '1' passes the body battery check but fails the head one.
/// </summary>
public sealed record AthleteStatus(bool Blue, int Group, char Comm, char Conn, char Battery, string Raw) : Packet
{
    public string Name => $"{(Blue ? "Mavi" : "Kırmızı")} {Group}. sporcu";
    public bool BodyOffline => Comm == '1';
    public bool HeadOffline => Comm is '1' or '2';
    public bool BodySensorOk => Conn is '0' or '2';
    public bool HeadSensorOk => Conn == '0';
    public bool BodyBatteryOk => Battery is '0' or '1';
    public bool HeadBatteryOk => Battery is '0' or '2';
}
public sealed record JudgeStatus(string Values, string Raw) : Packet;
public sealed record HitPacket(string Source, int Group, int Value, int? ContactTime, string Raw) : Packet
{
    /// <summary>bp/rp or value in 16000-18000 => punch, otherwise technical.</summary>
    public bool IsPunch => Source is "bp" or "rp" || (Value is >= 16000 and <= 18000);
    /// <summary>
    /// Source is always one of the six HitRx codes, so index 0 and 1 exist; for a non-punch "rh"
    /// with value 500, Kind is "kafa", while "bh" with value 17000 counts as a punch.
    /// </summary>
    public bool Blue => Source[0] == 'b';
    public string Kind => IsPunch ? "yumruk" : Source[1] == 'h' ? "kafa" : "gövde";
}
public sealed record JudgeHitPacket(int Judge, string Bits, string Raw) : Packet
{
    /// <summary>
    /// Only patterns with exactly one set bit are named; any other pattern, such as two buttons at
    /// once, yields the unknown-button text.
    /// </summary>
    public string Meaning => Bits switch
    {
        "100000" => "mavi kafa teknik",
        "010000" => "mavi gövde teknik",
        "001000" => "mavi yumruk",
        "000100" => "kırmızı kafa teknik",
        "000010" => "kırmızı gövde teknik",
        "000001" => "kırmızı yumruk",
        _ => "bilinmeyen düğme"
    };
}
public sealed record TextPacket(string Text) : Packet;

/// <summary>
/// Incremental decoder for the Gen3 link arriving on a serial stream: raw status text
/// lines, binary SOH/EOT framed status and judge hit packets.
/// </summary>
public sealed class PacketDecoder
{
    /// <summary>
    /// Holds input not yet turned into packets; it persists between Feed calls.
    /// </summary>
    private readonly StringBuilder buf = new();
    private const char Soh = '\x01', Stx = '\x02', Eot = '\x04';

    /// <summary>
    /// Anchored at the start only, so text after the value or contact time is ignored.
    /// </summary>
    static readonly Regex HitRx = new(@"^(?<src>bb|bh|rb|rh|bp|rp)(?<g>[1-6])\s+(?<v>\d+)(?:\s+(?<t>\d+))?", RegexOptions.Compiled);
    static readonly Regex JudgeHitRx = new(@"^j(?<n>[1-3])\s+(?<bits>[01]{6})", RegexOptions.Compiled);

    /// <summary>
    /// Counts every frame with at least one STX separator, including frames whose type or contents
    /// are then reported as malformed or unknown.
    /// </summary>
    public int StatusFrames { get; private set; }

    /// <summary>Feed arbitrary chunk; returns packets fully parsed from the stream so far.</summary>
    public List<Packet> Feed(string chunk)
    {
        var result = new List<Packet>();
        buf.Append(chunk);
        while (true)
        {
            string s = buf.ToString();
            // Frames are taken one per loop pass, and any text ahead of a frame is flushed as
            // final, so an unterminated line before a frame is still emitted.
            int soh = s.IndexOf(Soh);
            if (soh < 0) break;
            if (soh > 0) FlushText(s[..soh], result, final: true);
            int eot = s.IndexOf(Eot, soh);
            // Without an EOT the frame is incomplete, so only the part from SOH onward is kept;
            // past 2048 characters it is dropped so that a lost EOT cannot grow the buffer without
            // limit.
            if (eot < 0) { buf.Clear(); buf.Append(s[soh..]); if (buf.Length > 2048) buf.Clear(); return result; }
            ParseFrame(s[(soh + 1)..eot], result);
            // Whatever follows the EOT becomes the buffer, and the loop scans it again for the
            // next frame.
            buf.Clear(); buf.Append(s[(eot + 1)..]);
        }
        string rest = buf.ToString();
        // Only text up to the last newline is parsed; for "ok\r\nbb1 1" the "ok" line is emitted
        // and "bb1 1" waits for more input.
        int nl = rest.LastIndexOf('\n');
        if (nl < 0)
        {
            // No line ending yet - keep waiting, but a stale unterminated fragment would
            // wedge parsing forever, so cap it.
            if (rest.Length > 512) { FlushText(rest, result, final: true); buf.Clear(); }
            return result;
        }
        FlushText(rest[..(nl + 1)], result, final: false);
        buf.Clear(); buf.Append(rest[(nl + 1)..]);
        return result;
    }

    /// <summary>Line-oriented text (CR/LF-framed feed and plain AT replies).</summary>
    private void FlushText(string text, List<Packet> result, bool final)
    {
        // Treat CR/LF as separators.
        foreach (var raw in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string ln = raw.Trim();
            if (ln.Length == 0) continue;
            ln = ln.TrimStart('@'); // echoed commands are prefixed with @
            var jm = JudgeHitRx.Match(ln);
            if (jm.Success) { result.Add(new JudgeHitPacket(int.Parse(jm.Groups["n"].Value), jm.Groups["bits"].Value, ln)); continue; }
            var hm = HitRx.Match(ln);
            // A value or contact time too long for an int is line noise and falls through to text.
            int t = 0;
            // When the contact time group is absent, t keeps its 0 but the packet receives null.
            if (hm.Success && int.TryParse(hm.Groups["v"].Value, out int v) && (!hm.Groups["t"].Success || int.TryParse(hm.Groups["t"].Value, out t)))
            {
                result.Add(new HitPacket(hm.Groups["src"].Value, int.Parse(hm.Groups["g"].Value), v,
                    hm.Groups["t"].Success ? t : null, ln));
                continue;
            }
            result.Add(new TextPacket(Printable(ln)));
        }
    }

    private void ParseFrame(string content, List<Packet> result)
    {
        // For "cb" STX "012,3" the part "012,3" gives Comm '0', Conn '1', Battery '2' and athlete
        // 3.
        var parts = content.Split(Stx);
        if (parts.Length < 2) { result.Add(new TextPacket("Bozuk durum paketi: " + Printable(content))); return; }
        StatusFrames++;
        switch (parts[0])
        {
            case "cj":
                // A judge status must be exactly three characters.
                if (parts[1].Length == 3) result.Add(new JudgeStatus(parts[1], content));
                else result.Add(new TextPacket("Bozuk hakem paketi: " + Printable(content)));
                break;
            case "cb" or "cr":
                foreach (var p in parts.Skip(1))
                {
                    if (p.Length == 5 && p[3] == ',' && int.TryParse(p[4..], out int g))
                        result.Add(new AthleteStatus(parts[0] == "cb", g, p[0], p[1], p[2], content));
                    else result.Add(new TextPacket("Bozuk sporcu paketi: " + Printable(p)));
                }
                break;
            default:
                result.Add(new TextPacket("Tanınmayan durum paketi: " + Printable(content)));
                break;
        }
    }

    public static string Printable(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
            sb.Append(c is >= ' ' and < (char)127 ? c.ToString() : $"<{(int)c:X2}>");
        return sb.ToString();
    }

    /// <summary>Explains known AT replies (registered ID queries, counts) for the operator.</summary>
    /// <returns>explanation, or null when there's nothing useful to add</returns>
    public static string? ExplainText(string line)
    {
        line = line.TrimStart('@').Trim();
        // Echoed queries and separator lines return an empty string, which is distinct from the
        // null returned for unexplained lines.
        if (Regex.IsMatch(line, @"^(FW\?|txid\?|judge\?|showID\?|hitthresh\?|group\?|\*{3}\d?|-{3})$", RegexOptions.IgnoreCase)) return "";
        var sm = Regex.Match(line, @"^(bb|bh|rb|rh)(\d)(.*)$");
        if (sm.Success)
        {
            string slot = sm.Groups[1].Value switch { "bb" => "Mavi gövde", "bh" => "Mavi kafa", "rb" => "Kırmızı gövde", _ => "Kırmızı kafa" };
            // The reported digit is shown plus one, so "bh0" reads as athlete 1; an empty or "0"
            // tail is shown as unassigned.
            int g = int.Parse(sm.Groups[2].Value) + 1;
            string tail = sm.Groups[3].Value.Trim();
            return $"Alıcıda kayıtlı verici: {slot}, {g}. sporcu, ID = {(tail.Length == 0 || tail == "0" ? "(atanmamış)" : tail)}";
        }
        var jm = Regex.Match(line, @"^j([1-3])=(.*)$");
        if (jm.Success)
        {
            string n = jm.Groups[1].Value, v = jm.Groups[2].Value.Trim();
            return "Alıcıda kayıtlı hakem " + n + " ID = " + (v is "" or "0" ? "(atanmamış)" : v);
        }
        var cm = Regex.Match(line, @"^(?:JudgeCount|judge)=(\d+)$", RegexOptions.IgnoreCase);
        if (cm.Success) return "Alıcıda hakem sayısı = " + cm.Groups[1].Value;
        // Checked only after the slot, judge and count patterns have failed.
        if (line.Contains("TS_GEN", StringComparison.OrdinalIgnoreCase) || line.StartsWith("FW?")) return "Alıcı yazılım sürümü: " + line.Replace("FW?", "").Trim();
        if (line.Contains("invalid command", StringComparison.OrdinalIgnoreCase)) return "Alıcı bu komutu tanımadı (invalid command)";
        return null;
    }
}

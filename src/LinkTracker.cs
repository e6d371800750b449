/*
 * Keeps per-athlete state keyed by name and turns each status packet into log lines only for the
 * link, sensor and battery codes that changed since that name's previous packet. Update should run
 * once per packet: it counts packets and bad packets and stores the latest codes. Summary later
 * reads the same dictionary and reports each name's bad-packet share in name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuanoRio;

/// <summary>Sporcu başına link, sensör ve pil durumu değişimlerini izler.
///
/// ÖNEMLİ: bunlar GERİ BİLDİRİM değil, yalnız teşhisten ibarettir.
/// Buradan kulvar silme/ekleme, ekipman atama, detection reset ya da telemetri
/// gönderimi TETİKLENMEZ — yalnız log satırı eklenir.</summary>
public sealed class LinkTracker
{
    /// <summary>
    /// Codes start as '?' meaning not yet seen, so a name's first packet differs from them unless
    /// it also carries '?'.
    /// </summary>
    private sealed class State
    {
        public int Frames;
        public int BadFrames;
        public char Comm = '?';
        public char Conn = '?';
        public char Battery = '?';
        public DateTime FirstSeen = DateTime.Now;
    }

    private readonly Dictionary<string, State> states = new();

    /// <summary>Bu paketteki DEĞİŞEN link/pil durumları için yalnız
    /// kullanıcının gözüne hitap eden tek satırlık metinler döndürür.
    /// Boşsa değişen bir durum yoktur.</summary>
    public List<string> Update(AthleteStatus s)
    {
        var lines = new List<string>();

        // Names are matched exactly; the first packet for a name creates its entry.
        if (!states.TryGetValue(s.Name, out var st))
            states[s.Name] = st = new State();

        st.Frames++;
        // Any communication code other than '0', unknown ones included, counts as a bad packet.
        if (s.Comm != '0') st.BadFrames++;

        // Unlike the other two codes, a first packet with a healthy '0' still produces a line
        // here.
        if (s.Comm != st.Comm)
        {
            lines.Add(s.Comm switch
            {
                '0' => $"✓ {s.Name}: gövde ve kafa vericisi alınıyor.",
                '1' => $"✗ {s.Name}: gövde VE kafa vericisi alınmıyor (RF bağlantısı yok). TkStrike bu tek paketle bile bağlantı koptu der.",
                '2' => $"✗ {s.Name}: kafa vericisi alınmıyor (gövde tamam).",
                _ => $"? {s.Name}: bilinmeyen bağlantı kodu '{s.Comm}'.",
            });
            st.Comm = s.Comm;
        }

        if (s.Conn != st.Conn)
        {
            if (s.Conn == '0')
            {
                // Skipping the '?' case keeps a healthy first packet silent; only a recovery after
                // a reported fault is announced.
                if (st.Conn != '?') lines.Add($"✓ {s.Name}: sensör bağlantıları tamam.");
            }
            else
                lines.Add(s.Conn == '2'
                    ? $"⚠ {s.Name}: kafa sensörü bağlı değil / bozuk (gövde tamam)."
                    : $"⚠ {s.Name}: gövde ve kafa sensörü bağlı değil / bozuk.");
            st.Conn = s.Conn;
        }

        if (s.Battery != st.Battery)
        {
            if (s.Battery == '0')
            {
                if (st.Battery != '?') lines.Add($"✓ {s.Name}: piller tamam.");
            }
            else
                lines.Add(s.Battery switch
                {
                    '1' => $"⚠ {s.Name}: KAFA vericisinin pili düşük. Şarj edin.",
                    '2' => $"⚠ {s.Name}: GÖVDE vericisinin pili düşük. Şarj edin.",
                    _ => $"⚠ {s.Name}: gövde ve kafa vericisinin pili düşük. Şarj edin.",
                });
            st.Battery = s.Battery;
        }

        return lines;
    }

    /// <summary>Oturum sonunda özet için.</summary>
    public IEnumerable<string> Summary() =>
        states.OrderBy(k => k.Key).Select(k =>
        {
            var x = k.Value;
            // For example, 200 packets with 3 bad gives 1.5, printed as "%1.5".
            double pct = x.Frames == 0 ? 0 : 100.0 * x.BadFrames / x.Frames;
            return $"  {k.Key}: {x.Frames} paket, {x.BadFrames} tanesinde bağlantı sorunu (%{pct:0.#})";
        });

    /// <summary>
    /// Becomes true after the first Update call.
    /// </summary>
    public bool HasData => states.Count > 0;
}

/*
 * Checks the lines LinkTracker reports for athlete statuses, and its session summary. The first
 * test makes frames with a real PacketDecoder so the tracker sees exactly what the decoder yields.
 * The second builds AthleteStatus values directly to cover faults present in the first status, an
 * unknown link code and two athletes.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace QuanoRio;

public class LinkTrackerTests
{
    [Fact]
    public void Update_ReportsChangesOfStatusFromTheDecoder_AndSummarises()
    {
        // The invariant culture fixes how the summary formats its percentages.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var d = new PacketDecoder();
        var t = new LinkTracker();
        Assert.False(t.HasData);
        string[] Lines(string field) =>
            d.Feed("\u0001cb\u0002" + field + "\u0004").OfType<AthleteStatus>().SelectMany(t.Update).ToArray();

        Assert.Equal(new[] { "✓ Mavi 1. sporcu: gövde ve kafa vericisi alınıyor." }, Lines("000,1"));
        // An unchanged status reports nothing, because only changes are logged.
        Assert.Empty(Lines("000,1"));
        Assert.Equal(new[]
        {
            "✗ Mavi 1. sporcu: kafa vericisi alınmıyor (gövde tamam).",
            "⚠ Mavi 1. sporcu: kafa sensörü bağlı değil / bozuk (gövde tamam).",
            "⚠ Mavi 1. sporcu: GÖVDE vericisinin pili düşük. Şarj edin.",
        }, Lines("222,1"));
        // Recovery gives one good line for each category that had a fault.
        Assert.Equal(new[]
        {
            "✓ Mavi 1. sporcu: gövde ve kafa vericisi alınıyor.",
            "✓ Mavi 1. sporcu: sensör bağlantıları tamam.",
            "✓ Mavi 1. sporcu: piller tamam.",
        }, Lines("000,1"));
        Assert.True(t.HasData);
        // Four updates, and only the "222,1" one had a transmitter down: 1 of 4 is 25%.
        Assert.Equal(new[] { "  Mavi 1. sporcu: 4 paket, 1 tanesinde bağlantı sorunu (%25)" }, t.Summary());
    }

    [Fact]
    public void Update_ReportsFaultsSeenFirst_AndCountsUnknownCodesAsBad()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var t = new LinkTracker();
        // The first status for an athlete reports every fault at once.
        var first = t.Update(new AthleteStatus(false, 2, '1', '1', '1', ""));
        Assert.StartsWith("✗ Kırmızı 2. sporcu: gövde VE kafa vericisi alınmıyor (RF bağlantısı yok).", first[0]);
        Assert.Equal(new[]
        {
            "⚠ Kırmızı 2. sporcu: gövde ve kafa sensörü bağlı değil / bozuk.",
            "⚠ Kırmızı 2. sporcu: KAFA vericisinin pili düşük. Şarj edin.",
        }, first.Skip(1));
        Assert.Equal(new[]
        {
            "? Kırmızı 2. sporcu: bilinmeyen bağlantı kodu '9'.",
            "⚠ Kırmızı 2. sporcu: gövde ve kafa vericisinin pili düşük. Şarj edin.",
        }, t.Update(new AthleteStatus(false, 2, '9', '1', '3', "")));
        // 38 updates here plus the two above make 40 packets. The bad ones are the first update
        // (link code 1) and the unknown code 9, so 2 of 40 gives 5%.
        for (int i = 0; i < 38; i++) t.Update(new AthleteStatus(false, 2, '0', '1', '3', ""));
        t.Update(new AthleteStatus(true, 1, '0', '0', '0', ""));

        Assert.Equal(new[]
        {
            "  Kırmızı 2. sporcu: 40 paket, 2 tanesinde bağlantı sorunu (%5)",
            "  Mavi 1. sporcu: 1 paket, 0 tanesinde bağlantı sorunu (%0)",
        }, t.Summary());
    }
}

/*
 * Feeds PacketDecoder raw receiver text, the way the serial port delivers it, and checks the typed
 * packets Feed returns and their order. The input mixes status frames marked by control bytes with
 * hit, judge and text lines ended by a newline. The tests also cover frames and lines split over
 * calls, the text that reports bad frames, the caps on fragments that never end, the StatusFrames
 * count, and the wording ExplainText gives each kind of reply.
 */
using System.Linq;
using Xunit;

namespace QuanoRio;

public class PacketDecoderTests
{
    [Fact]
    public void Feed_DecodesFramesAndLinesAsTheReceiverSendsThem()
    {
        var d = new PacketDecoder();
        // Two frames, then three lines. The @ before FW? is dropped from the text packet.
        var p = d.Feed("\u0001cb\u0002012,3\u0004\u0001cj\u0002101\u0004bh2 123 45\r\nj2 001000\r\n@FW?\r\n");

        var a = Assert.IsType<AthleteStatus>(p[0]);
        // In the field "012,3" the three digits are the comm, conn and battery codes, and 3 after
        // the comma is the group.
        Assert.Equal((true, 3, '0', '1', '2', "Mavi 3. sporcu"), (a.Blue, a.Group, a.Comm, a.Conn, a.Battery, a.Name));
        Assert.Equal((false, false, false, false, false, true),
            (a.BodyOffline, a.HeadOffline, a.BodySensorOk, a.HeadSensorOk, a.BodyBatteryOk, a.HeadBatteryOk));
        Assert.Equal("101", Assert.IsType<JudgeStatus>(p[1]).Values);
        var h = Assert.IsType<HitPacket>(p[2]);
        Assert.Equal((true, 2, "kafa", 123, (int?)45), (h.Blue, h.Group, h.Kind, h.Value, h.ContactTime));
        var j = Assert.IsType<JudgeHitPacket>(p[3]);
        Assert.Equal((2, "mavi yumruk"), (j.Judge, j.Meaning));
        Assert.Equal("FW?", Assert.IsType<TextPacket>(p[4]).Text);
        Assert.Equal(5, p.Count);
        // The athlete frame and the judge frame both count as status frames.
        Assert.Equal(2, d.StatusFrames);
    }

    [Fact]
    public void Feed_JoinsAFrameAndALineSplitOverCalls()
    {
        var d = new PacketDecoder();
        // The unfinished frame is held until its end byte arrives in the next call, and so is the
        // partial line "rb1 16".
        Assert.Empty(d.Feed("\u0001cr\u000210"));
        var a = Assert.IsType<AthleteStatus>(Assert.Single(d.Feed("0,1\u0004rb1 16")));
        Assert.Equal((false, 1, '1', "Kırmızı 1. sporcu"), (a.Blue, a.Group, a.Comm, a.Name));
        Assert.True(a.BodyOffline && a.HeadOffline);
        // "rb1 16" and "500" join into one line, so the value is 16500.
        Assert.Equal(16500, Assert.IsType<HitPacket>(Assert.Single(d.Feed("500\r\n"))).Value);
        Assert.Empty(d.Feed(""));
    }

    [Fact]
    public void Feed_ReportsBadAndUnknownFrames_CountingOnlyThoseWithAField()
    {
        var d = new PacketDecoder();
        // Four frames: one with no field, one of an unknown type, a judge frame with a bad field,
        // and an athlete frame with two fields. Control bytes in the error text are shown as <02>
        // and similar.
        var p = d.Feed("\u0001cb\u0004\u0001xx\u0002\u0007\u0004\u0001cj\u000212\u0004\u0001cb\u00020000,1\u0002000,2\u0004");

        Assert.Equal(new[] { "Bozuk durum paketi: cb", "Tanınmayan durum paketi: xx<02><07>", "Bozuk hakem paketi: cj<02>12",
            "Bozuk sporcu paketi: 0000,1" }, p.Take(4).Select(x => Assert.IsType<TextPacket>(x).Text));
        Assert.Equal(2, Assert.IsType<AthleteStatus>(p[4]).Group);
        // The frame with no field is not counted, and the other three are.
        Assert.Equal(3, d.StatusFrames);
    }

    [Fact]
    public void Feed_TellsPunchHeadAndBodyHits_AndUnknownJudgeButtons()
    {
        // A value of 16000 on an h line reads as a punch, while 15999 keeps kind kafa.
        var p = new PacketDecoder().Feed("bp1 100\nrh1 16000\nrh1 15999\nrb6 100\nj1 111111\nbb1 99999999999\nbb1 5 99999999999\n");
        var hits = p.Take(4).Select(x => Assert.IsType<HitPacket>(x)).ToList();

        Assert.Equal(new[] { "yumruk", "yumruk", "kafa", "gövde" }, hits.Select(h => h.Kind));
        Assert.Equal(new[] { true, true, false, false }, hits.Select(h => h.IsPunch));
        // Without a second number the contact time stays null.
        Assert.Null(hits[3].ContactTime);
        Assert.Equal("bilinmeyen düğme", Assert.IsType<JudgeHitPacket>(p[4]).Meaning);
        // A value or contact time too long for an int is noise: shown as text, and the chunk's other packets survive.
        Assert.Equal(new[] { "bb1 99999999999", "bb1 5 99999999999" }, p.Skip(5).Select(x => Assert.IsType<TextPacket>(x).Text));
    }

    [Fact]
    public void Feed_FlushesTextBeforeAFrame_AndCapsFragmentsThatNeverEnd()
    {
        var d = new PacketDecoder();
        var p = d.Feed("ok\u0001cj\u0002000\u0004");
        Assert.Equal("ok", Assert.IsType<TextPacket>(p[0]).Text);
        Assert.IsType<JudgeStatus>(p[1]);

        // A line that passes the cap without an end is emitted as one text packet.
        Assert.Single(d.Feed(new string('x', 513)));
        // A frame that grows past the cap is dropped without a packet, so its end byte arrives
        // later as stray text.
        Assert.Empty(d.Feed("\u0001cb\u0002000,1" + new string('x', 2048)));
        Assert.Equal("<04>", Assert.IsType<TextPacket>(Assert.Single(d.Feed("\u0004\r\n"))).Text);
        // Only the cj frame from the start of this test was counted.
        Assert.Equal(1, d.StatusFrames);
    }

    [Fact]
    public void ExplainText_ExplainsRepliesAsFeedReturnsThem()
    {
        // The echoed query explains to an empty string, and the registration line to its
        // transmitter.
        var texts = new PacketDecoder().Feed("@txid?\r\nbb0 1234\r\n").Select(x => Assert.IsType<TextPacket>(x).Text);

        Assert.Equal(new[] { "", "Alıcıda kayıtlı verici: Mavi gövde, 1. sporcu, ID = 1234" },
            texts.Select(PacketDecoder.ExplainText));
    }

    [Theory]
    [InlineData("rh2", "Alıcıda kayıtlı verici: Kırmızı kafa, 3. sporcu, ID = (atanmamış)")]
    [InlineData("bh1 0", "Alıcıda kayıtlı verici: Mavi kafa, 2. sporcu, ID = (atanmamış)")]
    [InlineData("j2=55", "Alıcıda kayıtlı hakem 2 ID = 55")]
    [InlineData("j1=0", "Alıcıda kayıtlı hakem 1 ID = (atanmamış)")]
    [InlineData("JudgeCount=3", "Alıcıda hakem sayısı = 3")]
    [InlineData("FW? TS_GEN3 1.0", "Alıcı yazılım sürümü: TS_GEN3 1.0")]
    [InlineData("ERR: invalid command", "Alıcı bu komutu tanımadı (invalid command)")]
    [InlineData("***2", "")]
    [InlineData("---", "")]
    [InlineData("merhaba", null)]
    public void ExplainText_CoversEachKindOfReply(string line, string? expected)
    {
        Assert.Equal(expected, PacketDecoder.ExplainText(line));
    }
}

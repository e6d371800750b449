/*
 * Checks that ClassifyFirmware tells Gen3, Gen2, unknown and empty replies apart, with or without
 * the echoed query, and returns the firmware text.
 */
using Xunit;

namespace QuanoRio;

public class Gen3ProtocolTests
{
    [Theory]
    [InlineData("FW?\r\nTS_GEN3 v1.4", "Gen3", "TS_GEN3 v1.4")]
    [InlineData("TS_GEN2.5", "Gen3", "TS_GEN2.5")]
    [InlineData("FW? ts_gen2 b7", "Gen2", "ts_gen2 b7")]
    [InlineData("FW?\nXYZ 1.0", "Tanınmayan", "XYZ 1.0")]
    [InlineData(" \r\n", "Yanıt yok", "")]
    public void ClassifyFirmware_TellsGen3Gen2UnknownAndNoReply(string raw, string kind, string fw)
    {
        Assert.Equal(kind, Gen3Protocol.ClassifyFirmware(raw, out var got));
        Assert.Equal(fw, got);
    }
}

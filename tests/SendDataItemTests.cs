/*
 * Checks that SendDataItem turns ints, strings, bools and byte arrays into the expected bytes, and
 * that a second bool argument sets skip without changing the encoding.
 */
using Xunit;

public class SendDataItemTests
{
    [Fact]
    public void TurnsEachKindOfValueIntoItsBytes()
    {
        Assert.Equal(new byte[] {7}, new SendDataItem(7).ToBytes());
        // 258 is 0x0102, so two bytes, most significant first, are 1 then 2.
        Assert.Equal(new byte[] {1, 2}, new SendDataItem(258, 2).ToBytes());
        Assert.Equal(new byte[] {0x12, 0x34, 0x56, 0x78}, new SendDataItem(0x12345678, 4).ToBytes());
        Assert.Equal(new byte[] {0x61, 0xC3, 0xA9}, new SendDataItem("a\u00e9").ToBytes());

        Assert.Equal(new byte[] {1}, new SendDataItem(true).ToBytes());
        var skipped = new SendDataItem(false, true);
        Assert.True(skipped.skip);
        Assert.Equal(new byte[] {0}, skipped.ToBytes());
        Assert.False(new SendDataItem(false).skip);

        var bytes = new byte[] {9, 8};
        Assert.Same(bytes, new SendDataItem(bytes).ToBytes());
    }
}

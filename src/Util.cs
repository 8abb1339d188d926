public static class Util
{
    /// the length lowest bytes of value, most significant first (network byte order)
    public static byte[] IntToBytes(int value, int length)
    {
        var bytes = new byte[length];
        for(int i = length - 1; i >= 0; i--)
        {
            bytes[i] = (byte)value;
            value >>= 8;
        }
        return bytes;
    }
}

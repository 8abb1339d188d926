public static class AvgPing
{
    /// average ping in seconds to the server that Servers.GetServerIp chose
    public static float thisServerAvgPing;
}

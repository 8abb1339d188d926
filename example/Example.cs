// The start: does Unity's part and no more, through the Unity stand-in. It creates Servers and Socket,
// points Servers at the servers list, connects at once, runs frames until the connection is open
// or 30 seconds have passed, then quits.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Example
{
    public static void Main(string[] args)
    {
        var servers = new GameObject().AddComponent<Servers>();
        servers.serversUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:7999/json/servers.2.json";
        new GameObject().AddComponent<Socket>();
        Socket.self.DoConnect();
        RunFrames(() => Socket.self.connected);
        Engine.Quit();
    }

    /// runs frames a few milliseconds apart until done() or 30 seconds have passed
    public static bool RunFrames(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while(!done() && clock.Elapsed.TotalSeconds < 30)
        {
            Engine.Frame();
            Thread.Sleep(5);
        }
        return done();
    }
}

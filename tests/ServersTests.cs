using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// The game as the example runs it: the stand-in servers serving a folder of the test's own,
/// one Servers and one Socket for the whole process, frames run by the example's loop, the game's log captured.
public class Game
{
    public readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly Servers servers;
    readonly StringWriter text = new StringWriter();
    readonly TextWriter log;

    public Game()
    {
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers.2.json"), Path.Combine(folder, "servers.2.json"));
        // Logging comes from other threads as well, such as the /galvaro handler, so the writer is
        // synchronized and Count locks that same writer before it reads the text.
        log = TextWriter.Synchronized(text);
        Console.SetOut(log);
        // The servers start before the components exist, so the first request already finds them
        // listening.
        GameServers.Start(folder);
        servers = new GameObject().AddComponent<Servers>();
        new GameObject().AddComponent<Socket>();
    }

    public int Count(string line)
    {
        lock(log)
        {
            // The log only grows, so this counts every earlier match too; Regex.Escape makes the
            // line match literally.
            return Regex.Matches(text.ToString(), Regex.Escape(line)).Count;
        }
    }

    /// starts a fresh request of the list from the stand-in servers, once Servers allows one
    public void Request(string file)
    {
        servers.serversUrl = "http://127.0.0.1:7999/json/" + file;
        Assert.True(Example.RunFrames(() => servers.GetServersCoroutine()));
    }

    /// requests the list and runs frames until the game logs endLine
    public void Fetch(string file, string endLine)
    {
        // Waiting for the count to rise above the earlier count means a line logged by an earlier
        // test can't end the wait. For example, with two matches already logged, the wait ends at
        // the third.
        int before = Count(endLine);
        Request(file);
        Assert.True(Example.RunFrames(() => Count(endLine) > before));
    }
}

public class ServersTests : IClassFixture<Game>
{
    readonly Game game;

    public ServersTests(Game game)
    {
        this.game = game;
    }

    [Fact]
    public void ConnectsToALobbyOfTheFastestLocation()
    {
        int connections = game.Count("/galvaro: connection from");
        game.Request("servers.2.json");
        Socket.self.DoConnect();

        Assert.True(Example.RunFrames(() => Socket.self.connected));
        Assert.Contains(Servers.GetServerIp(), new[] {"ws://127.0.0.1:7999/galvaro", "ws://[::1]:7999/galvaro"});
        Assert.True(AvgPing.thisServerAvgPing > 0);
        Assert.False(Servers.isLatestMobileVersion); // the list requires version 27
        Assert.True(Example.RunFrames(() => game.Count("/galvaro: connection from") > connections));
    }

    [Fact]
    public void GivesNoServerForAGamemodeWithoutVersion1Lobbies()
    {
        game.Fetch("servers.2.json", "all ping servers checked");
        Assert.NotNull(Servers.GetServerInfo("default"));
        Assert.Null(Servers.GetServerInfo("ranked"));
        Assert.Null(Servers.GetServerInfo("missing"));
    }

    [Fact]
    public void EndsWithNoServerWhenTheListCannotBeHad()
    {
        File.WriteAllText(Path.Combine(game.folder, "not-json.json"), "<html>");
        File.WriteAllText(Path.Combine(game.folder, "no-locations.json"), "{\"requiredMobileVersion\": 26}");

        game.Fetch("missing.json", "www error: ");
        Assert.Null(Servers.GetServerIp());
        game.Fetch("not-json.json", "couldn't parse serversJson");
        Assert.Null(Servers.GetServerIp());
        game.Fetch("no-locations.json", "locations is null");
        Assert.Null(Servers.GetServerIp());

        // Fetching the valid list again means the shared Servers ends this test with a list.
        game.Fetch("servers.2.json", "all ping servers checked");
        Assert.NotNull(Servers.GetServerIp());
    }

    [Fact]
    public void KeepsTheFirstServersObject()
    {
        var second = new GameObject().AddComponent<Servers>();
        // The conversion to bool is false when the component or its GameObject has been destroyed.
        Assert.False(second);
        Assert.Same(game.servers, Servers.self);
    }
}

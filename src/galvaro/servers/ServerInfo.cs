// only store server data here, to request the data etc use the Servers class
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;
using WebSocketSharp;

/// <summary>
/// Pairs the location chosen by Servers.GetServerInfo with one of its lobbies, which GetServerIp
/// turns into a WebSocket address.
/// </summary>
public class ServerInfo
{
    public galvaro.servers.ServerLocation serverLocation;
    public galvaro.servers.Lobby lobby;

    public ServerInfo(galvaro.servers.ServerLocation serverLocation, galvaro.servers.Lobby lobby)
    {
        this.serverLocation = serverLocation;
        this.lobby = lobby;
    }
}

namespace galvaro.servers
{
    /// <summary>
    /// The classes in this namespace mirror the servers JSON read by JsonUtility, so their public
    /// field names have to match its keys.
    /// </summary>
    [Serializable]
    public class ServersJson
    {
        public ServerLocation[] locations;
        public int requiredMobileVersion;
    }

    [Serializable]
    public class ServerLocation
    {
        /// <summary>
        /// Completed round trips for each family. The averages below are running means over these
        /// counts and only mean something once a count is above 0.
        /// </summary>
        public int pingTries {get; private set;}
        public int pingTries6 {get; private set;}
        public float avgPing;
        public float avgPing6;
        public string pingIpv4;
        public string pingIpv6;
        public string loc;
        public Gamemode[] gamemodes;

        WebSocket ws;
        WebSocket ws6;
        bool waitingForPing;
        bool waitingForPing6;
        DateTime lastPingTime;
        DateTime lastPingTime6;
        readonly object pingLock = new object(); //the ping replies come on the sockets' threads, Ping (and the StartPing that it calls) on the main thread

        /// <summary>
        /// Read by the retry logic to wait 5 seconds between connection attempts.
        /// </summary>
        public DateTime lastConnectionTry = DateTime.Now;
        public DateTime lastConnectionTry6 = DateTime.Now;

        /// <summary>
        /// Set when a ping socket opens; either flag lets both TestSuccessfulConnection methods
        /// report this location as finished.
        /// </summary>
        public bool connectedOnce;
        public bool connectedOnce6;
        public int connectionTries;
        public int connectionTries6;

        public bool PingWsAlive{ get{return ws != null && ws.ReadyState == WebSocketState.Open;} }
        public bool PingWsAlive6{ get{return ws6 != null && ws6.ReadyState == WebSocketState.Open;} }

        /// <summary>
        /// Counts an attempt and opens a new socket to port 7999. A socket left from an earlier
        /// attempt is closed first and its samples are dropped, so a retry restarts the average
        /// from zero. The connect is asynchronous, and Ping polls its state afterwards.
        /// </summary>
        public void StartPing()
        {
            connectionTries++;
            lastConnectionTry = DateTime.Now;
            if(ws != null)
            {
                Debug.Log("starting ping connection with a server that already exists, closing old socket");
                ClosePing();
                pingTries = 0;
                avgPing = 0;
                waitingForPing = false;
            }

            string url = "ws://" + pingIpv4 + ":7999/ping";
            ws = new WebSocket(url);
            ws.Log.Output = (data, msg) => MyLog.Log(data.Message);
            ws.Log.Level = LogLevel.Trace;
            ws.OnMessage += OnMessage;
            ws.OnError += (sender, e) => Debug.Log(loc + " ping ws error: " + e.Message);
            ws.OnOpen += OnOpen;
            ws.ConnectAsync();
        }

        public void StartPing6()
        {
            connectionTries6++;
            lastConnectionTry6 = DateTime.Now;
            if(ws6 != null)
            {
                Debug.Log("starting ping connection with a server that already exists, closing old socket");
                ClosePing6();
                pingTries6 = 0;
                avgPing6 = 0;
                waitingForPing6 = false;
            }

            string url = "ws://[" + pingIpv6 + "]:7999/ping";
            ws6 = new WebSocket(url);
            ws6.Log.Output = (data, msg) => MyLog.Log(data.Message);
            ws6.OnMessage += OnMessage6;
            ws6.OnError += (sender, e) => Debug.Log(loc + " ping ws6 error: " + e.Message);
            ws6.OnOpen += OnOpen6;
            ws6.ConnectAsync();
        }

        void OnOpen(object sender, EventArgs e)
        {
            connectedOnce = true;
        }

        void OnOpen6(object sender, EventArgs e)
        {
            connectedOnce6 = true;
        }

        /// <summary>
        /// A reply counts only while a probe is outstanding. The running mean weights the old
        /// average by its count: avg 0.1 over 1 try plus a 0.3 reply gives (0.1 + 0.3) / 2 = 0.2.
        /// After the fourth sample the socket closes, which Ping later reads as done.
        /// </summary>
        void OnMessage(object sender, MessageEventArgs e)
        {
            lock(pingLock)
            {
                if(waitingForPing)
                {
                    float pingTime = (float)(DateTime.Now - lastPingTime).TotalSeconds;
                    avgPing = (avgPing * pingTries) + pingTime;
                    pingTries++;
                    avgPing /= pingTries;
                    lastPingTime = DateTime.Now;
                    waitingForPing = false;
                    if(pingTries >= 4)
                    {
                        ws.CloseAsync();
                    }
                }
            }
        }

        void OnMessage6(object sender, MessageEventArgs e)
        {
            lock(pingLock)
            {
                if(waitingForPing6)
                {
                    float pingTime6 = (float)(DateTime.Now - lastPingTime6).TotalSeconds;
                    avgPing6 = (avgPing6 * pingTries6) + pingTime6;
                    pingTries6++;
                    avgPing6 /= pingTries6;
                    lastPingTime6 = DateTime.Now;
                    waitingForPing6 = false;
                    if(pingTries6 >= 4)
                    {
                        ws6.CloseAsync();
                    }
                }
            }
        }

        /// returns whether the ping has already been done 4 times
        public bool Ping()
        {
            // Called every frame from Servers.Update, it keeps at most one probe outstanding. An
            // unanswered probe older than 10 seconds restarts the socket. An open socket gets a
            // one-byte probe, and true comes back once 4 replies were counted. A socket that is
            // neither open nor connecting, as after the fourth reply closes it, defers to
            // TestSuccessfulConnection.
            lock(pingLock)
            {
                if(waitingForPing)
                {
                    float sinceLastPingTime = (float)(DateTime.Now - lastPingTime).TotalSeconds;
                    if(sinceLastPingTime > 10f)
                    {
                        Debug.Log("ping took longer than 10 seconds for " + loc + "... retrying");
                        StartPing();
                    }
                    return false;
                }

                if(PingWsAlive)
                {
                    waitingForPing = true;
                    lastPingTime = DateTime.Now;
                    ws.SendAsync(new byte[1], null);
                    return pingTries >= 4;
                }
                else
                {
                    if(ws.ReadyState == WebSocketState.Connecting)
                    {
                        return false;
                    }
                    else
                    {
                        return TestSuccessfulConnection();
                    }
                }
            }
        }

        /// returns whether the ping has already been done 4 times
        public bool Ping6()
        {
            // Same polling as Ping for the IPv6 socket and its own counters; only the lock is
            // shared.
            lock(pingLock)
            {
                if(waitingForPing6)
                {
                    float sinceLastPingTime6 = (float)(DateTime.Now - lastPingTime6).TotalSeconds;
                    if(sinceLastPingTime6 > 10f)
                    {
                        Debug.Log("ping6 took longer than 10 seconds for " + loc + "... retrying");
                        StartPing6();
                    }
                    return false;
                }

                if(PingWsAlive6)
                {
                    waitingForPing6 = true;
                    lastPingTime6 = DateTime.Now;
                    ws6.SendAsync(new byte[1], null);
                    return pingTries6 >= 4;
                }
                else
                {
                    if(ws6.ReadyState == WebSocketState.Connecting)
                    {
                        return false;
                    }
                    else
                    {
                        return TestSuccessfulConnection6();
                    }
                }
            }
        }

        /// <summary>
        /// Detaching the handlers before closing keeps late replies from an old socket from
        /// changing the counters that a new socket from StartPing will fill.
        /// </summary>
        public void ClosePing()
        {
            if(ws != null)
            {
                ws.OnMessage -= OnMessage; //OK if there's no listener it skips it
                ws.OnOpen -= OnOpen;

                ws.CloseAsync();
                ws = null;
            }
        }

        public void ClosePing6()
        {
            if(ws6 != null)
            {
                ws6.OnMessage -= OnMessage6;
                ws6.OnOpen -= OnOpen6;

                ws6.CloseAsync();
                ws6 = null;
            }
        }

        /// <summary>
        /// Decides when a socket that is not open still counts as finished: once either family has
        /// ever opened, or after more than 3 attempts. Otherwise it waits 5 seconds from the last
        /// attempt and then opens a new one. Starting from the single attempt made by
        /// Servers.GetServers, the fourth attempt comes about 15 seconds later, and none follows
        /// it.
        /// </summary>
        bool TestSuccessfulConnection()
        {
            if(connectedOnce || connectedOnce6)
            {
                return true;
            }
            if(connectionTries > 3)
            {
                return true;
            }
            if ((DateTime.Now - lastConnectionTry).TotalSeconds < 5)
            {
                return false;
            }
            StartPing();
            return false;
        }

        /// <summary>
        /// Mirrors TestSuccessfulConnection for IPv6, counting its own attempts but accepting an
        /// opened socket of either family.
        /// </summary>
        bool TestSuccessfulConnection6()
        {
            if(connectedOnce || connectedOnce6)
            {
                return true;
            }
            if(connectionTries6 > 3)
            {
                return true;
            }
            if ((DateTime.Now - lastConnectionTry6).TotalSeconds < 5)
            {
                return false;
            }
            StartPing6();
            return false;
        }
    }

    /// <summary>
    /// A gamemode lists versions, and Servers.GetServerInfo takes lobbies only from an entry whose
    /// ver is 1.
    /// </summary>
    [Serializable]
    public class Gamemode
    {
        public string gm;
        public Version[] versions;
    }

    [Serializable]
    public class Version
    {
        public int ver;
        public Lobby[] lobbies;
    }

    /// <summary>
    /// ipv4 or ipv6, together with port, forms the address built by Servers.GetServerIp.
    /// </summary>
    [Serializable]
    public class Lobby
    {
        public int port;
        public string hash;
        public string ipv4;
        public string ipv6;
    }
}

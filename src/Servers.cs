/*
 * Fetches the server list as JSON and starts IPv4 and IPv6 ping sockets for every listed location.
 * It then polls them each frame until all report done, and picks the lowest-latency location and a
 * random lobby to build a WebSocket address. One long-lived instance runs the coroutine and the
 * frame loop, while the list, request flag and fetch time are static so the static lookups can
 * read them. isDoingServersRequest stays set from the request until pinging finishes or the fetch
 * fails; OnDone then clears it and can retry a pending socket connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using UnityEngine;
using UnityEngine.UI;
using WebSocketSharp;
using galvaro.servers;

public class Servers : MonoBehaviour
{
    bool donePing;
    static DateTime serversJsonGetTime;

    private static ServerLocation[] locations = new ServerLocation[0];
    public static bool isLatestMobileVersion = true;
    private static bool isDoingServersRequest = false;
    public static bool doConnectAfterServersGet = false;
    /// <summary>
    /// Static so it outlives scene loads; Awake uses it to keep the first instance and destroy any
    /// later copy.
    /// </summary>
    static bool objectExists = false;
    public static Servers self {get; private set;}
    public string serversUrl = "http://servers.example/json/servers.2.json";

    void Awake()
    {
        if(objectExists)
        {
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);
        objectExists = true;

        self = this;
    }

    void Start()
    {
        GetServersCoroutine(); //This will load server in background (non-blocking)
    }

    /// <summary>
    /// A new request starts only when more than 5 seconds have passed since the last successful
    /// fetch. The default fetch time lets the first call through, and failed fetches never update
    /// it, so retries after a failure are not held back.
    /// </summary>
    public bool GetServersCoroutine()
    {
        if((DateTime.Now - serversJsonGetTime).TotalSeconds > 5)
        {
            StartCoroutine(GetServers());
            return true;
        }
        return false;
    }

    IEnumerator GetServers()
    {
        if(!isDoingServersRequest)
        {
            MyLog.Log("start requesting servers.json");
            isDoingServersRequest = true;
            donePing = false;
            // Clearing the list makes GetServerInfo return null, and it keeps Update from
            // finishing until the new pings complete.
            locations = new ServerLocation[0];
            var www = new WWW(serversUrl);
            yield return www;

            MyLog.Log("received servers.json: " + www.text);
            ServersJson serversJson = null;

            if(www.error != null)
            {
                MyLog.Log("www error: " + www.error);
            }
            else
            {
                try
                {
                    serversJson = JsonUtility.FromJson<ServersJson>(www.text);
                }
                catch(ArgumentException)
                {
                    serversJson = null;
                }
            }

            // A network error and unparsable text both end here; OnDone clears the busy flag
            // without setting the fetch time.
            if(serversJson == null)
            {
                MyLog.Log("couldn't parse serversJson, no connection?");
                OnDone();
                yield break;
            }
            MyLog.Log("serversJson received");

            locations = serversJson.locations;
            // Becomes false when the JSON requires a mobile version above 26.
            isLatestMobileVersion = serversJson.requiredMobileVersion <= 26;
            MyLog.Log("serversJson parsed");

            if(locations == null)
            {
                MyLog.Log("json was parsed but locations is null");
                OnDone();
                yield break;
            }

            foreach(var loc in locations)
            {
                loc.StartPing();
                loc.StartPing6();
            }
            // On success the busy flag stays set; Update calls OnDone once every location has
            // finished pinging.
            serversJsonGetTime = DateTime.Now;
        }
    }

    void OnDone()
    {
        isDoingServersRequest = false;
        if(doConnectAfterServersGet)
        {
            doConnectAfterServersGet = false;
            MyLog.Log("Connecting to server failed previously, retrying connection to a server");
            Socket.self.DoConnect();
        }
    }

    /// <summary>
    /// Each frame starts by assuming done, and any location whose IPv4 or IPv6 Ping returns false
    /// resets that. Both are called every frame because each call also sends that socket's next
    /// probe. An empty list never counts as done.
    /// </summary>
    void Update()
    {
        if(!donePing)
        {
            donePing = true;
            if(locations != null && locations.Length > 0)
            {
                foreach(ServerLocation loc in locations)
                {
                    if(!loc.Ping())
                    {
                        donePing = false;
                    }
                    if(!loc.Ping6())
                    {
                        donePing = false;
                    }
                }
            }
            else
            {
                donePing = false;
            }

            if(donePing)
            {
                string debug = string.Empty;
                foreach(ServerLocation loc in locations)
                {
                    debug +=
                        "loc:" + loc.loc +
                        " avg:" + loc.avgPing +
                        " avg6:" + loc.avgPing6 +
                        " tries:" + loc.pingTries +
                        " tries6:" + loc.pingTries6 +
                        " connectedOnce:" + loc.connectedOnce +
                        " connectedOnce6:" + loc.connectedOnce6 +
                        " connectionTries:" + loc.connectionTries +
                        " connectionTries6:" + loc.connectionTries6 +
                        "\n";
                }
                MyLog.Log("all ping servers checked, status:\n\n" + debug);
                OnDone();
            }
        }
    }

    void OnApplicationQuit()
    {
        if(locations != null)
        {
            foreach(ServerLocation loc in locations)
            {
                loc.ClosePing();
                loc.ClosePing6();
            }
        }
    }

    public static string GetServerIp()
    {
        var serverInfo = GetServerInfo("default");
        if(serverInfo == null)
        {
            return null;
        }

        // IPv6 is chosen when it has at least one sample and is faster, or when IPv4 has none. For
        // example, avgPing 0.08 with avgPing6 0.05 gives the bracketed IPv6 address, and the
        // chosen average is copied to AvgPing.thisServerAvgPing.
        if(serverInfo.serverLocation.pingTries6 > 0 && (serverInfo.serverLocation.avgPing6 < serverInfo.serverLocation.avgPing || serverInfo.serverLocation.pingTries <= 0))
        {
            AvgPing.thisServerAvgPing = serverInfo.serverLocation.avgPing6;
            return "ws://[" + serverInfo.lobby.ipv6 + "]:" + serverInfo.lobby.port + "/galvaro";
        }

        AvgPing.thisServerAvgPing = serverInfo.serverLocation.avgPing;
        return "ws://" + serverInfo.lobby.ipv4 + ":" + serverInfo.lobby.port + "/galvaro";
    }

    public static ServerInfo GetServerInfo(string gamemode = "default")
    {
        if(locations == null || locations.Length <= 0)
        {
            return null;
        }

        // Scans both address families of every location and keeps the one with the lowest average,
        // ignoring families with no samples. If nothing was measured, a random location is used.
        ServerLocation bestLocation = null;
        float bestAvgPing = Mathf.Infinity;
        foreach(ServerLocation loc in locations)
        {
            if(loc.avgPing < bestAvgPing && loc.pingTries > 0)
            {
                bestAvgPing = loc.avgPing;
                bestLocation = loc;
            }
            if(loc.avgPing6 < bestAvgPing && loc.pingTries6 > 0)
            {
                bestAvgPing = loc.avgPing6;
                bestLocation = loc;
            }
        }

        if(bestLocation == null)
        {
            bestLocation = locations[UnityEngine.Random.Range(0, locations.Length)];
        }

        Lobby[] lobbies = null;
        // The break leaves only the inner loop, so if several entries match the gamemode, the last
        // one with a version 1 entry supplies the lobbies.
        foreach(Gamemode gm in bestLocation.gamemodes)
        {
            if(gm.gm == gamemode)
            {
                foreach(galvaro.servers.Version ver in gm.versions)
                {
                    if(ver.ver == 1)
                    {
                        lobbies = ver.lobbies;
                        break;
                    }
                }
            }
        }
        if(lobbies == null || lobbies.Length <= 0)
        {
            return null;
        }

        // Random.Range with integers excludes the upper bound, so any index from 0 to Length - 1
        // can be picked.
        var lobby = lobbies[UnityEngine.Random.Range(0, lobbies.Length)];
        return new ServerInfo(bestLocation, lobby);
    }
}

/*
 * Holds one WebSocket connection for the game: Awake keeps the first instance as self and destroys
 * later ones, and DoConnect either connects to the address Servers chooses or, with none known
 * yet, sets Servers.doConnectAfterServersGet and starts the servers fetch.
 */
using UnityEngine;
using WebSocketSharp;

public class Socket : MonoBehaviour
{
    public static Socket self {get; private set;}
    WebSocket ws;

    public bool connected {get; private set;}

    void Awake()
    {
        if(self != null)
        {
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);
        self = this;
    }

    public void DoConnect()
    {
        string ip = Servers.GetServerIp();
        if(ip == null)
        {
            MyLog.Log("no server known yet, connecting once the servers are received");
            Servers.doConnectAfterServersGet = true;
            Servers.self.GetServersCoroutine();
            return;
        }

        ws = new WebSocket(ip);
        ws.OnOpen += (sender, e) =>
        {
            MyLog.Log("connected to " + ip);
            connected = true;
        };
        ws.OnError += (sender, e) => MyLog.Log("connection to " + ip + " failed: " + e.Message);
        // connected turns true only from OnOpen; a failure just logs and leaves it false.
        ws.ConnectAsync();
    }
}

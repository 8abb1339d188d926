// Stand-in for the game's servers, not the real ones. On 127.0.0.1 and [::1], port 7999:
// GET /json/NAME answers with the file NAME from the folder named on the command line, read at each request (404 when missing);
// WebSocket /ping answers each message with a message; WebSocket /galvaro accepts a connection and logs it.
using System;
using System.Net;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

public static class GameServers
{
    public static void Main(string[] args)
    {
        Start(args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Start(string folder)
    {
        foreach(var address in new[] {IPAddress.Loopback, IPAddress.IPv6Loopback})
        {
            var server = new HttpServer(address, 7999);
            server.DocumentRootPath = folder;
            server.OnGet += (sender, e) =>
            {
                byte[] contents;
                string path = e.Request.RawUrl;
                if(!path.StartsWith("/json/") || !e.TryReadFile(path.Substring("/json".Length), out contents))
                {
                    e.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }
                e.Response.ContentType = "application/json";
                e.Response.ContentEncoding = Encoding.UTF8;
                e.Response.WriteContent(contents);
            };
            server.AddWebSocketService<Ping>("/ping");
            server.AddWebSocketService<Lobby>("/galvaro");
            server.Start();
        }
        Console.WriteLine("stand-in game servers on 127.0.0.1 and [::1], port 7999, serving " + folder);
    }

    class Ping : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            Send(e.RawData);
        }
    }

    class Lobby : WebSocketBehavior
    {
        protected override void OnOpen()
        {
            Console.WriteLine("/galvaro: connection from " + Context.UserEndPoint);
        }
    }
}

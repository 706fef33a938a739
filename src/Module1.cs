/*
 * Runs a WebSocket server on port 5001 and connects a client to the same address. Every two
 * seconds it pushes a JSON command to each open session of the root service. Each session echoes
 * any JSON it parses back with a "Received: " prefix, and the client only prints what it gets. The
 * server must be started before the client connects, and the process runs until a key is pressed.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace NetRelay
{
    internal static class Module1
    {
        private static WebSocketServer server;
        /// <summary>
        /// Changed only under a lock in OnOpen and OnClose, since sessions may open and close
        /// concurrently.
        /// </summary>
        private static List<WebSocket> clients = new List<WebSocket>();
        private static Timer timer;
        /// <summary>
        /// Output index sent as "out{say}", kept in the range 0 to 4 by TimerElapsed.
        /// </summary>
        private static int say = 0;
        /// <summary>
        /// Value sent with every output, either 1 or 0, flipped after each full pass over the
        /// outputs.
        /// </summary>
        private static int tetik = 1;

        [STAThread]
        public static void Main()
        {
            // The server has to be listening before ws.Connect below, or the connection has
            // nothing to reach.
            StartWebSocketServer();

            // WebSocket client connection
            using (var ws = new WebSocket("ws://0.0.0.0:5001"))
            {
                ws.OnMessage += (sender, e) =>
                {
                    try
                    {
                        dynamic data = JsonConvert.DeserializeObject(e.Data);
                        Console.WriteLine(data);
                        string nereye = data.nereye;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error while parsing JSON: " + ex.Message);
                    }
                };
                ws.Connect();

                timer = new Timer();
                timer.Interval = 2000;  // 1 saniye = 1000 ms
                timer.Elapsed += TimerElapsed;
                timer.Start();

                // Blocks Main so the server and timer keep running; after a key the client is
                // disposed.
                Console.ReadKey(true);
            }
        }

        public static void StartWebSocketServer()
        {
            // WebSocket server başlatma
            server = new WebSocketServer("ws://0.0.0.0:5001");
            server.AddWebSocketService<MyWebSocket>("/");
            server.Start();
            Console.WriteLine("WebSocket server started on ws://0.0.0.0:5001");
        }

        public static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // WebSocket istemcisine veri gönder
            foreach (var client in server.WebSocketServices["/"].Sessions.Sessions)
            {
                if (client.State == WebSocketState.Open)
                {
                    Console.WriteLine("Gonder:");
                    try
                    {
                        Console.WriteLine(client.ID);
                        // With say=2 and tetik=1 this gives "out": "out2" and "out_value":1.
                        var message = $"{{\"nereye\":\"outespc\",\"cihaz_id\":\"1001\",\"out\": \"out{say}\",\"out_value\":{tetik},\"gecikme\":0}}";
                        client.Context.WebSocket.Send(message);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error while sending message to client: " + ex.Message);
                    }
                }
            }

            // After the tick that sends out4, say becomes 5, so it resets to 0 and tetik flips:
            // five sends with 1, then five with 0.
            say += 1;
            if (say > 4)
            {
                say = 0;
                if (tetik==0)
                {
                    tetik = 1;
                }
                else
                {
                    tetik = 0;
                }
               
                
            }
        }

        public class MyWebSocket : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                lock (clients) clients.Add(Context.WebSocket);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                try
                {
                    // If parsing fails, the catch only logs, and nothing is sent back.
                    dynamic data = JsonConvert.DeserializeObject(e.Data);
                    string response = "Received: " + data.ToString();
                    Console.WriteLine(response);
                    Send(response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error while sending message to client: " + ex.Message);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (clients) clients.Remove(Context.WebSocket);
            }
        }
    }
}

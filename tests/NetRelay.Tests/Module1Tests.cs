/*
 * Tests a WebSocket server started in-process by opening a client per test and queuing incoming
 * text frames for ordered reads with a timeout. Connect consumes the first echo, so each test sees
 * only the replies to its own sends.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

namespace NetRelay.Tests
{
    public class Module1Tests
    {
        // Port 5001 is fixed in the code: the server starts once for the whole class.
        static Module1Tests() => Module1.StartWebSocketServer();

        // Connects and waits until a first JSON is answered, so that the server has registered the session.
        // websocket-sharp on .NET drops a connection whose first message arrives while the server is still
        // opening it (Action.BeginInvoke in WebSocket.open throws): the ping returns once the server reads.
        private static WebSocket Connect(BlockingCollection<string> received)
        {
            var ws = new WebSocket("ws://127.0.0.1:5001/");
            // The handler runs on the library's receive thread, and the blocking queue hands
            // frames to the test thread in arrival order.
            ws.OnMessage += (sender, e) => received.Add(e.Data);
            ws.Connect();
            ws.Ping();
            ws.Send("{}");
            Assert.Equal("Received: {}", Next(received));
            return ws;
        }

        private static string Next(BlockingCollection<string> received)
        {
            // The timeout turns a silent server into a failed assertion instead of a hung test.
            Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(5)), "no message within 5 s");
            return message;
        }

        [Fact]
        public void Echo_AnswersJsonOnly_AndStaysOpenAfterOtherText()
        {
            var received = new BlockingCollection<string>();
            using var ws = Connect(received);
            var json = "{\"nereye\":\"outespc\",\"out_value\":1}";
            // The next message must be the JSON echo, so any reply to this text would fail the
            // checks below.
            ws.Send("not json");
            ws.Send(json);

            var answer = Next(received);
            Assert.StartsWith("Received: ", answer);
            // Comparing parsed trees ignores whitespace and key order in the echoed text.
            Assert.True(JToken.DeepEquals(JObject.Parse(json), JObject.Parse(answer.Substring("Received: ".Length))));
            Assert.Equal(WebSocketState.Open, ws.ReadyState);
        }

        [Fact]
        public void TimerElapsed_SendsOut0ToOut4_ThenFlipsOutValue()
        {
            var received = new BlockingCollection<string>();
            using var ws = Connect(received);

            for (int i = 0; i < 10; i++)
            {
                // The handler is called with null sender and arguments, so it must not read them.
                Module1.TimerElapsed(null, null);
                var command = JObject.Parse(Next(received));
                Assert.Equal("outespc", (string)command["nereye"]);
                Assert.Equal("1001", (string)command["cihaz_id"]);
                // For example, i from 0 to 4 gives out0 to out4 with out_value 1, and i from 5 to
                // 9 wraps to out0 to out4 with 0.
                Assert.Equal("out" + (i % 5), (string)command["out"]);
                Assert.Equal(i < 5 ? 1 : 0, (int)command["out_value"]);
                Assert.Equal(0, (int)command["gecikme"]);
            }
        }
    }
}

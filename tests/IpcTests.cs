/*
 * Drives the static IpcData across two named pipes, one for each direction, while the test plays
 * the peer by reading and writing JSON lines. It covers a request answered by id, an event passed
 * to OnEvent, a large response split into chunk lines that end with a done line, requests that
 * time out empty, and IsBroken after the peer closes its end. Init is called once both pipe pairs
 * are connected, and Terminate ends the test.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DravaVia.API;
using Xunit;

namespace DravaVia.Tests
{
    public class IpcTests
    {
        [Fact(Timeout = 30000)]
        public async Task RequestsEventsAndChunkedResponsesCrossAPipePair()
        {
            var name = "dravavia-test-" + Guid.NewGuid().ToString("N");
            using var inbound = new NamedPipeServerStream(name + "-in", PipeDirection.In);
            using var outbound = new NamedPipeServerStream(name + "-out", PipeDirection.Out);
            using var peerWrite = new NamedPipeClientStream(".", name + "-in", PipeDirection.Out);
            using var peerRead = new NamedPipeClientStream(".", name + "-out", PipeDirection.In);
            // The server waits are started before the clients connect, so both connections can
            // complete.
            var waits = Task.WhenAll(inbound.WaitForConnectionAsync(), outbound.WaitForConnectionAsync());
            peerWrite.Connect(5000);
            peerRead.Connect(5000);
            await waits;

            IpcData.Init(inbound, outbound);
            var events = new TaskCompletionSource<string>();
            IpcData.OnEvent += (eventName, data) => events.TrySetResult(eventName + ":" + data["n"]);
            IpcData.OnRequest += packet => packet.Respond(new JsonObject { ["text"] = new string('x', 12000) });
            var reader = new StreamReader(peerRead);
            var writer = new StreamWriter(peerWrite) { AutoFlush = true };

            // our request, answered by the peer
            var answer = IpcData.Request(new JsonObject { ["cmd"] = "ping" }, 10);
            // The peer reads the request line, which carries an id, and replies with that id and
            // is_response set to true to complete the task.
            var sent = SimpleJson.DeserializeObject<JsonObject>(await reader.ReadLineAsync());
            Assert.Equal("ping", sent["cmd"]);
            // 1L is used because the parsed JSON numbers are compared as long.
            await writer.WriteLineAsync(new JsonObject { ["id"] = sent["id"], ["is_response"] = true, ["pong"] = 1L }.ToString());
            Assert.Equal(1L, (await answer)["pong"]);

            // an event of the peer
            await writer.WriteLineAsync("{\"event\":\"changed\",\"data\":{\"n\":3}}");
            Assert.Equal("changed:3", await events.Task);

            // the peer's request gets a response in chunks that join up again
            await writer.WriteLineAsync("{\"id\":\"42\",\"cmd\":\"big\"}");
            var joined = "";
            while (true)
            {
                // Each chunk line carries part of the response text in data; a line whose done is
                // true ends the message, and joining the parts rebuilds the JSON with id 42 and a
                // 12000-character text.
                var chunk = SimpleJson.DeserializeObject<JsonObject>(await reader.ReadLineAsync());
                if ((bool)chunk["done"]) break;
                joined += chunk["data"];
            }
            var response = SimpleJson.DeserializeObject<JsonObject>(joined);
            Assert.Equal("42", response["id"]);
            Assert.Equal(12000, response["text"].ToString().Length);

            // a request that times out unanswered may be sent again
            Assert.Empty(await IpcData.Request(new JsonObject { ["cmd"] = "slow" }, 1));
            // The repeated request also completes empty after its one-second timeout.
            Assert.Empty(await IpcData.Request(new JsonObject { ["cmd"] = "slow" }, 1));

            // the peer closing its end breaks the link
            peerWrite.Dispose();
            // Polls for up to five seconds, because the break is only noticed when the next pipe
            // read fails.
            var until = DateTime.Now.AddSeconds(5);
            while (!IpcData.IsBroken && DateTime.Now < until) await Task.Delay(50);
            Assert.True(IpcData.IsBroken);
            IpcData.Terminate();
        }
    }
}

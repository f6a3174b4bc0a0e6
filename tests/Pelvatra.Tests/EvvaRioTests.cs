/*
 * Runs the EvvaRio helper's private static methods through reflection and checks what it refuses
 * and how it reports failures. Call resolves EvvaRio.Program by its assembly-qualified name and
 * invokes a named private static method. Handle builds a LinkProtocol.Request for one of those
 * calls. The pipe test drives Serve from a client, and the other tests call Handle directly or
 * exercise LinkProtocol's reader over memory streams.
 */
extern alias evva;
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using evva::RevitParametricFacade.Core;
using Xunit;

namespace Pelvatra.Tests
{
    // EvvaRio's own Serve and Handle (private in its Program); the pipe is one the test opens,
    // since Open() needs Windows pipe security. No request reaches the network.
    public class EvvaRioTests
    {
        /// <summary>
        /// Type.GetType with throwOnError true fails the test at once if the assembly or type
        /// cannot be loaded; Invoke with a null target calls the static method, and anything it
        /// throws arrives wrapped in TargetInvocationException.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            return Type.GetType("EvvaRio.Program, EvvaRio", true)
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static LinkProtocol.Response Handle(string url, string method = "GET", int timeoutMs = 30000)
        {
            return (LinkProtocol.Response)Call("Handle", new LinkProtocol.Request { Url = url, Method = method, TimeoutMs = timeoutMs });
        }

        [Fact]
        public void Serve_answers_a_request_on_the_same_pipe()
        {
            // A fresh Guid suffix keeps repeated or parallel runs from sharing a pipe name; the
            // server allows one instance.
            string name = "EvvaRioTest." + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1))
            using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                // WaitForConnection blocks, so the server side waits on its own thread while this
                // thread connects and writes.
                var t = new Thread(() => { server.WaitForConnection(); Call("Serve", server); });
                t.Start();
                client.Connect(5000);
                LinkProtocol.Write(client, new LinkProtocol.Request { Method = "POST", Url = "http://facade-tools.example/x", Body = new byte[] { 1 } });
                var a = LinkProtocol.ReadResponse(client);
                // Join(5000) requires Serve to return within five seconds of answering this one
                // request, while the client is still open.
                Assert.True(t.Join(5000));
                Assert.False(a.Ok);
                Assert.Equal("address not allowed", a.Error);
                Assert.True(a.NeverArrived);
            }
        }

        /// <summary>
        /// Each address differs from the allowed one in scheme, port or host, including hosts that
        /// only start or end with the allowed name, so each is refused before any connection.
        /// </summary>
        [Theory]
        [InlineData("http://facade-tools.example/")]
        [InlineData("https://facade-tools.example:8443/")]
        [InlineData("https://other.example/")]
        [InlineData("https://evilfacade-tools.example/")]
        [InlineData("https://facade-tools.example.evil.example/")]
        public void Handle_refuses_other_addresses_before_connecting(string url)
        {
            var a = Handle(url);
            Assert.False(a.Ok);
            Assert.Equal("address not allowed", a.Error);
            Assert.True(a.NeverArrived);
        }

        [Fact]
        public void Handle_takes_the_cloud_refuses_other_methods_and_reports_an_unreachable_host_as_never_arrived()
        {
            // The add-in's own cloud passes the address check; the method is refused after it, before connecting.
            var m = Handle(RevitParametricFacade.Core.PelvatraCloud.Endpoint + "/v1/osm", "PATCH");
            Assert.Equal("method not allowed", m.Error);
            Assert.True(m.NeverArrived);
            // .example names never resolve. A timeout of 0 is clamped to 1 s: left at 0 it would time out
            // at once, which is not NeverArrived.
            var a = Handle("https://api.facade-tools.example/v1", "get", 0);
            Assert.False(a.Ok);
            // This only rules out the address refusal, so whichever later failure occurs must
            // still report NeverArrived.
            Assert.NotEqual("address not allowed", a.Error);
            Assert.True(a.NeverArrived);
        }

        [Fact]
        public void Wire_format_refuses_another_version_and_a_body_over_64_MiB()
        {
            var s = new MemoryStream();
            // ReadRequest reads the version first, so a stream holding nothing but a wrong version
            // is enough to make it throw.
            new BinaryWriter(s).Write(LinkProtocol.Version + 1);
            s.Position = 0;
            Assert.Equal("version", Assert.Throws<InvalidDataException>(() => LinkProtocol.ReadRequest(s)).Message);
            s = new MemoryStream();
            LinkProtocol.Write(s, new LinkProtocol.Response { Ok = true, Data = new byte[0] });
            // The last four bytes of a response with empty Data are taken as its length; (64 <<
            // 20) + 1 = 67108865 is one byte over 64 MiB.
            s.Position = s.Length - 4;
            new BinaryWriter(s).Write((64 << 20) + 1);
            s.Position = 0;
            Assert.Equal("too large", Assert.Throws<InvalidDataException>(() => LinkProtocol.ReadResponse(s)).Message);
        }
    }
}

/*
 * Checks name-based discovery and the standalone image server without the shared session fixtures.
 * The first test runs two clients, only one of which names the device, and that one in different
 * letter case. The second starts two named image sources on one port. It checks that each URL
 * serves its source's bytes as read at request time, returns 404 while the source gives null or
 * after its name is stopped, and stops answering once both names are stopped.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.SimplSharp.CompanionLink;

namespace Zenvatix.Tests
{
    public class DiscoveryAndArtworkTests
    {
        [Fact]
        public void AClientIsFoundOnlyUnderTheNameTheDeviceAnswersFor()
        {
            using (var livingRoom = new CLinkClient(ProcessorType.Native))
            using (var kitchen = new CLinkClient(ProcessorType.Native))
            {
                // "Kitchen" is not in the manifest; "living room" differs from Bench.Name only in
                // case and is still found.
                kitchen.Identify("Kitchen", Bench.LicencePath);
                livingRoom.Identify("living room", Bench.LicencePath);

                Bench.Until(() => livingRoom.AppleTvFound, "the device's answer");
                // Checked only after the other client was found, so the unanswered name had at
                // least as long to be discovered.
                Assert.False(kitchen.AppleTvFound);
            }
        }

        [Fact]
        public void TheImageServerServesEachNamesSourceAtEachRequest()
        {
            ushort port = Bench.FreePort();
            byte[] image = null;
            // The source is a lambda over the local image, so reassigning image changes the next
            // reply without restarting the server.
            string den = SimpleHttpImageServer.BeginSimpleHttpServer("Den Room", port, () => image);
            string hall = SimpleHttpImageServer.BeginSimpleHttpServer("Hall", port, () => new byte[] { 7 });
            string url = SimpleHttpImageServer.GetHttpImageAddress(den);
            Assert.StartsWith("http://127.0.0.1:" + port + "/", url);

            using (var http = new HttpClient())
            {
                // While the source returns null, the request gets 404.
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url).Result.StatusCode);
                image = new byte[] { 1, 2, 3 };
                Assert.Equal(image, http.GetByteArrayAsync(url).Result);
                image = new byte[] { 4, 5 };
                Assert.Equal(image, http.GetByteArrayAsync(url).Result);

                SimpleHttpImageServer.StopSimpleHttpServer(den);
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(url).Result.StatusCode);
                // Stopping one name leaves the other name on the same port serving.
                Assert.Equal(new byte[] { 7 }, http.GetByteArrayAsync(SimpleHttpImageServer.GetHttpImageAddress(hall)).Result);

                SimpleHttpImageServer.StopSimpleHttpServer(hall);
                // With no name left, the request fails outright rather than returning a status.
                Assert.ThrowsAny<Exception>(() => http.GetAsync(url).Result);
            }
        }
    }
}

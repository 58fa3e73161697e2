/*
 * Tests, through a fixture shared across the "Service" collection, that the service opens one
 * listener per active terminal and none for inactive ones, that the Start endpoint adds listeners
 * for newly added terminals without replacing running ones, and that with an unreachable database
 * it still answers OK and opens nothing.
 */
using ServiceAPI.Elvinix.Helpers;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ServiceAPI.Tests
{
    /// <summary>
    /// The start: terminals read from the database, one listener each.
    /// </summary>
    [Collection("Service")]
    public class StartTests
    {
        private readonly ServiceFixture service;

        public StartTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void Start_OpensListenersOnTheActiveTerminalsOnly()
        {
            Assert.Equal(1, CalmeniaService.Karins.Count(k => k.ScaleIp == "127.0.0.1"));
            Assert.Equal(1, CalmeniaService.Karins.Count(k => k.ScaleIp == "127.0.0.2"));
            Assert.DoesNotContain(CalmeniaService.Karins, k => k.ScaleIp == "127.0.0.3");
            // The first two fixture ports must be listening while the third stays closed.
            Assert.True(ServiceFixture.IsListening(service.Ports[0]));
            Assert.True(ServiceFixture.IsListening(service.Ports[1]));
            Assert.False(ServiceFixture.IsListening(service.Ports[2]));
        }

        [Fact]
        public async Task StartEndpoint_StartsAddedTerminal_AndLeavesRunningOnesAlone()
        {
            // The running instance is kept so Assert.Same below can prove the Start call did not
            // recreate it.
            var running = CalmeniaService.Karins.First(k => k.ScaleIp == "127.0.0.1").Calmenia;
            int port = service.AddTerminal("127.0.0.4", active: true);
            // Adding the terminal alone opens no listener; only the Start call should open it.
            Assert.False(ServiceFixture.IsListening(port));

            var response = await service.Http.GetAsync("/api/Calmenia/Start");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The listener may open only after the response arrives, so the test polls instead of
            // asserting once.
            ServiceFixture.Until(() => ServiceFixture.IsListening(port));
            Assert.Same(running, CalmeniaService.Karins.Single(k => k.ScaleIp == "127.0.0.1").Calmenia);
            Assert.Single(CalmeniaService.Karins, k => k.ScaleIp == "127.0.0.4");
        }

        [Fact]
        public async Task StartEndpoint_WithUnreachableDatabase_AnswersAndOpensNoListener()
        {
            int port = service.AddTerminal("127.0.0.6", active: true);
            string server = service.Configuration["ConnectionInfo:Server"];
            // A free port has no server behind it, so the connection fails, and the 2 timeout
            // keeps the failure short.
            service.Configuration["ConnectionInfo:Server"] = "127.0.0.1," + ServiceFixture.FreePort();
            service.Configuration["ConnectionInfo:ConnectTimeout"] = "2";
            try
            {
                var response = await service.Http.GetAsync("/api/Calmenia/Start");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.DoesNotContain(CalmeniaService.Karins, k => k.ScaleIp == "127.0.0.6");
                Assert.False(ServiceFixture.IsListening(port));
            }
            finally
            {
                // Restoring the settings in finally keeps later tests in the shared fixture on the
                // working database, even when an assertion fails.
                service.Configuration["ConnectionInfo:Server"] = server;
                service.Configuration["ConnectionInfo:ConnectTimeout"] = "15";
            }
        }
    }
}

/*
 * Writes bridge.config, calls Settings.Load and checks the port, the allowed origins and the
 * portal address it yields. Port is reset to 15896 before each load, so a test can see that a bad
 * port value leaves it unchanged.
 */
using System.IO;
using Xunit;

namespace OBBETIX.ScannerBridge.Tests
{
    public class SettingsTests : BridgeTest
    {
        private static void Load(string config)
        {
            Settings.Port = 15896;
            File.WriteAllText(Config, config);
            Settings.Load();
        }

        [Fact]
        public void Config_sets_port_origins_and_portal()
        {
            // Spaces around '=' are ignored, and the '#' line and the line without '=' are
            // skipped. Origins are lowercased and lose their trailing slash, so OriginAllowed
            // matches regardless of case or slash.
            Load("# bridge\nport = 16000\nallow=https://A.example/\nallow=http://localhost:3000\nno key\nportal=http://p.example/x\n");
            Assert.Equal(16000, Settings.Port);
            Assert.Equal(new[] { "https://a.example", "http://localhost:3000" }, Settings.AllowedOrigins);
            Assert.Equal("http://p.example/x", Settings.PortalUrl);
            Assert.True(Settings.OriginAllowed("HTTPS://a.example/"));
            // Once allow lines exist, the portal's origin is allowed no longer.
            Assert.False(Settings.OriginAllowed(Origin));
        }

        [Fact]
        public void Without_allow_the_portal_is_the_one_origin()
        {
            Load("#allow=https://a.example\n");
            Assert.Equal(new[] { Origin }, Settings.AllowedOrigins);
        }

        [Fact]
        public void Port_that_is_not_a_number_keeps_the_default()
        {
            Load("port=abc\n");
            Assert.Equal(15896, Settings.Port);
        }
    }
}

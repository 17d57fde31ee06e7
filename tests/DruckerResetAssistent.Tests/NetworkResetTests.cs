/*
 * Checks that the Winsock button resets the network stack and switches the real IPv4 adapters to
 * DHCP, judged by the rewritten interfaces.csv and the log.
 */
using Xunit;

namespace DruckerResetAssistent.Tests
{
    public class NetworkResetTests
    {
        [Fact]
        public void ResetWinsock_ResetsTheStackAndSwitchesEveryRealIPv4InterfaceToDhcp()
        {
            using var host = new StandInHost();
            const string header = "InterfaceAlias,InterfaceIndex,NlMtu,Dhcp,IPAddress,DnsServers";
            host.Write("interfaces.csv", header, "Ethernet,3,1500,Disabled,192.0.2.50,192.0.2.1",
                "WLAN,5,1500,Disabled,198.51.100.7,198.51.100.1", "isatap,9,0,Disabled,203.0.113.9,203.0.113.1");
            host.RunForm(form =>
            {
                // reloads is false because this handler is not expected to reload the diagnostics;
                // waiting for a new gridProviders table would run into Pump's two-minute timeout.
                var log = form.Click("btnResetWinsock", "Winsock/IP zurückgesetzt", reloads: false);

                // The isatap row with MTU 0 stays untouched; the other two end with DHCP enabled
                // and empty address and DNS fields.
                Assert.Equal(new[] { header, "Ethernet,3,1500,Enabled,,", "WLAN,5,1500,Enabled,,", "isatap,9,0,Disabled,203.0.113.9,203.0.113.1" },
                    host.Read("interfaces.csv").Trim().Split('\n'));
                Assert.Contains("reset the Winsock Catalog", log);
                Assert.Contains("Resetting Interface Ethernet, OK!", log);
                Assert.Contains("IPv4-Adapter auf DHCP (IP & DNS) umgestellt.", log);
                Assert.Contains("Adapter WLAN: DHCP lease renewed.", log);
            });
        }
    }
}

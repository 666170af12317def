/*
 * Checks that ProcurarREPs finds a Rep started with discovery enabled: one answer on port 443 and
 * one on its iDX port, both from loopback addresses.
 */
using System.Linq;
using System.Net.NetworkInformation;
using RepDevice;
using Xunit;

namespace Briledex.Tests
{
    public class DescobertaTests
    {
        [Fact]
        public void ProcuraRelogiosNaRede()
        {
            // The probes go to every interface's broadcast: only inside the namespace tests/run.sh makes.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "Rode pelo tests/run.sh: a descoberta só pode sondar um namespace de rede só com loopback.");
            var rep = new Rep();
            rep.Iniciar(descoberta: true);
            try
            {
                // The result is a ';'-separated list of "address:port" entries, each split into
                // address and port.
                var achados = new EvmeLin().ProcurarREPs().Split(';').Select(r => r.Split(':')).ToList();
                // OrderBy on p != "443" sorts false first, so 443 leads whatever order the replies
                // came in.
                Assert.Equal(new[] { "443", rep.IdxPort.ToString() }, achados.Select(r => r[1]).OrderBy(p => p != "443"));
                Assert.All(achados, r => Assert.StartsWith("127.", r[0]));
            }
            finally
            {
                rep.Parar();
            }
        }
    }
}

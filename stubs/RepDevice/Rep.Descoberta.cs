// A plain stand-in for the time clock (REP): answers the discovery probes on UDP 1895.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RepDevice
{
    public partial class Rep
    {
        void IniciarDescoberta()
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 1895));
            fechar.Add(udp.Close);
            Rodar(() =>
            {
                while (!parado)
                {
                    var de = new IPEndPoint(IPAddress.Any, 0);
                    string pergunta;
                    try { pergunta = Encoding.ASCII.GetString(udp.Receive(ref de)); }
                    catch { return; }
                    string resposta = pergunta == "RENTELIO-REP_iDX?" ? "RENTELIO-REP_iDX:" + IdxPort
                        : pergunta == "RENTELIO-REP_iDClass?" ? "RENTELIO-REP_iDClass:" + Serial : null;
                    if (resposta != null)
                        udp.Send(Encoding.ASCII.GetBytes(resposta), resposta.Length, de);
                }
            });
        }
    }
}

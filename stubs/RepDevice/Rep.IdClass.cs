// A plain stand-in for the time clock (REP): the iDClass JSON protocol over HTTPS.
namespace RepDevice
{
    public partial class Rep
    {
        void IniciarIdClass(int porta) { }
        void IniciarDescoberta() { }
    }
}

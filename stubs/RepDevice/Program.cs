// A plain stand-in for the time clock (REP): starts RepDevice on the ports given and prints them.
using System;

namespace RepDevice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int idxPort = 1818, idclassPort = 8443;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--idx-port") idxPort = int.Parse(args[i + 1]);
                else if (args[i] == "--idclass-port") idclassPort = int.Parse(args[i + 1]);
                else { Console.Error.WriteLine("uso: RepDevice.exe [--idx-port N] [--idclass-port N]"); return 2; }
            }
            var rep = new Rep();
            rep.Iniciar(idxPort, idclassPort, true);
            Console.WriteLine("iDX: 127.0.0.1:" + rep.IdxPort);
            Console.WriteLine("iDClass: https://127.0.0.1:" + rep.IdClassPort);
            Console.WriteLine("Ctrl+C para sair");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}

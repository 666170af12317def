// Exemplo: usa a EvmeLin pela interface IEvmeLin, como faz um cliente COM.
using System;
using Briledex;

static class Exemplo
{
    static int Main(string[] args)
    {
        // The exit codes are 2 for a wrong argument count, 1 for a failed connection, and 0 once
        // the reads finish.
        if (args.Length != 3)
        {
            Console.Error.WriteLine("uso: Exemplo.exe <ip> <porta> <senha iDX | idclass>");
            return 2;
        }
        IEvmeLin rep = new EvmeLin();
        // int.Parse throws on a port that is not a number, and nothing catches it here.
        int porta = int.Parse(args[1]);
        EvmeLin.ErrosRep r;
        // Only the literal "idclass" chooses the iDClass path, which configures the port and then
        // connects with the default passcode 0. Any other third argument is passed as the passcode
        // text.
        if (args[2] == "idclass")
        {
            rep.iDClass_ConfigurePort(porta);
            r = rep.Conectar(args[0], porta);
        }
        else
            r = rep.Conectar_vb6(args[0], porta, args[2]);
        if (r != EvmeLin.ErrosRep.OK)
        {
            Console.Error.WriteLine("Falha ao conectar: " + r + " (" + rep.LastLog() + ")");
            return 1;
        }

        Console.WriteLine("Modelo: " + rep.Modelo + ", versão " + rep.VersaoFW);
        string sn;
        uint bobina, restante, uptime, cortes, acumulado, nsr;
        // Each read stands alone: a false result only skips its printed line, and the next read
        // still runs.
        if (rep.LerInfo(out sn, out bobina, out restante, out uptime, out cortes, out acumulado, out nsr))
            Console.WriteLine("Serial: " + sn + "; bobina " + bobina + ", restante " + restante + ", acumulado " + acumulado
                + ", cortes " + cortes + ", ligado há " + uptime + " s, NSR " + nsr);
        int a, m, d, h, mi, s;
        if (rep.LerDataHora(out a, out m, out d, out h, out mi, out s))
            Console.WriteLine("Data e hora: " + new DateTime(a, m, d, h, mi, s));
        string doc, cei, razao, endereco;
        int tipo;
        if (rep.LerEmpregador(out doc, out tipo, out cei, out razao, out endereco))
            Console.WriteLine("Empregador: " + razao + " (" + (tipo == 1 ? "CNPJ " : "CPF ") + doc + ", CEI " + cei + "), " + endereco);

        int n;
        // After the load, LerUsuario is called until it returns false, and each call yields one
        // user to print.
        if (rep.CarregarUsuarios(true, out n))
        {
            Console.WriteLine(n + " usuário(s):");
            long pis;
            string nome, senha, barras;
            int codigo, privilegios, ndig;
            uint rfid;
            while (rep.LerUsuario(out pis, out nome, out codigo, out senha, out barras, out rfid, out privilegios, out ndig))
                Console.WriteLine("  PIS " + pis + ": " + nome + ", código " + codigo + ", " + ndig + " digital(is)" + (privilegios == 1 ? ", administrador" : ""));
        }

        Console.WriteLine("AFD:");
        string linha;
        // Each piece returned by LerAFD is written as it comes, with no newline added.
        if (rep.BuscarAFD(1))
            while (rep.LerAFD(out linha))
                Console.Write(linha);
        rep.Desconectar();
        return 0;
    }
}

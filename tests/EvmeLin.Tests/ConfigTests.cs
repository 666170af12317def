/*
 * Checks that EvmeLin reads its timeouts, iDClass port and credentials from configuration. Each
 * test loads a copy of the library into a fresh AppDomain whose base directory and config file the
 * test controls. The constructor copies both assemblies into a per-test temporary directory and
 * starts the Rep with the expected login. Rodar runs SondaConfig inside the new domain and returns
 * its pipe-joined readings as one string for a single equality check. Dispose stops the Rep and
 * removes the directory.
 */
using System;
using System.IO;
using RepDevice;
using Xunit;

namespace Briledex.Tests
{
    /// <summary>Runs in an AppDomain whose base holds its own copy of EvmeLin.dll and its config.</summary>
    public class SondaConfig : MarshalByRefObject
    {
        /// <summary>
        /// The result holds the port, three timeouts, login and password, then the Conectar result
        /// and the session length, so a run that read everything yields a string ending in
        /// "|OK|32".
        /// </summary>
        public string Ler(int portaIdx)
        {
            var e = new EvmeLin();
            var r = string.Join("|", e.iDClassPort, e.ConnectTimeout, e.ReceiveTimeout, e.SendTimeout, e.iDClassLogin, e.iDClassPassword);
            return r + "|" + e.Conectar("127.0.0.1", portaIdx) + "|" + e.iDClassSession?.Length;
        }
    }

    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own
        /// directory and config files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "evmelin-cfg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These credentials match the ones both tests write into configuration, so Conectar
        /// returns OK only if they were read.
        /// </summary>
        readonly Rep rep = new Rep { Login = "chefe", Senha = "s3nha" };

        public ConfigTests()
        {
            Directory.CreateDirectory(dir);
            // The new domain resolves assemblies from dir, so both copies must be there;
            // EvmeLin.dll.config is also picked up next to this copy.
            File.Copy(typeof(EvmeLin).Assembly.Location, Path.Combine(dir, "EvmeLin.dll"));
            File.Copy(typeof(SondaConfig).Assembly.Location, Path.Combine(dir, "EvmeLin.Tests.dll"));
            rep.Iniciar();
        }

        public void Dispose()
        {
            rep.Parar();
            Directory.Delete(dir, true);
        }

        string Rodar(string appConfig)
        {
            var setup = new AppDomainSetup { ApplicationBase = dir, ShadowCopyFiles = "false" };
            // A null appConfig leaves the domain without an application config, so only the DLL's
            // own config file can supply settings.
            if (appConfig != null)
            {
                File.WriteAllText(Path.Combine(dir, "app.config"), appConfig);
                setup.ConfigurationFile = Path.Combine(dir, "app.config");
            }
            var dominio = AppDomain.CreateDomain("config", null, setup);
            try
            {
                // SondaConfig derives from MarshalByRefObject, so this is a proxy and Ler runs
                // inside the new domain; only the string comes back.
                var sonda = (SondaConfig)dominio.CreateInstanceAndUnwrap("EvmeLin.Tests", typeof(SondaConfig).FullName);
                return sonda.Ler(rep.IdxPort);
            }
            finally
            {
                // Runs in finally so the domain is unloaded even when Ler throws.
                AppDomain.Unload(dominio);
            }
        }

        [Fact]
        public void PadroesDoArquivoDeConfiguracaoDaDll()
        {
            // The expected 3000 and 5000 show that "3.000" and "5000,9" are both read as whole
            // numbers.
            File.WriteAllText(Path.Combine(dir, "EvmeLin.dll.config"),
                "<configuration><applicationSettings><Briledex.Properties.Settings>" +
                "<setting name='idx_timeoutconnect'><value>3.000</value></setting>" +
                "<setting name='idx_timeoutreceive'><value>4000</value></setting>" +
                "<setting name='idx_timeoutsend'><value>5000,9</value></setting>" +
                "<setting name='idclass_port'><value>" + rep.IdClassPort + "</value></setting>" +
                "<setting name='idclass_rewriteport'><value>" + rep.IdClassPort + "</value></setting>" +
                "<setting name='idclass_login'><value>chefe</value></setting>" +
                "<setting name='idclass_password'><value>s3nha</value></setting>" +
                "</Briledex.Properties.Settings></applicationSettings></configuration>");
            // The rewrite port sends even a connection on the iDX port over HTTPS.
            Assert.Equal(rep.IdClassPort + "|3000|4000|5000|chefe|s3nha|OK|32", Rodar(null));
        }

        [Fact]
        public void PadroesDoAppSettings()
        {
            string log = Path.Combine(dir, "idclass.log");
            // With no DLL config file, the timeouts take the values 2000, 10000 and 2000, while
            // port and credentials come from appSettings.
            Assert.Equal(rep.IdClassPort + "|2000|10000|2000|chefe|s3nha|OK|32", Rodar(
                "<configuration><appSettings>" +
                "<add key='idclass_port' value='" + rep.IdClassPort + "'/>" +
                "<add key='idclass_rewriteport' value='" + rep.IdClassPort + "'/>" +
                "<add key='idclass_login' value='chefe'/><add key='idclass_password' value='s3nha'/>" +
                "<add key='idclass_log_file' value='" + log + "'/>" +
                "</appSettings></configuration>"));
            // The log path set in appSettings must receive the login message, proving
            // idclass_log_file is honoured.
            Assert.Contains("Enviando dados de login...", File.ReadAllText(log));
        }
    }
}

// Stand-in for the NFS-e gateway that loads this plug-in, which can't be had here: it creates
// plugins.plugin_fisslex as the gateway does, prints its version and URLs, reads a request in the
// common model from a file, calls the operation named on the command line and prints the answer.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace host_nfse
{
    public class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("uso: host.exe EnviarLoteRps|ConsultarLoteRps|ConsultarNfseRps|ConsultarNfse|CancelarNfse pedido.xml");
                return 1;
            }
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_fisslex();
            string versao = "", producao = "", homologacao = "", resposta = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Console.WriteLine("Versao: " + versao);
            Console.WriteLine("Producao: " + producao);
            Console.WriteLine("Homologacao: " + homologacao);

            string url = ConfigurationManager.AppSettings["url"];
            X509Certificate2 certificado = null;
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["certificado"]))
                certificado = new X509Certificate2(ConfigurationManager.AppSettings["certificado"], ConfigurationManager.AppSettings["senha"]);
            // The plug-in writes the taker files here.
            Directory.CreateDirectory("lotes");

            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps((nfsetipos.BeltaroEnviarLoteRpsEnvio)Le(typeof(nfsetipos.BeltaroEnviarLoteRpsEnvio), args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps((nfsetipos.BeltaroConsultarLoteRpsEnvio)Le(typeof(nfsetipos.BeltaroConsultarLoteRpsEnvio), args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps((nfsetipos.BeltaroConsultarNfseRpsEnvio)Le(typeof(nfsetipos.BeltaroConsultarNfseRpsEnvio), args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse((nfsetipos.BeltaroConsultarNfseEnvio)Le(typeof(nfsetipos.BeltaroConsultarNfseEnvio), args[1]), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse((nfsetipos.BeltaroCancelarNfseEnvio)Le(typeof(nfsetipos.BeltaroCancelarNfseEnvio), args[1]), url, certificado, ref resposta);
                    break;
                default:
                    Console.WriteLine("Operacao desconhecida: " + args[0]);
                    return 1;
            }
            Console.WriteLine(resposta);
            return 0;
        }

        private static object Le(Type tipo, string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return new XmlSerializer(tipo).Deserialize(leitor);
        }
    }
}

// Stand-in for the gateway's shared assembly Funcoes: the log, the XML signer and the look-up of
// the configurador values, with only the members that plugin_fisslex calls.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Funcoes
{
    public static class Log
    {
        /// <summary>
        /// Appends the line to the log file in the working folder.
        /// </summary>
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs each element named tag (enveloped signature, referenced as "#" + its id attribute)
        /// and appends the Signature to the signed element's parent.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string uri, ref XmlDocument documento)
        {
            foreach (XmlElement elemento in documento.GetElementsByTagName(tag, "*"))
            {
                SignedXml assinatura = new SignedXml(documento);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                elemento.ParentNode.AppendChild(documento.ImportNode(assinatura.GetXml(), true));
            }
        }
    }

    public static class FunGenericas
    {
        /// <summary>
        /// The value the host's configuration file holds for that CNPJ and name (appSettings key
        /// "cnpj.name"), "" when none. Under Mono, ConfigurationManager.AppSettings comes back
        /// empty once a SOAP call has loaded System.Web's configuration, so the file is read.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            KeyValueConfigurationElement valor = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[cnpj + "." + nome];
            return valor == null ? "" : valor.Value;
        }
    }
}

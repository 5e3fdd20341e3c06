// The FISS-LEX web-service proxies, in the shape wsdl.exe gives them, following the SOAP contract
// the service publishes (SOAP 1.1, document/literal, wrapped, namespace "FISS-LEX").
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_fisslex_recepcaoloterps
{
    /// <summary>
    /// SoapHttpClientProtocol's Invoke posts a SOAP 1.1 envelope to Url and reads the reply. No
    /// constructor here assigns Url, so it must be set before Execute is called.
    /// </summary>
    [WebServiceBinding(Name = "WS_RecepcionarLoteRpsSoapBinding", Namespace = "FISS-LEX")]
    public class WS_RecepcionarLoteRps : SoapHttpClientProtocol
    {
        /// <summary>
        /// This attribute fixes the SOAPAction header and the wrapper names. With Wrapped
        /// parameters, the body is a WS_RecepcionarLoteRps.Execute element in the FISS-LEX
        /// namespace with one Enviarloterpsenvio child, whose text is the string argument. An XML
        /// lot passed in therefore travels as escaped text, not as child elements.
        /// </summary>
        [SoapDocumentMethod("FISS-LEXaction/AWS_RECEPCIONARLOTERPS.Execute", RequestElementName = "WS_RecepcionarLoteRps.Execute", RequestNamespace = "FISS-LEX", ResponseElementName = "WS_RecepcionarLoteRps.ExecuteResponse", ResponseNamespace = "FISS-LEX", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Enviarloterpsresposta")]
        public string Execute(string Enviarloterpsenvio)
        {
            // Invoke takes the arguments by position and returns the return value at index 0,
            // followed by any out values. Here only the Enviarloterpsresposta text comes back.
            object[] results = this.Invoke("Execute", new object[] { Enviarloterpsenvio });
            return ((string)(results[0]));
        }
    }
}

namespace proxy_fisslex_consultaloterps
{
    /// <summary>
    /// As with the reception proxy, Url has to be assigned before Execute.
    /// </summary>
    [WebServiceBinding(Name = "WS_ConsultaLoteRpsSoapBinding", Namespace = "FISS-LEX")]
    public class WS_ConsultaLoteRps : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("FISS-LEXaction/AWS_CONSULTALOTERPS.Execute", RequestElementName = "WS_ConsultaLoteRps.Execute", RequestNamespace = "FISS-LEX", ResponseElementName = "WS_ConsultaLoteRps.ExecuteResponse", ResponseNamespace = "FISS-LEX", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Consultarloterpsresposta")]
        public string Execute(ConsultarLoteRpsEnvio Consultarloterpsenvio, [XmlArrayItem("MensagemRetorno", IsNullable = false)] out tcMensagemRetorno[] Listamensagemretorno)
        {
            object[] results = this.Invoke("Execute", new object[] { Consultarloterpsenvio });
            // results[1] is the out parameter. It is assigned before the return, so every normal
            // return sets both.
            Listamensagemretorno = ((tcMensagemRetorno[])(results[1]));
            return ((string)(results[0]));
        }
    }

    /// <summary>
    /// These classes share names with nfse_fisslex types but are qualified with the FISS-LEX
    /// namespace. Neither can be cast to the other, so values must be copied field by field.
    /// </summary>
    [XmlType(Namespace = "FISS-LEX")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}

namespace proxy_consultanfserps
{
    [WebServiceBinding(Name = "WS_ConsultaNfsePorRpsSoapBinding", Namespace = "FISS-LEX")]
    public class WS_ConsultaNfsePorRps : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("FISS-LEXaction/AWS_CONSULTANFSEPORRPS.Execute", RequestElementName = "WS_ConsultaNfsePorRps.Execute", RequestNamespace = "FISS-LEX", ResponseElementName = "WS_ConsultaNfsePorRps.ExecuteResponse", ResponseNamespace = "FISS-LEX", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Consultarnfserpsresposta")]
        public string Execute(ConsultarNfseRpsEnvio Consultarnfserpsenvio, [XmlArrayItem("MensagemRetorno", IsNullable = false)] out tcMensagemRetorno[] Listamensagemretorno)
        {
            object[] results = this.Invoke("Execute", new object[] { Consultarnfserpsenvio });
            Listamensagemretorno = ((tcMensagemRetorno[])(results[1]));
            return ((string)(results[0]));
        }
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoRps
    {
        /// <summary>
        /// Numero is an int here, while nfse_fisslex.tcIdentificacaoRps holds a string. Moving a
        /// value across needs a parse, and a number with leading zeros loses them.
        /// </summary>
        public int Numero;
        public string Serie;
        /// <summary>
        /// Tipo has no Specified flag and is always sent.
        /// </summary>
        public sbyte Tipo;
    }

    /// <summary>
    /// Each proxy namespace declares its own tcIdentificacaoPrestador and tcMensagemRetorno. Being
    /// in different C# namespaces, the same names do not clash, but the types cannot be swapped
    /// between proxies.
    /// </summary>
    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}

namespace proxy_consultanfse
{
    [WebServiceBinding(Name = "WS_ConsultaNfseSoapBinding", Namespace = "FISS-LEX")]
    public class WS_ConsultaNfse : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("FISS-LEXaction/AWS_CONSULTANFSE.Execute", RequestElementName = "WS_ConsultaNfse.Execute", RequestNamespace = "FISS-LEX", ResponseElementName = "WS_ConsultaNfse.ExecuteResponse", ResponseNamespace = "FISS-LEX", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Consultarnfseresposta")]
        public string Execute(ConsultarNfseEnvio Consultarnfseenvio, [XmlArrayItem("MensagemRetorno", IsNullable = false)] out tcMensagemRetorno[] Listamensagemretorno)
        {
            object[] results = this.Invoke("Execute", new object[] { Consultarnfseenvio });
            Listamensagemretorno = ((tcMensagemRetorno[])(results[1]));
            return ((string)(results[0]));
        }
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// NumeroNfse is an int with no Specified flag, so it is always sent, as 0 when unset. The
        /// reference filters beside it are left out when null.
        /// </summary>
        public int NumeroNfse;
        /// <summary>
        /// The class name differs from nfse_fisslex's ConsultarNfseEnvioPeriodoEmissao, but the
        /// element name comes from this field, so both write PeriodoEmissao.
        /// </summary>
        public ABRASFConsultarNfseEnvioPeriodoEmissao PeriodoEmissao;
        public tcIdentificacaoTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class ABRASFConsultarNfseEnvioPeriodoEmissao
    {
        /// <summary>
        /// DataType "date" sends only the date part of each bound.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataInicial;
        [XmlElement(DataType = "date")]
        public DateTime DataFinal;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public string InscricaoEstadual;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoIntermediarioServico
    {
        /// <summary>
        /// The order here is CpfCnpj, InscricaoMunicipal and then RazaoSocial, so the elements go
        /// out in that order.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public string RazaoSocial;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// Cnpj and Cpf are two separate fields rather than the choice used in nfse_fisslex. Each
        /// is written only when not null, so setting just one sends just that element.
        /// </summary>
        public string Cnpj;
        public string Cpf;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "FISS-LEX")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}

namespace proxy_cancelamento
{
    /// <summary>
    /// The contract the four cancel proxies share: each WS_CancelarNfse differs only in its address.
    /// </summary>
    [WebServiceBinding(Name = "WS_CancelarNfseSoapBinding", Namespace = "FISS-LEX")]
    public class CancelarNfseSoap : SoapHttpClientProtocol
    {
        // The address comes from the appSettings entry named after the proxy (e.g.
        // "proxy_sinop.WS_CancelarNfse"), or is the municipality's own. It is read from the
        // configuration file itself: under Mono, ConfigurationManager.AppSettings comes back empty
        // once a SOAP call has loaded System.Web's configuration.
        public CancelarNfseSoap(string url)
        {
            // GetType() in a base constructor already returns the derived class, so each
            // WS_CancelarNfse subclass looks up its own key. The configuration file is opened
            // again on every construction.
            KeyValueConfigurationElement endereco = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[this.GetType().FullName];
            // An entry present in the file takes precedence over the address the subclass passes
            // in.
            this.Url = endereco == null ? url : endereco.Value;
        }

        [SoapDocumentMethod("FISS-LEXaction/AWS_CANCELARNFSE.Execute", RequestElementName = "WS_CancelarNfse.Execute", RequestNamespace = "FISS-LEX", ResponseElementName = "WS_CancelarNfse.ExecuteResponse", ResponseNamespace = "FISS-LEX", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Cancelarnfseresposta")]
        public string Execute(string Cancelarnfseenvio)
        {
            // As in reception, the cancel request goes as a string argument, escaped as text
            // inside Cancelarnfseenvio.
            object[] results = this.Invoke("Execute", new object[] { Cancelarnfseenvio });
            return ((string)(results[0]));
        }
    }

    /// <summary>
    /// Each subclass only fixes the default address handed to the base constructor. Which host is
    /// used follows from which namespace's WS_CancelarNfse is created, unless appSettings overrides
    /// it.
    /// </summary>
    public class WS_CancelarNfse : proxy_cancelamento.CancelarNfseSoap
    {
        public WS_CancelarNfse() : base("https://demo.fisslex.com.br/fiss-lex/servlet/aws_cancelarnfse")
        {
        }
    }
}

namespace proxy_cancelar_producao
{
    public class WS_CancelarNfse : proxy_cancelamento.CancelarNfseSoap
    {
        /// <summary>
        /// The override key for this class is "proxy_cancelar_producao.WS_CancelarNfse".
        /// </summary>
        public WS_CancelarNfse() : base("https://vilhena.fisslex.com.br/fiss-lex/servlet/aws_cancelarnfse")
        {
        }
    }
}

namespace proxy_caceres
{
    public class WS_CancelarNfse : proxy_cancelamento.CancelarNfseSoap
    {
        /// <summary>
        /// The override key for this class is "proxy_caceres.WS_CancelarNfse".
        /// </summary>
        public WS_CancelarNfse() : base("https://caceres.fisslex.com.br/fiss-lex/servlet/aws_cancelarnfse")
        {
        }
    }
}

namespace proxy_sinop
{
    public class WS_CancelarNfse : proxy_cancelamento.CancelarNfseSoap
    {
        /// <summary>
        /// The override key for this class is "proxy_sinop.WS_CancelarNfse".
        /// </summary>
        public WS_CancelarNfse() : base("https://sinop.fisslex.com.br/fiss-lex/servlet/aws_cancelarnfse")
        {
        }
    }
}

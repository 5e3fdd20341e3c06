// The FISS-LEX layout (ABRASF 1.0 as this service uses it), in the shape xsd.exe gives the schema,
// with only the types and members that plugin_fisslex uses.
using System;
using System.Xml.Serialization;

namespace nfse_fisslex
{
    /// <summary>
    /// XmlSerializer writes the fields of each type in this namespace as elements qualified with
    /// the ABRASF 1.0 namespace, in the order the fields are declared, so moving a field changes
    /// the element order the schema checks. Reference fields left null are not written. As an
    /// XmlRoot, this class can also be the document element of a serialized lot.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcLoteRps
    {
        /// <summary>
        /// NumeroLote, Cnpj and InscricaoMunicipal are plain strings, so the lot carries the
        /// provider's CNPJ directly rather than inside a CpfCnpj choice as tcIdentificacaoTomador
        /// does.
        /// </summary>
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// QuantidadeRps is an int with no Specified flag, so it is always written, as 0 when left
        /// unset. Nothing here derives it from the length of ListaRps.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem makes ListaRps a wrapper element holding one Rps child per array entry. A
        /// null array writes no ListaRps element at all.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcRps[] ListaRps;
        /// <summary>
        /// XmlAttribute writes id as an unqualified attribute, lower-case as the field is named. A
        /// null id writes no attribute.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissao has no DataType, so it is written as xs:dateTime with its time of day.
        /// DataEmissaoRps and Competencia in tcInfNfse are written as date only.
        /// </summary>
        public DateTime DataEmissao;
        /// <summary>
        /// These sbyte codes have no Specified flag and are always written, as 0 when left unset.
        /// Of the codes here, only RegimeEspecialTributacao can be left out.
        /// </summary>
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        /// <summary>
        /// This follows the XmlSerializer Specified convention. While the flag is false, the
        /// RegimeEspecialTributacao element is not written, whatever its value. On reading, the
        /// flag is set to true when the element is present.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// RpsSubstituido and the references after it are left out when null, so an RPS that
        /// replaces none keeps RpsSubstituido null.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoRps
    {
        /// <summary>
        /// Numero is a string here, so any leading zeros it holds are written as given.
        /// </summary>
        public string Numero;
        public string Serie;
        /// <summary>
        /// Tipo is an sbyte with no Specified flag, so it is always written.
        /// </summary>
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        /// <summary>
        /// CodigoCnae is written only while CodigoCnaeSpecified is true. Otherwise, the int's
        /// value, even 0, never appears.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio has no Specified flag, so it is always written, as 0 when left unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos and IssRetido are the only members of tcValores without a Specified flag,
        /// so they are always written. Every other value needs its flag set to appear. Decimals are
        /// written in invariant culture with their scale kept: 1250.50m gives "1250.50" and 1250.5m
        /// gives "1250.5".
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        /// <summary>
        /// Aliquota is written exactly as set, with no scaling here: 0.05m writes "0.05" and 5m
        /// writes "5".
        /// </summary>
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosPrestador
    {
        /// <summary>
        /// tcDadosPrestador is the provider block that tcInfNfse.PrestadorServico holds, pairing
        /// the identification with an address.
        /// </summary>
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoTomador
    {
        /// <summary>
        /// CpfCnpj holds the customer's document as a choice between a Cnpj and a Cpf element,
        /// decided by tcCpfCnpj.ItemElementName.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public string InscricaoEstadual;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// XmlChoiceIdentifier ties Item to ItemElementName. On writing, the enum value picks
        /// whether the string goes out as Cnpj or Cpf. On reading, the element found sets it.
        /// ItemElementName defaults to Cnpj, the enum member with value 0, so a CPF stored without
        /// setting it is written under a Cnpj element.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// The serializer maps this enum to the choice by member name, so Cnpj and Cpf must match the
    /// element names given on tcCpfCnpj.Item. IncludeInSchema = false keeps the enum out of
    /// generated schema.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        /// <summary>
        /// CodigoMunicipio is written only while CodigoMunicipioSpecified is true.
        /// </summary>
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Cep is an int, so it is written as plain digits without leading zeros: a postal code of
        /// 01310100 is held and written as 1310100. It appears only while CepSpecified is true.
        /// </summary>
        public int Cep;
        [XmlIgnore]
        public bool CepSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
        /// <summary>
        /// RazaoSocial comes first in this type. The intermediary type in the FISS-LEX proxies
        /// declares it last, so the two write their elements in different orders.
        /// </summary>
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        /// <summary>
        /// This is the query for a lot's result, identified by the provider and the Protocolo
        /// string returned on reception.
        /// </summary>
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// NumeroNfse is a string here, left out when null. The FISS-LEX proxy type holds it as an
        /// int.
        /// </summary>
        public string NumeroNfse;
        /// <summary>
        /// Each reference filter left null is not written, so a query can carry only the filters it
        /// sets.
        /// </summary>
        public ConsultarNfseEnvioPeriodoEmissao PeriodoEmissao;
        public tcIdentificacaoTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class ConsultarNfseEnvioPeriodoEmissao
    {
        /// <summary>
        /// DataType "date" writes only the date part, dropping the time of day of the DateTime
        /// held.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataInicial;
        [XmlElement(DataType = "date")]
        public DateTime DataFinal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is a string here, left out when null.
        /// </summary>
        public string CodigoCancelamento;
        /// <summary>
        /// This id attribute is written on InfPedidoCancelamento and is left out when null.
        /// </summary>
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// CodigoMunicipio is always written, as 0 when left unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// On reading, the element name sets the runtime type of Item: CompNfse gives a tcCompNfse,
        /// and ListaMensagemRetorno gives a ListaMensagemRetorno. Code reading a response must
        /// therefore test Item's type. On writing, a value of any other type cannot be serialized.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Item works as in ConsultarNfseRpsResposta: a Cancelamento element gives a
        /// tcCancelamentoNfse, and an error list gives a ListaMensagemRetorno.
        /// </summary>
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    /// <summary>
    /// AnonymousType together with XmlRoot lets this class be read both as a document element and
    /// as the Item element of the responses above.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd", IsNullable = false)]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// XmlElement on an array writes one MensagemRetorno element per entry directly inside
        /// ListaMensagemRetorno, with no extra wrapper. A null array writes none.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// DataEmissao is read as xs:dateTime with a time, while DataEmissaoRps and Competencia
        /// below are date only.
        /// </summary>
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        [XmlAttribute]
        public string id;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd")]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// DataHoraCancelamento has no DataType, so it is read as xs:dateTime including the time.
        /// </summary>
        public DateTime DataHoraCancelamento;
    }
}

/*
 * Converts the program's common NFS-e request objects into the municipal layout, sends them to the
 * municipal web-service endpoints, and turns each reply back into an XML string in the common
 * response format. Each public operation takes the same path. A Converte* method maps the request,
 * XmlSerializer writes it as text that is logged and loaded into an XmlDocument, and a proxy class
 * posts it to the base URL plus an endpoint suffix. The reply is then either passed through with
 * namespace and tag rewrites, or rebuilt by string concatenation from the first matching elements.
 * BeltaroConsultarLoteRps writes a small taker file under lotes\ that BeltaroConsultarNfse reads
 * back, so the NFS-e query needs an earlier successful lot query for the same provider and note
 * number. Cancellation picks its proxy by environment and municipality code, not by the url
 * argument.
 */
using nfsetipos;
using nfsecomum;
using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO;

using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Funcoes;
namespace plugins
{
    /// <summary>
    /// Adapts the common request model to this municipal layout and back. Each public Beltaro*
    /// method builds a request, calls one web-service endpoint and writes the reply, in the
    /// standard response format, to the `resposta` ref parameter.
    /// </summary>
    public class plugin_fisslex : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao; the longer VERSAO text is only appended to the log line each
        /// operation writes on entry.
        /// </summary>
        private const string VERSAONOVA = "6";
        private const string VERSAO = "v6 23/10/2019";
        private const string NAMESPACE = "http:/www.abrasf.org.br/nfse.xsd";
        private const string CABECALHO = "<cabecalho versao=\"1.0\"><versaoDados>1</versaoDados></cabecalho>";

        /// <summary>
        /// Municipality codes compared with IdentificacaoNfse.CodigoMunicipio in
        /// BeltaroCancelarNfse. Each selects its own production cancellation proxy, and SINOP also
        /// selects the rewrite of error codes in a failed cancellation reply.
        /// </summary>
        private const int SINOP = 5107909;
        private const int VILHENA = 1100304;
        private const int CACERES = 5102504;
        private string protocolo;

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter, overwriting whatever the caller passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Both values are prefixes, not complete endpoints: each operation appends a lowercase
        /// suffix such as recepcionarloterps or consultanfse. The production host contains the
        /// literal word MUNICIPIO, which nothing in this class replaces.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = @"https://MUNICIPIO.fisslex.com.br/fiss-lex/servlet/aws_";
            homologacao = @"https://demo.fisslex.com.br/fiss-lex/servlet/aws_";
        }

        /// <summary>
        /// Its signature matches RemoteCertificateValidationCallback. It logs the subject name and
        /// accepts the server certificate only when the SSL policy check reported no errors at all,
        /// so any chain or name mismatch rejects the connection.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: "+certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

      
        /// <summary>
        /// Sends an RPS batch. The request is converted, serialized, signed when a certificate is
        /// given, reduced to a single default namespace declaration, and posted as a string to
        /// recepcionarloterps. The reply is kept as text: the wrapper tags and namespace resets are
        /// rewritten rather than the reply being parsed into objects.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroEnviarLoteRps " + VERSAO);

            // The wrapper envio is passed along with its inner request because ComplementoLote
            // drives the out-of-municipality rule and ComplementoRps supplies each RPS's state
            // registration.
            nfse_fisslex.EnviarLoteRpsEnvio orig = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);
            // 512000 is only the starting capacity; the MemoryStream grows if the serialized lot
            // is larger.
            Stream stream = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_fisslex.EnviarLoteRpsEnvio));

            s.Serialize(stream, orig);

            // Serialize leaves the position at the end of the stream; without this rewind the Read
            // below would copy no bytes. The buffer is sized from Length, so the whole document is
            // copied in one Read.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            string strOrig = Encoding.UTF8.GetString(bt);

            Log.WriteLine("ENVIO convertido\r\n" + strOrig);

            // The signer works on an XmlDocument, so the text must parse here; a malformed
            // serialization throws before anything is sent.
            XmlDocument x = new XmlDocument();
            x.LoadXml(strOrig);

            proxy_fisslex_recepcaoloterps.WS_RecepcionarLoteRps transmitir = new proxy_fisslex_recepcaoloterps.WS_RecepcionarLoteRps();

            string resp;

            // Signing happens only when a certificate is supplied; otherwise the unsigned text is
            // sent unchanged.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // The InfRps elements are signed before the enclosing LoteRps, so the lot is
                // signed over a document that already holds the per-RPS signature results.
                AssinadorXml.AssinaXML(certificado, "InfRps", "id", null, ref x);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "id", null, ref x);
            }

            // From here on the string, not x, is what gets sent, so later text edits do not touch
            // the XmlDocument.
            strOrig = x.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + strOrig);

            // The suffix is concatenated directly, so url must end exactly where the RetornaURLs
            // prefixes end.
            transmitir.Url = url + "recepcionarloterps";
            Log.WriteLine("URL = " + transmitir.Url);

            // The client certificate is attached only for https base URLs; plain http calls go
            // without it.
            if (url.StartsWith("https"))
            {    
                transmitir.ClientCertificates.Add(certificado);
            }
            // The serializer declares xsi and xsd prefixes before the default namespace. This
            // collapses the three declarations into the default one alone. The match is exact
            // text, so if the attributes come out in another order or with another namespace the
            // string is sent untouched.
            strOrig = strOrig.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");
            Log.WriteLine("ENVIO ASSINADO - CABEÇALHO ALTERADO: ");
            Log.WriteLine(strOrig);
            // The proxy takes the whole signed XML as one string argument and returns the service
            // reply as a string.
            resp = transmitir.Execute(strOrig);

            // The '*' namespace argument matches these elements in any namespace. Indexing [0]
            // below requires the reply to contain at least one Protocolo and one DataRecebimento
            // element.
            XmlDocument x2 = new XmlDocument();
            x2.LoadXml(resp);
            XmlNodeList lista2 = x2.GetElementsByTagName("Protocolo", "*");
            XmlNodeList lista3 = x2.GetElementsByTagName("DataRecebimento", "*");
            Log.WriteLine("<DataRecebimento>" + lista3[0].InnerText + "</DataRecebimento>");
            // InnerText of an element is never null, so in practice the test is for a non-empty
            // protocol. With <Protocolo>abc</Protocolo> only the ListaMensagemRetorno tags are
            // removed. With <Protocolo/>, the zero NumeroLote, the empty Protocolo and the
            // DataRecebimento element, matched by its exact text, are removed instead, leaving the
            // messages.
            if (lista2[0].InnerText != null && !lista2[0].InnerText.Equals(""))
                resposta = resp.Replace("<ListaMensagemRetorno>", "").Replace("</ListaMensagemRetorno>", "");
            else
                resposta = resp.Replace("<NumeroLote>0</NumeroLote>", "").Replace("<Protocolo/>", "").Replace("<DataRecebimento>" + lista3[0].InnerText + "</DataRecebimento>", "");
            
            // Every xmlns="" reset in the reply is turned into the common response namespace, so
            // elements the reply left in no namespace are read in the same namespace as the rest
            // of the common format.
            resposta = resposta.Replace("xmlns=\"\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
        }

        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroEnviarLoteRpsSincrono " + VERSAO);
            return;
        }

        /// <summary>
        /// Queries a lot by protocol. The layout object is serialized and loaded only for the log
        /// and as a parse check. The proxy receives a separately built request object and returns
        /// the reply text plus an out array of messages. Messages produce a Situacao 3 error
        /// response. Otherwise the first matching elements are copied into a Situacao 4 response
        /// for one NFS-e, and the taker's identification is saved for BeltaroConsultarNfse.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroConsultarLoteRps " + VERSAO);

            nfse_fisslex.ConsultarLoteRpsEnvio orig = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_fisslex.ConsultarLoteRpsEnvio));

            s.Serialize(stream, orig);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            string strOrig = Encoding.UTF8.GetString(bt);

            strOrig = strOrig.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");
            Log.WriteLine("ENVIO convertido\r\n" + strOrig);

            XmlDocument x = new XmlDocument();
            x.LoadXml(strOrig);

            // This empty array is replaced by the out argument of Execute; it only gives ret a
            // value before the call.
            proxy_fisslex_consultaloterps.tcMensagemRetorno[] ret = new proxy_fisslex_consultaloterps.tcMensagemRetorno[0];

            proxy_fisslex_consultaloterps.ConsultarLoteRpsEnvio cons = new proxy_fisslex_consultaloterps.ConsultarLoteRpsEnvio();
            cons.Prestador = new proxy_fisslex_consultaloterps.tcIdentificacaoPrestador();
            // Only the protocol, provider CNPJ and municipal registration reach the proxy request;
            // everything else in orig is ignored.
            cons.Protocolo = orig.Protocolo;
            cons.Prestador.Cnpj = orig.Prestador.Cnpj;
            cons.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            proxy_fisslex_consultaloterps.WS_ConsultaLoteRps transmitir = new proxy_fisslex_consultaloterps.WS_ConsultaLoteRps();
            transmitir.Url = url + "consultaloterps";
            Log.WriteLine("URL = " + transmitir.Url);

            if (url.StartsWith("https"))
            {
                transmitir.ClientCertificates.Add(certificado);
            }

            string retorno = transmitir.Execute(cons, out ret);


            Log.WriteLine("RESPOSTA\r\n" + retorno);
            Log.WriteLine("RESPOSTA\r\n" + ret.ToString());

            // Any returned message counts as failure, even if the reply text also carries a note.
            if (ret.Length > 0)
            {
                Log.WriteLine("Nota com Erros !!!");
                string retornos = "";

                for (int i = 0; i < ret.Length; i++)
                {
                    // Messages are concatenated in reply order, each as Codigo, Mensagem and
                    // Correcao inside MensagemRetorno. The text is inserted as is.
                    retornos += "<MensagemRetorno><Codigo>" + ret[i].Codigo + "</Codigo><Mensagem>" + ret[i].Mensagem + "</Mensagem><Correcao>" + ret[i].Correcao + "</Correcao></MensagemRetorno>";
                }

                // Situacao 3 marks this error branch and Situacao 4 the success branch below; the
                // numbers are fixed text in the built response.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>" + retornos + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                
            }
            else
            {
                Log.WriteLine("Nota Efetivada");
                XmlDocument x2 = new XmlDocument();
                x2.LoadXml(retorno);

                // Numero appears for the NFS-e and again inside the RPS identification. lista[0]
                // is taken as the NFS-e number and lista[1] as the RPS number, so this relies on
                // document order and on the reply holding at least two Numero elements.
                XmlNodeList lista = x2.GetElementsByTagName("Numero", "*");
                XmlNodeList lista2 = x2.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList lista3 = x2.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList lista4 = x2.GetElementsByTagName("Serie", "*");
                XmlNodeList lista5 = x2.GetElementsByTagName("Tipo", "*");
                XmlNodeList lista6 = x2.GetElementsByTagName("DataEmissaoRps", "*");
                XmlNodeList lista7 = x2.GetElementsByTagName("Competencia", "*");
                string competencia = "";
                string dataEmissaoRps = "";
                string dataEmissao = "";
                // Competencia is optional; when absent an empty Competencia element is written.
                if (lista7 != null && lista7.Count > 0)
                    competencia = lista7[0].InnerText;

                if (lista3 != null && lista3.Count > 0)
                {
                    // A trimmed date shorter than 11 characters is treated as date-only and gets a
                    // midnight time. For example, a 10-character yyyy-MM-dd value becomes
                    // yyyy-MM-ddT00:00:00, while a value that already holds a time is kept.
                    if (lista3[0].InnerText.Trim().Length<11)
                        dataEmissao = lista3[0].InnerText + "T00:00:00";
                    else
                        dataEmissao = lista3[0].InnerText;
                }
                // The RPS emission date gets the same date-only padding as the NFS-e date above.
                if (lista6 != null && lista6.Count > 0)
                {
                    if (lista6[0].InnerText.Trim().Length < 11)
                        dataEmissaoRps = lista6[0].InnerText + "T00:00:00";
                    else
                        dataEmissaoRps = lista6[0].InnerText;
                }

                // Builds a response with a single NFS-e. Status is fixed at 0. CodigoVerificacao,
                // Serie and Tipo use their first match without a count check, while the dates and
                // Competencia fall back to empty strings.
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
"<Situacao>4</Situacao>\n" +
  "<ListaNfse>\n" +
     "<CompNfse>\n" +
        "<Nfse>\n" +
           "<InfNfse>\n" +
              "<Numero>" + lista[0].InnerText + "</Numero>\n" +
              "<CodigoVerificacao>" + lista2[0].InnerText + "</CodigoVerificacao>\n" +
              "<DataEmissao>" + dataEmissao + "</DataEmissao>\n" +
              "<DeclaracaoPrestacaoServico>\n" +
                 "<InfDeclaracaoPrestacaoServico>\n" +
                   "<Rps>\n" +
                      "<IdentificacaoRps>\n" +
                       "<Numero>" + lista[1].InnerText + "</Numero>\n" +
                       "<Serie>" + lista4[0].InnerText + "</Serie>\n" +
                       "<Tipo>" + lista5[0].InnerText + "</Tipo>\n" +
                      "</IdentificacaoRps>\n" +
                      "<DataEmissao>" + dataEmissaoRps + "</DataEmissao>\n" +
                      "<Status>0</Status>\n" +
                   "</Rps>\n" +
                  "<Competencia>" + competencia + "</Competencia>\n" +
                "</InfDeclaracaoPrestacaoServico>\n" +
              "</DeclaracaoPrestacaoServico>\n" +
            "</InfNfse>\n" +
         "</Nfse>\n" +
       "</CompNfse>\n" +
     "</ListaNfse>\n" +
  "</ConsultarLoteRpsResposta>";

                // Written only on success. The file name joins the provider's document with the
                // NFS-e number taken from lista[0], and BeltaroConsultarNfse later rebuilds the
                // same name.
                GeraArqTomador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, x2, lista[0].InnerText);

            }
        }

        /// <summary>
        /// Looks up the NFS-e issued for one RPS. The flow matches BeltaroConsultarLoteRps: the
        /// layout object is serialized for the log, and a separate proxy request is sent. The error
        /// response carries no Situacao. The success response reuses the emission date for three
        /// fields and writes no taker file.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroConsultarNfseRps " + VERSAO);

            nfse_fisslex.ConsultarNfseRpsEnvio orig = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_fisslex.ConsultarNfseRpsEnvio));
            s.Serialize(stream, orig);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            string strOrig = Encoding.UTF8.GetString(bt);

            strOrig = strOrig.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");
            Log.WriteLine("ENVIO convertido\r\n" + strOrig);

            XmlDocument x = new XmlDocument();
            x.LoadXml(strOrig);

            proxy_consultanfserps.tcMensagemRetorno[] ret = new proxy_consultanfserps.tcMensagemRetorno[0];
            
            proxy_consultanfserps.ConsultarNfseRpsEnvio cons = new proxy_consultanfserps.ConsultarNfseRpsEnvio();
            cons.IdentificacaoRps = new proxy_consultanfserps.tcIdentificacaoRps();
            cons.Prestador = new proxy_consultanfserps.tcIdentificacaoPrestador();
            // The RPS number must be plain digits within int range. Leading zeros are dropped, so
            // "000123" is sent as 123, and any other text throws before the call.
            cons.IdentificacaoRps.Numero = int.Parse(orig.IdentificacaoRps.Numero);
            cons.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            cons.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            cons.Prestador.Cnpj = orig.Prestador.Cnpj;
            cons.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            proxy_consultanfserps.WS_ConsultaNfsePorRps transmitir = new proxy_consultanfserps.WS_ConsultaNfsePorRps();
            transmitir.Url = url + "consultanfseporrps";

            if (url.StartsWith("https"))
            {
                transmitir.ClientCertificates.Add(certificado);
            }

            string retorno = transmitir.Execute(cons, out ret);

            Log.WriteLine("RESPOSTA\r\n" + retorno);

            // As in the lot query, any message in the out array makes this an error response,
            // whatever the reply text holds.
            if (ret.Length > 0)
            {
                Log.WriteLine("ConsultaRps com Erros !!!");
                string retornos = "";

                for (int i = 0; i < ret.Length; i++)
                {
                    retornos += "<MensagemRetorno><Codigo>" + ret[i].Codigo + "</Codigo><Mensagem>" + ret[i].Mensagem + "</Mensagem><Correcao>" + ret[i].Correcao + "</Correcao></MensagemRetorno>";
                }

                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retornos + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }
            else
            {
                Log.WriteLine("ConsultaRps");
                XmlDocument x2 = new XmlDocument();
                x2.LoadXml(retorno);

                XmlNodeList lista = x2.GetElementsByTagName("Numero", "*");
                XmlNodeList lista2 = x2.GetElementsByTagName("CodigoVerificacao", "*");
                XmlNodeList lista3 = x2.GetElementsByTagName("DataEmissao", "*");
                XmlNodeList lista4 = x2.GetElementsByTagName("Serie", "*");
                XmlNodeList lista5 = x2.GetElementsByTagName("Tipo", "*");
                // Same first-match rule: lista[1] is the RPS number. The first DataEmissao fills
                // the NFS-e date, the RPS date and Competencia, without the date-only padding used
                // in the lot query. Status is fixed at 0.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>" + lista[0].InnerText + "</Numero><CodigoVerificacao>" + lista2[0].InnerText + "</CodigoVerificacao><DataEmissao>" + lista3[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + lista[1].InnerText + "</Numero><Serie>" + lista4[0].InnerText + "</Serie><Tipo>" + lista5[0].InnerText + "</Tipo></IdentificacaoRps><DataEmissao>" + lista3[0].InnerText + "</DataEmissao> <Status>0</Status></Rps><Competencia>" + lista3[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
            }

        }

        /// <summary>
        /// Looks up one NFS-e by number. Only NumeroNfseInicial of the range is used. The
        /// conversion reads the taker file written by BeltaroConsultarLoteRps, and the request is
        /// converted twice, first into the layout object and then into the proxy object. A reply
        /// without any Numero element yields a fixed Codigo 99 message instead of an NFS-e.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroConsultarNfse " + VERSAO);

            nfse_fisslex.ConsultarNfseEnvio orig = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_fisslex.ConsultarNfseEnvio));

            s.Serialize(stream, orig);

            stream.Seek(0, SeekOrigin.Begin);

            byte[] bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            string strOrig = Encoding.UTF8.GetString(bt);
            strOrig = strOrig.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"", "xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\"");
            Log.WriteLine("ENVIO convertido\r\n" + strOrig);

            XmlDocument x = new XmlDocument();
            x.LoadXml(strOrig);

            proxy_consultanfse.tcMensagemRetorno[] ret = new proxy_consultanfse.tcMensagemRetorno[0];
            // The second conversion reduces the note number to an int with retornaNumeroNfse and
            // copies the taker read from the file.
            proxy_consultanfse.ConsultarNfseEnvio cons = ConverteConsultaNfse(orig);

            proxy_consultanfse.WS_ConsultaNfse transmitir = new proxy_consultanfse.WS_ConsultaNfse();
            transmitir.Url = url + "consultanfse";
            Log.WriteLine("URL = " + transmitir.Url);

            // The proxy object is serialized again only so the exact request can be logged;
            // strOrig is overwritten and not sent.
            stream = new MemoryStream(512000);

            s = new XmlSerializer(typeof(proxy_consultanfse.ConsultarNfseEnvio));
            s.Serialize(stream, cons);
            stream.Seek(0, SeekOrigin.Begin);
            bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            strOrig = Encoding.UTF8.GetString(bt);

            Log.WriteLine("ENVIO convertido consulta \r\n" + strOrig);
            
            

            // As in the other queries, Execute returns the reply text and fills ret with any
            // messages.
            string retorno = transmitir.Execute(cons, out ret);

            Log.WriteLine("RESPOSTA\r\n" + retorno);
            Log.WriteLine("erros? " + ret.Length);
            if (ret.Length > 0)
            {
                Log.WriteLine("ConsultaNfse com Erros !!!");
                string retornos = "";

                for (int i = 0; i < ret.Length; i++)
                {
                    retornos += "<MensagemRetorno><Codigo>" + ret[i].Codigo + "</Codigo><Mensagem>" + ret[i].Mensagem + "</Mensagem><Correcao>" + ret[i].Correcao + "</Correcao></MensagemRetorno>";
                }

                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retornos + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }
            else
            {
                XmlDocument x2 = new XmlDocument();
                x2.LoadXml(retorno);

                XmlNodeList lista = x2.GetElementsByTagName("Numero", "*");
                // Only Numero is checked. The other lists are indexed [0] unconditionally, and
                // lista[1] needs a second Numero for the RPS.
                if (lista != null && lista.Count > 0)
                { 
                    XmlNodeList lista2 = x2.GetElementsByTagName("CodigoVerificacao", "*");
                    XmlNodeList lista3 = x2.GetElementsByTagName("DataEmissao", "*");
                    XmlNodeList lista4 = x2.GetElementsByTagName("Serie", "*");
                    XmlNodeList lista5 = x2.GetElementsByTagName("Tipo", "*");
                    // Unlike the two other success builders, this one wraps CompNfse in ListaNfse
                    // and fixes Status at 1. The first DataEmissao again fills the NFS-e date, the
                    // RPS date and Competencia.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + lista[0].InnerText + "</Numero><CodigoVerificacao>" + lista2[0].InnerText + "</CodigoVerificacao><DataEmissao>" + lista3[0].InnerText + "</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + lista[1].InnerText + "</Numero><Serie>" + lista4[0].InnerText + "</Serie><Tipo>" + lista5[0].InnerText + "</Tipo></IdentificacaoRps><DataEmissao>" + lista3[0].InnerText + "</DataEmissao><Status>1</Status></Rps><Competencia>" + lista3[0].InnerText + "</Competencia></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    // Returned when the reply parses but has no Numero, so the caller gets a
                    // message list in the normal error shape instead of an empty response.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                 "<ListaMensagemRetorno>\n" +
                                 "<MensagemRetorno>\n" +
                                 "<Codigo>99</Codigo>\n" +
                                 "<Mensagem>Lista de Notas foi retornada vazia ou sem número da Nota pela prefeitura</Mensagem>\n" +
                                 "<Correcao>Realizar nova operação ou verificar se essa operação funciona corretamente na prefeitura</Correcao>\n" +
                                 "</MensagemRetorno>\n" +
                                 "</ListaMensagemRetorno>\n" +
                                 "</ConsultarNfseFaixaResposta>";
                }
            }

        }

        /// <summary>
        /// Cancels an NFS-e. The serialized request is cut down by text replacement to its inner
        /// Pedido element and passed to a proxy chosen by Ambiente and CodigoMunicipio; url and
        /// certificado are not read. A reply containing Numero is turned into a cancellation
        /// confirmation. Any other reply is passed through with the namespace fix, and for SINOP
        /// some error codes are rewritten.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_fisslex BeltaroCancelarNfse " + VERSAO);

            // The conversion shortens long note numbers through retornaNumeroNfse before they are
            // serialized.
            nfse_fisslex.CancelarNfseEnvio orig = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            Stream stream = new MemoryStream(512000);
            XmlSerializer s = new XmlSerializer(typeof(nfse_fisslex.CancelarNfseEnvio));

            s.Serialize(stream, orig);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] bt = new byte[stream.Length];
            stream.Read(bt, 0, (int)stream.Length);
            string strOrig = Encoding.UTF8.GetString(bt);
           

            // Logged before the edits below, so this log shows the full envelope with its
            // declarations.
            Log.WriteLine("ENVIO convertido\r\n" + strOrig);

            // The edits must run in this order. The serializer writes <CancelarNfseEnvio
            // xmlns:xsi=".." xmlns:xsd=".." xmlns="..">. The xsd attribute is removed first, so
            // the next line can match the start tag followed directly by its xsi attribute. The
            // closing default-namespace attribute is then removed by whichever of the two
            // namespace forms matches. The result is only <Pedido>...</Pedido>.
            strOrig = strOrig.Replace("<?xml version=\"1.0\"?>", "");
            strOrig = strOrig.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ", "");
            strOrig = strOrig.Replace("<CancelarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ", "");
            strOrig = strOrig.Replace("xmlns=\"http:/www.abrasf.org.br/nfse.xsd\">", "");
            strOrig = strOrig.Replace("xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">", "");
            strOrig = strOrig.Replace("</CancelarNfseEnvio>", "");

            Log.WriteLine("ENVIO sem assinar\r\n" + strOrig);

            XmlDocument x = new XmlDocument();
            // Parsing checks that what remains is one well-formed root element; if the text edits
            // missed, the leftover attribute text makes this throw.
            x.LoadXml(strOrig);

            string retorno = "";

            // Ambiente is compared case-sensitively with lowercase "p" and "h". In production each
            // listed municipality has its own proxy class, while test uses one proxy for all. No
            // Url is assigned, so each proxy keeps its built-in endpoint.
            if (envio.Ambiente.Equals("p") && envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == VILHENA)
            {
                proxy_cancelar_producao.WS_CancelarNfse producao = new proxy_cancelar_producao.WS_CancelarNfse();
                retorno = producao.Execute(strOrig);
            }
            else if (envio.Ambiente.Equals("p") && envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == CACERES)
            {
                proxy_caceres.WS_CancelarNfse producao = new proxy_caceres.WS_CancelarNfse();
                retorno = producao.Execute(strOrig);
            }
            else if (envio.Ambiente.Equals("p") && envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == SINOP)
            {
                proxy_sinop.WS_CancelarNfse producao = new proxy_sinop.WS_CancelarNfse();
                retorno = producao.Execute(strOrig);
            }
            else if (envio.Ambiente.Equals("h"))
            {
                proxy_cancelamento.WS_CancelarNfse homologacao = new proxy_cancelamento.WS_CancelarNfse();
                retorno = homologacao.Execute(strOrig);
            }

            
           
            Log.WriteLine("RESPOSTA\r\n" + retorno);

            XmlDocument x2 = new XmlDocument();
            XmlNodeList lista = null;

            // The reply must parse. A Numero element in any namespace is taken as a successful
            // cancellation.
            x2.LoadXml(retorno);
            lista = x2.GetElementsByTagName("Numero", "*");
            if (lista != null && lista.Count > 0)
            {
                // The confirmation is built from the reply and the request. Its own xmlns="" is
                // not rewritten on this branch, so RetCancelamento stays in no namespace inside
                // the response.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(retorno, envio, lista[0].InnerText) + "</CancelarNfseResposta>";
            }
            else
            {
                //=======SINOP=======//
                if (envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio == SINOP)
                {
                    // For SINOP, after the namespace fix, codes E45 and S7 are both reported as
                    // E97. Other codes pass through unchanged.
                    resposta = retorno;
                    resposta = resposta.Replace("xmlns=\"\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
                    resposta = resposta.Replace("<Codigo>E45</Codigo>", "<Codigo>E97</Codigo>").Replace("<Codigo>S7</Codigo>","<Codigo>E97</Codigo>");
                }
                else
                {
                    resposta = retorno;
                    resposta = resposta.Replace("xmlns=\"\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
                }
            }
        }
   
        #region "CONVERSÕES FISSLEX"
        /// <summary>
        /// Builds the municipal lot. QuantidadeRps sets both the array size and the loop count, so
        /// the source ListaRps and envio.ComplementoRps must each have at least that many entries.
        /// The i-th complement is paired with the i-th RPS.
        /// </summary>
        private nfse_fisslex.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.BeltaroEnviarLoteRpsEnvio envio)
        {
            nfse_fisslex.EnviarLoteRpsEnvio dest = new nfse_fisslex.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_fisslex.tcLoteRps();
            dest.LoteRps.id = orig.LoteRps.Id;
            dest.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            // CpfCnpj.Item is copied into the Cnpj field whichever document kind it holds. The
            // same applies to the provider at the RPS level.
            dest.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;

            dest.LoteRps.ListaRps = new nfse_fisslex.tcRps[dest.LoteRps.QuantidadeRps];

            nfse_fisslex.tcInfRps det;
            nfsetipos.tcInfRps ori;
            nfse_fisslex.tcDadosServico detServico;
            nfsetipos.tcDadosServico oriServico;
            nfsetipos.tcInfDeclaracaoPrestacaoServico oriInfDeclaracaoPrestacaoServico;

            for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
            {
                dest.LoteRps.ListaRps[i] = new nfse_fisslex.tcRps();
                dest.LoteRps.ListaRps[i].InfRps = new nfse_fisslex.tcInfRps();

                det = dest.LoteRps.ListaRps[i].InfRps;
                ori = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                oriInfDeclaracaoPrestacaoServico = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                det.Servico = new nfse_fisslex.tcDadosServico();
                detServico = det.Servico;
                oriServico = oriInfDeclaracaoPrestacaoServico.Servico;

                det.id = ori.Id;
                det.IdentificacaoRps = new nfse_fisslex.tcIdentificacaoRps();
                det.IdentificacaoRps.Numero = ori.IdentificacaoRps.Numero;
                det.IdentificacaoRps.Serie = ori.IdentificacaoRps.Serie;
                det.IdentificacaoRps.Tipo = ori.IdentificacaoRps.Tipo;
                det.DataEmissao = ori.DataEmissao;


                // Maps ExigibilidadeISS to NaturezaOperacao: 1 and 4 give 1, 2 and 3 give 3, 5
                // gives 4, 6 gives 5, 7 gives 6. Any other value leaves the field at its default.
                switch (oriServico.ExigibilidadeISS)
                {
                    case 1: det.NaturezaOperacao = 1; break;
                    case 4: det.NaturezaOperacao = 1; break;
                    case 2: det.NaturezaOperacao = 3; break;
                    case 3: det.NaturezaOperacao = 3; break;
                    case 5: det.NaturezaOperacao = 4; break;
                    case 6: det.NaturezaOperacao = 5; break;
                    case 7: det.NaturezaOperacao = 6; break;
                }

                // The municipality comparison runs after the mapping and wins. For example,
                // ExigibilidadeISS 1 with a service municipality different from the provider's
                // address municipality is sent as 2, not 1.
                if (envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != oriInfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio)
                {
                    det.NaturezaOperacao = 2; //ISS fora do município (município de destino).
                }
                det.RegimeEspecialTributacaoSpecified = oriInfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
                det.RegimeEspecialTributacao = oriInfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;
                det.OptanteSimplesNacional = oriInfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                // The common IncentivoFiscal value is sent in the layout's IncentivadorCultural
                // field.
                det.IncentivadorCultural = oriInfDeclaracaoPrestacaoServico.IncentivoFiscal;
                det.Status = ori.Status;

                // A replaced RPS is sent only when the source has one; otherwise RpsSubstituido
                // stays null and is omitted.
                if (ori.RpsSubstituido != null)
                {
                    det.RpsSubstituido = new nfse_fisslex.tcIdentificacaoRps();
                    det.RpsSubstituido.Numero = ori.RpsSubstituido.Numero;
                    det.RpsSubstituido.Serie = ori.RpsSubstituido.Serie;
                    det.RpsSubstituido.Tipo = ori.RpsSubstituido.Tipo;
                }

                detServico.Valores = new nfse_fisslex.tcValores();
                nfse_fisslex.tcValores det2 = detServico.Valores;
                nfsetipos.tcValoresDeclaracaoServico oriValores = oriServico.Valores;
                det2.ValorServicos = oriValores.ValorServicos;
                det2.ValorDeducoes = oriValores.ValorDeducoes;
                det2.ValorDeducoesSpecified = oriValores.ValorDeducoesSpecified;
                det2.ValorPis = oriValores.ValorPis;
                det2.ValorPisSpecified = oriValores.ValorPisSpecified;
                det2.ValorCofins = oriValores.ValorCofins;
                det2.ValorCofinsSpecified = oriValores.ValorCofinsSpecified;
                det2.ValorInss = oriValores.ValorInss;
                det2.ValorInssSpecified = oriValores.ValorInssSpecified;
                det2.ValorIr = oriValores.ValorIr;
                det2.ValorIrSpecified = oriValores.ValorIrSpecified;
                det2.ValorCsll = oriValores.ValorCsll;
                det2.ValorCsllSpecified = oriValores.ValorCsllSpecified;
                // IssRetido belongs to the service in the common model and to Valores in this
                // layout.
                detServico.Valores.IssRetido = oriServico.IssRetido;

                det2.ValorIss = oriValores.ValorIss;
                det2.ValorIssSpecified = oriValores.ValorIssSpecified;
                det2.OutrasRetencoes = oriValores.OutrasRetencoes;
                det2.OutrasRetencoesSpecified = oriValores.OutrasRetencoesSpecified;

                // BaseCalculo is always sent. It is ValorServicos minus the deductions and the
                // unconditional discount, each only when specified. For example, 1000 with
                // deductions 100 and discount 50 gives 850.
                det2.BaseCalculoSpecified = true;
                det2.BaseCalculo = oriValores.ValorServicos;
                if (oriValores.ValorDeducoesSpecified)
                {
                    det2.BaseCalculo -= oriValores.ValorDeducoes;
                }
                if (oriValores.DescontoIncondicionadoSpecified)
                {
                    det2.BaseCalculo -= oriValores.DescontoIncondicionado;
                }
                // The common rate is a percentage and the layout expects a fraction, so 5 becomes
                // 0.05. The Specified flag is copied unchanged.
                det2.Aliquota = oriValores.Aliquota / 100;
                det2.AliquotaSpecified = oriValores.AliquotaSpecified;
                // When IssRetido is 1, the withheld ISS equals ValorIss, even if ValorIssSpecified
                // is false. Any other value sends zero and leaves ValorIssRetido unspecified.
                if (oriServico.IssRetido == 1)
                {
                    det2.ValorIssRetidoSpecified = true;
                    det2.ValorIssRetido = det2.ValorIss;
                }
                else
                {
                    det2.ValorIssRetidoSpecified = false;
                    det2.ValorIssRetido = 0;
                }

                // The net value is always sent. It is ValorServicos minus the withheld ISS and
                // every specified PIS, COFINS, INSS, IR, CSLL, other retention and both discounts.
                // Deductions are not subtracted. For example, 1000 with 50 ISS withheld, PIS 6.5
                // and COFINS 30 gives 913.5.
                det2.ValorLiquidoNfseSpecified = true;
                det2.ValorLiquidoNfse = oriValores.ValorServicos - det2.ValorIssRetido;
                if (oriValores.ValorPisSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.ValorPis;
                }
                if (oriValores.ValorCofinsSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.ValorCofins;
                }
                if (oriValores.ValorInssSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.ValorInss;
                }
                if (oriValores.ValorIrSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.ValorIr;
                }
                if (oriValores.ValorCsllSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.ValorCsll;
                }
                if (oriValores.OutrasRetencoesSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.OutrasRetencoes;
                }
                if (oriValores.DescontoIncondicionadoSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.DescontoIncondicionado;
                }
                if (oriValores.DescontoCondicionadoSpecified)
                {
                    det2.ValorLiquidoNfse -= oriValores.DescontoCondicionado;
                }
                // The discounts are copied after the net value so they are sent as well as
                // subtracted.
                det2.DescontoCondicionado = oriValores.DescontoCondicionado;
                det2.DescontoCondicionadoSpecified = oriValores.DescontoCondicionadoSpecified;
                det2.DescontoIncondicionado = oriValores.DescontoIncondicionado;
                det2.DescontoIncondicionadoSpecified = oriValores.DescontoIncondicionadoSpecified;


                detServico.ItemListaServico = oriServico.ItemListaServico;

                detServico.CodigoCnaeSpecified = oriServico.CodigoCnaeSpecified;
                detServico.CodigoCnae = oriServico.CodigoCnae;
                detServico.CodigoTributacaoMunicipio = oriServico.CodigoTributacaoMunicipio;
                detServico.Discriminacao = oriServico.Discriminacao;
                detServico.CodigoMunicipio = oriServico.CodigoMunicipio;

                det.Prestador = new nfse_fisslex.tcIdentificacaoPrestador();
                det.Prestador.Cnpj = oriInfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                det.Prestador.InscricaoMunicipal = oriInfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;

                det.Tomador = new nfse_fisslex.tcDadosTomador();
                nfse_fisslex.tcDadosTomador detTomador = det.Tomador;
                nfsetipos.tcDadosTomador oriTomador = oriInfDeclaracaoPrestacaoServico.Tomador;
                // Taker identification is optional; without it only the name, address and contact
                // are sent.
                if (oriTomador.IdentificacaoTomador != null)
                {
                    detTomador.IdentificacaoTomador = new nfse_fisslex.tcIdentificacaoTomador();
                    if (oriTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        detTomador.IdentificacaoTomador.CpfCnpj = new nfse_fisslex.tcCpfCnpj();
                        // Only a source CNPJ choice maps to CNPJ; any other choice becomes CPF.
                        detTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = oriTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_fisslex.ItemChoiceType.Cnpj : nfse_fisslex.ItemChoiceType.Cpf;
                        detTomador.IdentificacaoTomador.CpfCnpj.Item = oriTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    detTomador.IdentificacaoTomador.InscricaoMunicipal = oriTomador.IdentificacaoTomador.InscricaoMunicipal;

                    // The state registration is sent only when the matching complement has a
                    // non-empty value and the configurator entry EnviaInscricaoEstadualTomador for
                    // the lot's CNPJ reads "sim" in any letter case.
                    if (envio.ComplementoRps[i].InscricaoEstadualTomador != null && envio.ComplementoRps[i].InscricaoEstadualTomador != "" && FunGenericas.BuscaComplementosConfigurador(dest.LoteRps.Cnpj, "EnviaInscricaoEstadualTomador").ToLower() == "sim")
                    {
                        detTomador.IdentificacaoTomador.InscricaoEstadual = envio.ComplementoRps[i].InscricaoEstadualTomador;
                    }

                }
                detTomador.RazaoSocial = oriTomador.RazaoSocial;
                if (oriTomador.Endereco != null)
                {
                    detTomador.Endereco = new nfse_fisslex.tcEndereco();
                    detTomador.Endereco.Endereco = oriTomador.Endereco.Endereco;
                    detTomador.Endereco.Numero = oriTomador.Endereco.Numero;
                    detTomador.Endereco.Complemento = oriTomador.Endereco.Complemento;
                    detTomador.Endereco.Bairro = oriTomador.Endereco.Bairro;
                    detTomador.Endereco.CodigoMunicipioSpecified = oriTomador.Endereco.CodigoMunicipioSpecified;
                    detTomador.Endereco.CodigoMunicipio = oriTomador.Endereco.CodigoMunicipio;
                    detTomador.Endereco.Uf = oriTomador.Endereco.Uf;
                    // The CEP is always marked as sent and must be plain digits. Converting to int
                    // drops leading zeros, so "01234567" becomes 1234567, and a hyphen makes
                    // int.Parse throw.
                    detTomador.Endereco.CepSpecified = true;
                    detTomador.Endereco.Cep = int.Parse(oriTomador.Endereco.Cep);
                }


                if (oriTomador.Contato != null)
                {
                    detTomador.Contato = new nfse_fisslex.tcContato();
                    detTomador.Contato.Telefone = oriTomador.Contato.Telefone;
                    detTomador.Contato.Email = oriTomador.Contato.Email;
                }


                // Intermediaries are never sent, whatever the source holds.
                det.IntermediarioServico = null;
            }
            return dest;
        }

        /// <summary>
        /// Copies only the provider identification and the protocol; the provider's document goes
        /// into Cnpj whichever kind it is.
        /// </summary>
        public nfse_fisslex.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_fisslex.ConsultarLoteRpsEnvio dest = new nfse_fisslex.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_fisslex.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// The RPS number stays a string here; BeltaroConsultarNfseRps parses it to int when
        /// building the proxy request.
        /// </summary>
        public nfse_fisslex.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_fisslex.ConsultarNfseRpsEnvio dest = new nfse_fisslex.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_fisslex.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_fisslex.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Chooses the branch by the exact runtime type of orig.Item. A message list or one NFS-e
        /// is converted, and any other type leaves dest.Item unset.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_fisslex.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_fisslex.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_fisslex.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_fisslex.tcCompNfse))
            {
                nfsetipos.tcCompNfse compNfseDest = new nfsetipos.tcCompNfse();
                compNfseDest.Nfse = new nfsetipos.tcNfse();
                compNfseDest.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                nfse_fisslex.tcInfNfse nfseOrig = ((nfse_fisslex.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = compNfseDest.Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                dest.Item = compNfseDest;
            }
            return dest;
        }

        /// <summary>
        /// Builds the NFS-e query from NumeroNfseInicial and the taker file written by
        /// GeraArqTomador. The first four characters are dropped and the rest parsed to drop
        /// leading zeros, so "0001000123" gives the name &lt;cnpj&gt;.tomador.123. The file must
        /// exist under lotes relative to the current directory. Its first line is the taker's
        /// document, and the second is the municipal registration.
        /// </summary>
        public nfse_fisslex.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_fisslex.ConsultarNfseEnvio dest = new nfse_fisslex.ConsultarNfseEnvio();
            dest.Prestador = new nfse_fisslex.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            // The full string is kept in NumeroNfse; ConverteConsultaNfse shortens it later with
            // retornaNumeroNfse.
            dest.NumeroNfse = orig.Faixa.NumeroNfseInicial;
            string numero = int.Parse(dest.NumeroNfse.Substring(4)).ToString();
            string nomeArq = dest.Prestador.Cnpj+".tomador."+numero;
            StreamReader arq = new StreamReader("lotes\\"+nomeArq);
            if(arq!=null)
            {
                dest.Tomador = new nfse_fisslex.tcIdentificacaoTomador();
                string doc = arq.ReadLine();
                
                if(doc!=null && doc !="")
                {
                    dest.Tomador.CpfCnpj = new nfse_fisslex.tcCpfCnpj();
                    // The document kind is inferred from length: 14 digits gives CNPJ and 11 gives
                    // CPF. An empty first line leaves CpfCnpj null.
                    if(doc.Length>11)
                        dest.Tomador.CpfCnpj.ItemElementName = nfse_fisslex.ItemChoiceType.Cnpj;
                    else
                        dest.Tomador.CpfCnpj.ItemElementName = nfse_fisslex.ItemChoiceType.Cpf;

                    dest.Tomador.CpfCnpj.Item = doc;
                }
                string IM = arq.ReadLine();
                if (IM != null && IM != "")
                    dest.Tomador.InscricaoMunicipal = IM;
                arq.Close();
            }

            return dest;
        }

        /// <summary>
        /// The note number goes through retornaNumeroNfse and back to a string, so a long composite
        /// number is sent in its short form. CodigoCancelamento is sent as its decimal text.
        /// </summary>
        public nfse_fisslex.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_fisslex.CancelarNfseEnvio dest = new nfse_fisslex.CancelarNfseEnvio();
            dest.Pedido = new nfse_fisslex.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_fisslex.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_fisslex.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero).ToString();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            return dest;
        }

        /// <summary>
        /// For a confirmation, one cancellation entry with versao "2.00" is built. The reply's code
        /// text is parsed and cast to sbyte, and the provider's document is always labelled CNPJ.
        /// Any other Item type leaves dest.Item unset.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_fisslex.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_fisslex.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_fisslex.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_fisslex.tcCancelamentoNfse))
            {
                nfsetipos.tcCancelamentoNfse[] destCanNfse = new nfsetipos.tcCancelamentoNfse[1];
                destCanNfse[0] = new nfsetipos.tcCancelamentoNfse();
                destCanNfse[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento destConf = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_fisslex.tcConfirmacaoCancelamento origConf = ((nfse_fisslex.tcCancelamentoNfse)orig.Item).Confirmacao;
                destConf.Pedido = new nfsetipos.tcPedidoCancelamento();
                destConf.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                destConf.Pedido.InfPedidoCancelamento.Id = origConf.Pedido.InfPedidoCancelamento.id;
                destConf.Pedido.InfPedidoCancelamento.CodigoCancelamento = (sbyte)int.Parse(origConf.Pedido.InfPedidoCancelamento.CodigoCancelamento);
                destConf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                destConf.DataHora = origConf.DataHoraCancelamento;
                destCanNfse[0].Confirmacao = destConf;
                dest.Item = destCanNfse;
            }
            return dest;
        }

        /// <summary>
        /// A null or empty source list returns early, so dest.MensagemRetorno keeps its current
        /// value. Otherwise each message is copied by index, with Codigo, Mensagem and Correcao.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_fisslex.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Same as the list copy above for the lot message type, which has no Correcao.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_fisslex.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        /// <summary>
        /// Maps a municipal NFS-e into the common model, marking most optional values as not sent.
        /// ValorLiquidoNfse subtracts only the specified PIS, COFINS, INSS, IR and CSLL, not
        /// withheld ISS or discounts. For example, 1000 with PIS 6.5 and COFINS 30 gives 963.5.
        /// </summary>
        private void ConverteNfse(nfse_fisslex.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos
                     - (nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0)
                     - (nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0)
                     - (nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0)
                     - (nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0)
                     - (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0);
            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico idps = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            idps.Rps = new nfsetipos.tcInfRps();

            if (nfseOrig.IdentificacaoRps != null)
            {
                idps.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                idps.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                idps.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                idps.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            idps.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // The RPS status is fixed at 1 whatever the reply holds.
            idps.Rps.Status = 1;
            idps.Rps.RpsSubstituido = null;
            idps.Competencia = nfseOrig.Competencia;
            idps.Servico = new nfsetipos.tcDadosServico();
            nfse_fisslex.tcDadosServico deserv = nfseOrig.Servico;
            nfsetipos.tcDadosServico ideserv = idps.Servico;
            // Only ValorServicos and IssRetido are carried into the declaration values; every
            // other value is flagged as not sent.
            if (nfseOrig.Servico.Valores != null)
            {
                idps.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_fisslex.tcValores originalValores = deserv.Valores;
                nfsetipos.tcValoresDeclaracaoServico valores = ideserv.Valores;
                valores.ValorServicos = originalValores.ValorServicos;
                valores.ValorDeducoesSpecified = false;
                valores.ValorPisSpecified = false;
                valores.ValorCofinsSpecified = false;
                valores.ValorInssSpecified = false;
                valores.ValorIrSpecified = false;
                valores.ValorCsllSpecified = false;
                valores.OutrasRetencoesSpecified = false;
                valores.ValorIssSpecified = false;
                valores.AliquotaSpecified = false;
                valores.DescontoIncondicionadoSpecified = false;
                valores.DescontoCondicionadoSpecified = false;
                ideserv.IssRetido = deserv.Valores.IssRetido;
            }
            ideserv.ResponsavelRetencaoSpecified = false;
            ideserv.ItemListaServico = deserv.ItemListaServico;
            ideserv.CodigoCnaeSpecified = deserv.CodigoCnaeSpecified;
            ideserv.CodigoCnae = deserv.CodigoCnae;
            ideserv.CodigoTributacaoMunicipio = deserv.CodigoTributacaoMunicipio;
            ideserv.Discriminacao = deserv.Discriminacao;
            ideserv.CodigoMunicipio = deserv.CodigoMunicipio;
            // The country code is a fixed string, not taken from the reply.
            ideserv.CodigoPais = "1058";

            // Reverse mapping from NaturezaOperacao: 1 and 2 give 1, 3 gives 3, 4 gives 5, 5 gives
            // 6, 6 gives 7. It does not undo the outgoing mapping. A note sent with
            // ExigibilidadeISS 4 goes out as 1 and comes back as 1, and one sent with 2 comes back
            // as 3.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: ideserv.ExigibilidadeISS = 1; break;
                case 2: ideserv.ExigibilidadeISS = 1; break;
                case 3: ideserv.ExigibilidadeISS = 3; break;
                case 4: ideserv.ExigibilidadeISS = 5; break;
                case 5: ideserv.ExigibilidadeISS = 6; break;
                case 6: ideserv.ExigibilidadeISS = 7; break;
            }
            ideserv.MunicipioIncidenciaSpecified = false;
            ideserv.NumeroProcesso = null;

            // The provider's document is always labelled CNPJ, as it is in the cancellation
            // mapping.
            if (nfseOrig.PrestadorServico != null)
            {
                idps.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                idps.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                idps.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                idps.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                idps.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            if (nfseOrig.TomadorServico != null)
            {
                idps.Tomador = new nfsetipos.tcDadosTomador();
                idps.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                idps.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Only a CNPJ choice stays CNPJ; anything else becomes CPF.
                idps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_fisslex.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                idps.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                idps.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                idps.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    idps.Tomador.Endereco = new nfsetipos.tcEndereco();
                    idps.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    idps.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    idps.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    idps.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    idps.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    idps.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    idps.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    idps.Tomador.Endereco.CodigoPaisSpecified = false;
                    idps.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    idps.Tomador.Contato = new nfsetipos.tcContato();
                    idps.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    idps.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            if (nfseOrig.IntermediarioServico != null)
            {
                idps.Intermediario = new nfsetipos.tcDadosIntermediario();
                idps.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                idps.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                idps.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_fisslex.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                idps.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                idps.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                idps.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            idps.ConstrucaoCivil = null;
            idps.RegimeEspecialTributacaoSpecified = false;

            idps.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            idps.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// Copies the layout query into the proxy type. The intermediary's and the taker's document
        /// kind is chosen by length, so more than 11 characters means CNPJ. The taker's state
        /// registration is always sent empty, and the note number is reduced to an int.
        /// </summary>
        private proxy_consultanfse.ConsultarNfseEnvio ConverteConsultaNfse(nfse_fisslex.ConsultarNfseEnvio orig)
        {
            proxy_consultanfse.ConsultarNfseEnvio dest = new proxy_consultanfse.ConsultarNfseEnvio();
            dest.Prestador = new proxy_consultanfse.tcIdentificacaoPrestador();
            if (orig.IntermediarioServico != null)
            {
                dest.IntermediarioServico = new proxy_consultanfse.tcIdentificacaoIntermediarioServico();
                if (orig.IntermediarioServico.CpfCnpj.Item.Length > 11)
                {
                    dest.IntermediarioServico.CpfCnpj.Cnpj = orig.IntermediarioServico.CpfCnpj.Item;
                }
                else
                {
                    dest.IntermediarioServico.CpfCnpj.Cpf = orig.IntermediarioServico.CpfCnpj.Item;
                }
                dest.IntermediarioServico.InscricaoMunicipal = orig.IntermediarioServico.InscricaoMunicipal;
                dest.IntermediarioServico.RazaoSocial = orig.IntermediarioServico.RazaoSocial;

            }
            dest.Prestador.Cnpj = orig.Prestador.Cnpj;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            if (orig.Tomador != null)
            {
                dest.Tomador = new proxy_consultanfse.tcIdentificacaoTomador();
                // A taker file with an empty first line gives no document, and none is sent.
                if (orig.Tomador.CpfCnpj != null)
                {
                    dest.Tomador.CpfCnpj = new proxy_consultanfse.tcCpfCnpj();
                    if (orig.Tomador.CpfCnpj.Item.Length > 11)
                    {
                        dest.Tomador.CpfCnpj.Cnpj = orig.Tomador.CpfCnpj.Item;
                    }
                    else
                    {
                        dest.Tomador.CpfCnpj.Cpf = orig.Tomador.CpfCnpj.Item;
                    }
                }
                dest.Tomador.InscricaoMunicipal = orig.Tomador.InscricaoMunicipal;
                dest.Tomador.InscricaoEstadual = "";
            }
            // A number longer than 11 characters is cut to its trailing part, and an empty one
            // becomes 0.
            dest.NumeroNfse = this.retornaNumeroNfse(orig.NumeroNfse);

            // The emission period is copied only when present; this class never sets one when
            // converting the common query.
            if (orig.PeriodoEmissao != null)
            {
                dest.PeriodoEmissao = new proxy_consultanfse.ABRASFConsultarNfseEnvioPeriodoEmissao();
                dest.PeriodoEmissao.DataInicial = orig.PeriodoEmissao.DataInicial;
                dest.PeriodoEmissao.DataFinal = orig.PeriodoEmissao.DataFinal;
            }

            return dest;
        }

        /// <summary>
        /// When the trimmed number has more than 11 characters, the first nine are dropped and the
        /// rest parsed as long to remove leading zeros. For example, "123456789000456" becomes
        /// "000456", then 456. The final text must fit an int, and an empty string returns 0.
        /// </summary>
        private int retornaNumeroNfse(string numeroNfse)
        {
            int destnumeroNfse = 0;
            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(9)).ToString();
            if (numeroNfse != null && numeroNfse != "")
                destnumeroNfse = int.Parse(numeroNfse);

            return destnumeroNfse;
        }
        
        
        /// <summary>
        /// Saves the taker's identification for a later BeltaroConsultarNfse. An existing file of
        /// the same name is overwritten. Only the first IdentificacaoTomador without a namespace
        /// prefix is matched, since no namespace wildcard is passed.
        /// </summary>
        private void GeraArqTomador(string cnpj, XmlDocument nota, string numNfse)
        {
            string nomeArq = cnpj + ".tomador." + numNfse;
            // The writer is closed even when a reply without the taker's identification throws.
            using (StreamWriter arq = new StreamWriter("lotes\\" + nomeArq))
            {
                XmlNodeList listaTomadorNFSE = nota.GetElementsByTagName("IdentificacaoTomador");
                // The first child's InnerText gathers all descendant text, so a CpfCnpj wrapper
                // yields the bare digits. The second child is taken as the municipal registration,
                // and the reader expects these two lines in this order.
                arq.WriteLine(listaTomadorNFSE[0].ChildNodes.Item(0).InnerText);
                arq.WriteLine(listaTomadorNFSE[0].ChildNodes.Item(1).InnerText);
                arq.Close();
            }

        }

       

        /// <summary>
        /// Builds the cancellation confirmation in the common layout. The CNPJ is the first Cnpj
        /// element of the reply in any namespace. DataHoraCancelamento is matched only without a
        /// prefix, and both lookups need at least one match. Registration and municipality come
        /// from the request. CodigoCancelamento is fixed at 2 and versao at 2.01.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio, string numeroNota)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respPrefeitura);
            XmlNodeList cnpj = doc.GetElementsByTagName("Cnpj", "*");
            XmlNodeList DataHoraCancelamento = doc.GetElementsByTagName("DataHoraCancelamento");


            string retCancelamento;
            retCancelamento = "<RetCancelamento xmlns=\"\">" +
                                "<NfseCancelamento versao=\"2.01\">" +
                                "<Confirmacao>" +
                                "<Pedido>" +
                                "<InfPedidoCancelamento>" +
                                "<IdentificacaoNfse>" +
                                "<Numero>" + numeroNota + "</Numero>" +
                                "<CpfCnpj>" +
                                "<Cnpj>" + cnpj[0].InnerText + "</Cnpj>" +
                                "</CpfCnpj>" +
                                "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal>" +
                                "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio>" +
                                "</IdentificacaoNfse>" +
                                "<CodigoCancelamento>2</CodigoCancelamento>" +
                                "</InfPedidoCancelamento>" +
                                "</Pedido>" +
                                "<DataHora>" + DataHoraCancelamento[0].InnerText + "</DataHora>" +
                                "</Confirmacao>" +
                                "</NfseCancelamento>" +
                                "</RetCancelamento>";

            return retCancelamento;

        }



        #endregion
    }
}

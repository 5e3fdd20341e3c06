using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace testes_fisslex
{
    /// <summary>
    /// The service replacement, started on the port the config points the cancel proxies to.
    /// </summary>
    public class Servico : IDisposable
    {
        /// <summary>
        /// Exposed so tests can read Lotes, the lote documents the server accepted, keyed by
        /// protocol.
        /// </summary>
        public servidor_fisslex.ServidorFisslex Servidor;
        /// <summary>
        /// Ends at the aws_ prefix that every service path of the server shares; the service name
        /// is not part of it.
        /// </summary>
        public string Url;

        public Servico()
        {
            // Only the port of that setting is used (Uri.Port, or 80 for an http address that
            // names none); the server itself always listens on 127.0.0.1.
            int porta = new Uri(ConfigurationManager.AppSettings["proxy_cancelamento.WS_CancelarNfse"]).Port;
            Servidor = new servidor_fisslex.ServidorFisslex(porta);
            Url = "http://127.0.0.1:" + porta + "/fiss-lex/servlet/aws_";
            // Tests read and overwrite the taker files kept here; the call does nothing if the
            // folder already exists.
            Directory.CreateDirectory("lotes");
        }

        public void Dispose()
        {
            // Closing the listener makes the server's pending GetContext throw, which ends its
            // serving thread.
            Servidor.Para();
        }
    }

    /// <summary>
    /// Each test sends the example lote for a provider of its own, so that its NFS-e are numbered from 1.
    /// </summary>
    public class TestesPlugin : IClassFixture<Servico>
    {
        private Servico servico;
        /// <summary>
        /// xUnit builds a new TestesPlugin for each test, so every test gets its own plug-in while
        /// the fixture and its server are shared.
        /// </summary>
        private nfsecomum.IPluginSolucao plugin = new plugins.plugin_fisslex();

        public TestesPlugin(Servico servico)
        {
            this.servico = servico;
        }

        private static T Pedido<T>(string cnpj)
        {
            // The file name is the type name without Beltaro and Envio, so
            // BeltaroEnviarLoteRpsEnvio reads pedidos/EnviarLoteRps.xml, relative to the working
            // directory.
            using (StreamReader leitor = new StreamReader("pedidos/" + typeof(T).Name.Replace("Beltaro", "").Replace("Envio", "") + ".xml"))
            {
                // Every occurrence of the example CNPJ is replaced, not only the provider's, so
                // any other field holding that number changes too.
                string texto = leitor.ReadToEnd().Replace("11222333000181", cnpj);
                return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(texto));
            }
        }

        private string Envia(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, X509Certificate2 certificado = null)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, servico.Url, certificado, ref resposta);
            return resposta;
        }

        private string Protocolo(string cnpj)
        {
            // Sends the unchanged example lote for this provider and takes the first protocol;
            // Groups[1].Value is empty when the reply has no Protocolo element with content, as
            // with <Protocolo/>.
            return Regex.Match(Envia(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>(cnpj)), "<Protocolo>(.+?)</Protocolo>").Groups[1].Value;
        }

        private string ConsultaLote(string cnpj, string protocolo)
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>(cnpj);
            // The protocol from the example file is overwritten, so the file's own value never
            // reaches the server.
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, servico.Url, null, ref resposta);
            return resposta;
        }

        private string ConsultaNfse(string cnpj, string numero)
        {
            nfsetipos.BeltaroConsultarNfseEnvio envio = Pedido<nfsetipos.BeltaroConsultarNfseEnvio>(cnpj);
            // Only the start of the range is set; the tests pass the 15-digit form, and
            // 202600000000001 is expected to find NFS-e 1.
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            string resposta = "";
            plugin.BeltaroConsultarNfse(envio, servico.Url, null, ref resposta);
            return resposta;
        }

        private string Cancela(string cnpj, string numero, string ambiente = "h")
        {
            nfsetipos.BeltaroCancelarNfseEnvio envio = Pedido<nfsetipos.BeltaroCancelarNfseEnvio>(cnpj);
            // Defaults to h; the cancel test passes p, for which a different error code is
            // expected.
            envio.Ambiente = ambiente;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";
            plugin.BeltaroCancelarNfse(envio, servico.Url, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteRps_assinado_recebe_protocolo_e_recusado_traz_as_mensagens()
        {
            string resposta = Envia(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("10000000000101"), new X509Certificate2("teste.pfx", "1234"));
            string protocolo = Regex.Match(resposta, "<Protocolo>(.+?)</Protocolo>").Groups[1].Value;
            Assert.NotEqual("", protocolo);
            Assert.DoesNotContain("ListaMensagemRetorno", resposta);
            // The server answers E10 with no protocol when any Signature fails CheckSignature, so
            // a protocol here also shows that all three signatures verified.
            Assert.Equal(3, servico.Servidor.Lotes[protocolo].GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#").Count);

            // The same RPS again for the same provider: the server flags E12 and replies with
            // NumeroLote 0, an empty Protocolo and DataRecebimento, which the plug-in's reply is
            // expected to leave out while keeping the messages.
            resposta = Envia(Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("10000000000101"));
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E12</Codigo>", resposta);
            Assert.DoesNotContain("<NumeroLote>0</NumeroLote>", resposta);
            Assert.DoesNotContain("<Protocolo/>", resposta);
            Assert.DoesNotContain("DataRecebimento", resposta);
        }

        [Fact]
        public void ConsultarLoteRps_traz_a_nfse_e_grava_o_tomador()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("10000000000202");
            // The first RPS becomes number 7; the server still issues NFS-e 1, since it numbers a
            // provider's notes from the count of that provider's earlier ones.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "7";
            string protocolo = Regex.Match(Envia(lote), "<Protocolo>(.+?)</Protocolo>").Groups[1].Value;

            string resposta = ConsultaLote("10000000000202", protocolo);
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            // The server writes the InfNfse content with no line breaks, so these newlines are
            // expected from the plug-in's own layout of the reply.
            Assert.Contains("<InfNfse>\n<Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps>\n<Numero>7</Numero>", resposta);
            Assert.Contains("</IdentificacaoRps>\n<DataEmissao>2026-12-13T00:00:00</DataEmissao>", resposta);
            // The lote query is expected to store the taker in a file named by provider CNPJ and
            // NFS-e number: the document on the first line, the municipal registration on the
            // second.
            Assert.Equal(new[] { "44555666000199", "67890" }, File.ReadAllLines("lotes\\10000000000202.tomador.1"));

            resposta = ConsultaLote("10000000000202", "999999");
            // An unknown protocol makes the server add E13; the expected Situacao then changes
            // from 4 to 3, with the messages right after it.
            Assert.Contains("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E13</Codigo>", resposta);
        }

        [Fact]
        public void ConsultarNfseRps_traz_a_nfse_do_rps()
        {
            // Only the provider's notes are needed here; the protocol is ignored.
            Protocolo("10000000000303");
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio = Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("10000000000303");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "2";
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, servico.Url, null, ref resposta);
            // RPS 2, serie A, tipo 1 makes the server's lookup key 2/A/1; the reply is expected in
            // the ABRASF namespace, not the empty one the server writes.
            Assert.StartsWith("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>2</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>2</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);

            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = "99";
            // The same request is reused with an RPS not in the lote, so the server adds E14 and
            // returns an empty ConsultarNfseRpsResposta.
            plugin.BeltaroConsultarNfseRps(envio, servico.Url, null, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E14</Codigo>", resposta);
        }

        [Fact]
        public void ConsultarNfse_acha_a_nota_pelo_tomador_gravado()
        {
            // Querying the lote first writes the taker file that the NFS-e query then reads, as
            // the ConsultarLoteRps test asserts.
            ConsultaLote("10000000000404", Protocolo("10000000000404"));
            string resposta = ConsultaNfse("10000000000404", "202600000000001");
            Assert.StartsWith("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);

            // A stored file with no document: the query goes by the municipal registration.
            File.WriteAllLines("lotes\\10000000000404.tomador.1", new[] { "", "67890" });
            Assert.Contains("<ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", ConsultaNfse("10000000000404", "202600000000001"));

            // Another taker in the stored file: the service finds no NFS-e.
            File.WriteAllLines("lotes\\10000000000404.tomador.1", new[] { "12345678909", "" });
            // The server has notes for this provider, so it adds no E15 and sends an empty
            // ListaNfse; code 99 is therefore expected from the plug-in for an empty result.
            Assert.Contains("<Codigo>99</Codigo>", ConsultaNfse("10000000000404", "202600000000001"));

            // A provider the service has never seen: its messages, in the same response.
            File.WriteAllLines("lotes\\10000000000999.tomador.1", new[] { "44555666000199", "" });
            // The taker file is written first so one is stored; the server adds E15 because this
            // provider has no notes, and the reply is expected to start with the messages instead
            // of a list.
            resposta = ConsultaNfse("10000000000999", "202600000000001");
            Assert.StartsWith("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E15</Codigo>", resposta);
        }

        [Fact]
        public void CancelarNfse_confirma_recusa_a_repeticao_e_em_sinop_troca_o_codigo()
        {
            // Provider 606 gets the NFS-e of the example lote, so number 1 exists.
            Protocolo("10000000000606");
            string resposta = Cancela("10000000000606", "202600000000001");
            // The server echoes the request with Cnpj directly under IdentificacaoNfse; the
            // expected reply wraps it in CpfCnpj, inside RetCancelamento and NfseCancelamento.
            Assert.Contains("<RetCancelamento xmlns=\"\"><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero><CpfCnpj><Cnpj>10000000000606</Cnpj></CpfCnpj>", resposta);
            Assert.Matches("<DataHora>\\d{4}-\\d\\d-\\d\\dT", resposta);

            // The server keeps the cancelled flag, so a second request for the same note gets E79.
            Assert.Contains("<Codigo>E79</Codigo>", Cancela("10000000000606", "202600000000001"));

            // NFS-e 50 does not exist, so the server answers E45; with ambiente p the reply is
            // expected to carry E97 instead.
            resposta = Cancela("10000000000606", "202600000000050", "p");
            Assert.Contains("<Codigo>E97</Codigo>", resposta);
            Assert.DoesNotContain("E45", resposta);
        }

        [Fact]
        public void Numero_da_nfse_de_15_digitos_ou_curto()
        {
            Protocolo("10000000000707");
            // A short number is expected to reach the server as is and cancel NFS-e 2.
            Assert.Contains("<Numero>2</Numero>", Cancela("10000000000707", "2"));
            // The server's message quotes the number it received, so this shows the 15-digit form
            // arriving as 3, a note the server does not find for this provider.
            Assert.Contains("NFS-e 3 não encontrada", Cancela("10000000000707", "202600000000003"));
            // An empty number is expected to reach the server as 0.
            Assert.Contains("NFS-e 0 não encontrada", Cancela("10000000000707", ""));
        }

        /// <summary>
        /// Reads the element of that name at position indice, in any namespace and in document
        /// order, as a decimal in the invariant culture, so a dot separator parses on any machine;
        /// a missing element gives a NullReferenceException.
        /// </summary>
        private static decimal Valor(XmlDocument lote, string nome, int indice = 0)
        {
            return decimal.Parse(lote.GetElementsByTagName(nome, "*")[indice].InnerText, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Conversao_do_lote_valores_natureza_e_inscricao_estadual()
        {
            XmlDocument lote = servico.Servidor.Lotes[Protocolo("10000000000505")];
            // 1000 - 50 deductions - 20 unconditional discount.
            Assert.Equal(930m, Valor(lote, "BaseCalculo"));
            // 1000 - 46.5 withheld ISS - 6.5 PIS - 30 COFINS - 20 discount.
            Assert.Equal(897m, Valor(lote, "ValorLiquidoNfse"));
            Assert.Equal(0.05m, Valor(lote, "Aliquota"));
            // The withheld ISS of 46.5 is the 930 base times the 0.05 rate.
            Assert.Equal(46.5m, Valor(lote, "ValorIssRetido"));
            // The second RPS has no deductions or withholdings: base and net value are both 200,
            // and no ValorIssRetido element is written for it.
            Assert.Equal(200m, Valor(lote, "BaseCalculo", 1));
            Assert.Equal(200m, Valor(lote, "ValorLiquidoNfse", 1));
            Assert.Equal(1, lote.GetElementsByTagName("ValorIssRetido", "*").Count);
            Assert.Equal(1m, Valor(lote, "NaturezaOperacao"));
            Assert.Equal(3m, Valor(lote, "NaturezaOperacao", 1));
            // Only one taker in the lote carries a state registration, expected as 131234567
            // directly under IdentificacaoTomador.
            XmlNodeList inscricoes = lote.GetElementsByTagName("InscricaoEstadual", "*");
            Assert.Equal(1, inscricoes.Count);
            Assert.Equal("131234567", inscricoes[0].InnerText);
            Assert.Equal("IdentificacaoTomador", inscricoes[0].ParentNode.LocalName);

            // A provider whose configurador doesn't say "sim", with the service in another municipality.
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("10000000000808");
            envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio = 5103403;
            // The lote is read back from the server under the protocol in the reply; an empty
            // protocol fails the dictionary lookup with KeyNotFoundException.
            lote = servico.Servidor.Lotes[Regex.Match(Envia(envio), "<Protocolo>(.+?)</Protocolo>").Groups[1].Value];
            Assert.Equal(0, lote.GetElementsByTagName("InscricaoEstadual", "*").Count);
            // Both RPS of this provider are expected with NaturezaOperacao 2, against 1 and 3 for
            // provider 505 above.
            Assert.Equal(2m, Valor(lote, "NaturezaOperacao"));
            Assert.Equal(2m, Valor(lote, "NaturezaOperacao", 1));
        }
    }
}

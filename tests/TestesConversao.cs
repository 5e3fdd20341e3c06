/*
 * Unit tests of the plug-in's reply conversion. Hand-written FISS-LEX reply XML is read into the
 * nfse_fisslex classes with XmlSerializer and passed to a Converte method of a fresh
 * plugin_fisslex. The resulting nfsetipos objects of the common model are then checked field by
 * field. Each test reaches the result through the Item property, cast to the type its case is
 * expected to produce.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace testes_fisslex
{
    public class TestesConversao
    {
        /// <summary>
        /// Replaces the placeholder tags &lt;R&gt; and &lt;/R&gt; with a root named after T in the
        /// ABRASF namespace, so for ConsultarNfseRpsResposta the text starts
        /// &lt;ConsultarNfseRpsResposta xmlns=...&gt;; only the exact text &lt;R&gt; is matched, so
        /// the placeholder root can carry no attributes.
        /// </summary>
        private static T Le<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml.Replace("<R>", "<" + typeof(T).Name + " xmlns=\"http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd\">").Replace("</R>", "</" + typeof(T).Name + ">")));
        }

        [Fact]
        public void ConverteConsultarNfseRpsResposta_subtrai_as_retencoes_informadas_e_converte_mensagens()
        {
            nfse_fisslex.ConsultarNfseRpsResposta nota = Le<nfse_fisslex.ConsultarNfseRpsResposta>("<R><CompNfse><Nfse><InfNfse><Numero>5</Numero><NaturezaOperacao>2</NaturezaOperacao>"
                + "<Servico><Valores><ValorServicos>1000</ValorServicos><ValorPis>6.5</ValorPis><ValorCofins>30</ValorCofins><ValorInss>11</ValorInss><ValorIr>15</ValorIr><ValorCsll>10</ValorCsll><IssRetido>2</IssRetido></Valores></Servico>"
                + "</InfNfse></Nfse></CompNfse></R>");
            // Item holds either a composed NFS-e or a message list; the cast to tcCompNfse throws
            // InvalidCastException if the conversion picked the other.
            nfsetipos.tcInfNfse inf = ((nfsetipos.tcCompNfse)new plugins.plugin_fisslex().ConverteConsultarNfseRpsResposta(nota).Item).Nfse.InfNfse;
            Assert.Equal("5", inf.Numero);
            // Expected net value: 1000 less the five withholdings given, 6.5 + 30 + 11 + 15 + 10 =
            // 72.5, which leaves 927.5.
            Assert.Equal(927.5m, inf.ValoresNfse.ValorLiquidoNfse);
            // NaturezaOperacao 2 in the reply is expected to come out as ExigibilidadeISS 1 in the
            // common model.
            Assert.Equal(1, inf.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS);

            // A reply carrying only messages: Item is then expected to be a message list with each
            // MensagemRetorno field copied unchanged.
            nfse_fisslex.ConsultarNfseRpsResposta erro = Le<nfse_fisslex.ConsultarNfseRpsResposta>("<R><ListaMensagemRetorno><MensagemRetorno><Codigo>E14</Codigo><Mensagem>RPS não encontrado</Mensagem><Correcao>Verifique</Correcao></MensagemRetorno></ListaMensagemRetorno></R>");
            nfsetipos.tcMensagemRetorno mensagem = ((nfsetipos.ListaMensagemRetorno)new plugins.plugin_fisslex().ConverteConsultarNfseRpsResposta(erro).Item).MensagemRetorno[0];
            Assert.Equal("E14", mensagem.Codigo);
            Assert.Equal("RPS não encontrado", mensagem.Mensagem);
            Assert.Equal("Verifique", mensagem.Correcao);
        }

        [Fact]
        public void ConverteCancelarNfseResposta_leva_a_confirmacao()
        {
            // The confirmation nests the original request, whose id attribute is expected to land
            // in Id.
            nfse_fisslex.CancelarNfseResposta cancelamento = Le<nfse_fisslex.CancelarNfseResposta>("<R><Cancelamento><Confirmacao><Pedido><InfPedidoCancelamento id=\"c1\"><IdentificacaoNfse>"
                + "<Numero>3</Numero><Cnpj>11222333000181</Cnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>5107909</CodigoMunicipio></IdentificacaoNfse>"
                + "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHoraCancelamento>2026-12-13T10:20:30</DataHoraCancelamento></Confirmacao></Cancelamento></R>");
            // For cancellation Item is an array of tcCancelamentoNfse, and the single confirmation
            // is at index 0.
            nfsetipos.tcConfirmacaoCancelamento confirmacao = ((nfsetipos.tcCancelamentoNfse[])new plugins.plugin_fisslex().ConverteCancelarNfseResposta(cancelamento).Item)[0].Confirmacao;
            nfsetipos.tcInfPedidoCancelamento pedido = confirmacao.Pedido.InfPedidoCancelamento;
            Assert.Equal("c1", pedido.Id);
            Assert.Equal(2, pedido.CodigoCancelamento);
            Assert.Equal("3", pedido.IdentificacaoNfse.Numero);
            // The Cnpj element is expected to become the CpfCnpj choice, whose Item holds the
            // number as text.
            Assert.Equal("11222333000181", pedido.IdentificacaoNfse.CpfCnpj.Item);
            // CodigoMunicipio and CodigoCancelamento arrive as text and are expected as integers;
            // DataHoraCancelamento is expected in DataHora.
            Assert.Equal(5107909, pedido.IdentificacaoNfse.CodigoMunicipio);
            Assert.Equal(new System.DateTime(2026, 12, 13, 10, 20, 30), confirmacao.DataHora);
        }
    }
}

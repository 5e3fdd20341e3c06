// Stand-in for the FISS-LEX municipal web services, which can't be reached from here: a small working
// replacement that serves the five services of the SOAP contract (shared/fisslex-soap.md) on
// http://127.0.0.1:<port>/fiss-lex/servlet/aws_<service>, keeping lotes and NFS-e in memory while it runs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace servidor_fisslex
{
    public class ServidorFisslex
    {
        private class Nota
        {
            public string Cnpj, Protocolo, Rps, Tomador, InscricaoTomador, Xml;
            public int Numero;
            public DateTime Emissao;
            public bool Cancelada;
        }

        /// <summary>
        /// Each accepted lote document, by its protocol.
        /// </summary>
        public Dictionary<string, XmlDocument> Lotes = new Dictionary<string, XmlDocument>();
        private List<Nota> notas = new List<Nota>();
        private HttpListener ouvinte = new HttpListener();

        public static void Main(string[] args)
        {
            new ServidorFisslex(int.Parse(args[0]));
            Console.WriteLine("FISS-LEX em http://127.0.0.1:" + args[0] + "/fiss-lex/servlet/aws_<servico>");
            Thread.Sleep(Timeout.Infinite);
        }

        public ServidorFisslex(int porta)
        {
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/fiss-lex/servlet/");
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); } catch (Exception) { return; }
                string corpo;
                try
                {
                    XmlDocument envelope = new XmlDocument();
                    envelope.Load(contexto.Request.InputStream);
                    XmlElement pedido = (XmlElement)envelope.GetElementsByTagName("Body", "*")[0].FirstChild;
                    XmlElement parte = (XmlElement)pedido.FirstChild;
                    string servico = contexto.Request.Url.Segments[contexto.Request.Url.Segments.Length - 1];
                    List<string> mensagens = new List<string>();
                    string resposta;
                    lock (notas)
                        resposta = Responde(servico, parte, mensagens);
                    string nomeResposta = parte.LocalName.Replace("envio", "resposta");
                    corpo = "<" + pedido.LocalName + "Response xmlns=\"FISS-LEX\"><" + nomeResposta + ">" + SecurityElement.Escape(resposta) + "</" + nomeResposta + ">"
                        + (servico.StartsWith("aws_consulta") ? "<Listamensagemretorno>" + string.Concat(mensagens) + "</Listamensagemretorno>" : "")
                        + "</" + pedido.LocalName + "Response>";
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                // Mono's SOAP client needs the length before the body (no chunked reply).
                contexto.Response.ContentLength64 = bytes.Length;
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string servico, XmlElement parte, List<string> mensagens)
        {
            XmlElement prestador = Filho(parte, "Prestador");
            string cnpj = Valor(prestador, "Cnpj");
            List<Nota> achadas;
            switch (servico)
            {
                case "aws_recepcionarloterps":
                    return Recepciona(parte.InnerText);
                case "aws_consultaloterps":
                    string protocolo = Valor(parte, "Protocolo");
                    achadas = notas.FindAll(n => n.Protocolo == protocolo && n.Cnpj == cnpj);
                    if (achadas.Count == 0)
                        mensagens.Add(Mensagem("E13", "Protocolo " + protocolo + " não encontrado para o prestador", "Informe o protocolo recebido no envio do lote"));
                    return ListaNfse("ConsultarLoteRpsResposta", achadas);
                case "aws_consultanfseporrps":
                    XmlElement rps = Filho(parte, "IdentificacaoRps");
                    string chave = Valor(rps, "Numero") + "/" + Valor(rps, "Serie") + "/" + Valor(rps, "Tipo");
                    Nota nota = notas.Find(n => n.Rps == chave && n.Cnpj == cnpj);
                    if (nota == null)
                    {
                        mensagens.Add(Mensagem("E14", "RPS " + chave + " não encontrado", "Informe um RPS enviado pelo prestador"));
                        return "<ConsultarNfseRpsResposta xmlns=\"\"/>";
                    }
                    return "<ConsultarNfseRpsResposta xmlns=\"\"><CompNfse><Nfse><InfNfse>" + nota.Xml + "</InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                case "aws_consultanfse":
                    if (!notas.Exists(n => n.Cnpj == cnpj))
                        mensagens.Add(Mensagem("E15", "Prestador " + cnpj + " sem NFS-e emitidas", "Verifique o CNPJ do prestador"));
                    int numero = Valor(parte, "NumeroNfse") == "" ? 0 : int.Parse(Valor(parte, "NumeroNfse"));
                    XmlElement tomador = Filho(parte, "Tomador");
                    string documento = Valor(Filho(tomador, "CpfCnpj"), "Cnpj") + Valor(Filho(tomador, "CpfCnpj"), "Cpf");
                    string inscricao = Valor(tomador, "InscricaoMunicipal");
                    XmlElement periodo = Filho(parte, "PeriodoEmissao");
                    achadas = notas.FindAll(n => n.Cnpj == cnpj && (numero == 0 || n.Numero == numero)
                        && (documento == "" || n.Tomador == documento) && (inscricao == "" || n.InscricaoTomador == inscricao)
                        && (periodo == null || (n.Emissao.Date >= DateTime.Parse(Valor(periodo, "DataInicial")) && n.Emissao.Date <= DateTime.Parse(Valor(periodo, "DataFinal")))));
                    return ListaNfse("ConsultarNfseResposta", achadas);
                case "aws_cancelarnfse":
                    return Cancela(parte.InnerText);
            }
            throw new ArgumentException("Serviço desconhecido: " + servico);
        }

        /// <summary>
        /// Checks the lote (signatures, QuantidadeRps, RPS already received) and issues its NFS-e at once.
        /// </summary>
        private string Recepciona(string texto)
        {
            XmlDocument lote = new XmlDocument();
            lote.PreserveWhitespace = true;
            lote.LoadXml(texto);
            XmlElement loteRps = (XmlElement)lote.GetElementsByTagName("LoteRps", "*")[0];
            string cnpj = Valor(loteRps, "Cnpj");
            XmlNodeList listaRps = lote.GetElementsByTagName("InfRps", "*");
            List<string> mensagens = new List<string>();

            foreach (XmlElement assinatura in lote.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(lote);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                    mensagens.Add(Mensagem("E10", "Assinatura inválida", "Assine o documento com o certificado do prestador"));
            }
            if (int.Parse(Valor(loteRps, "QuantidadeRps")) != listaRps.Count)
                mensagens.Add(Mensagem("E11", "QuantidadeRps difere do número de RPS do lote (" + listaRps.Count + ")", "Informe a quantidade de RPS do lote"));
            List<string> chaves = new List<string>();
            foreach (XmlElement inf in listaRps)
            {
                XmlElement rps = Filho(inf, "IdentificacaoRps");
                string chave = Valor(rps, "Numero") + "/" + Valor(rps, "Serie") + "/" + Valor(rps, "Tipo");
                if (chaves.Contains(chave) || notas.Exists(n => n.Rps == chave && n.Cnpj == cnpj))
                    mensagens.Add(Mensagem("E12", "RPS " + chave + " já informado", "Envie um RPS com outro número"));
                chaves.Add(chave);
            }

            string recebimento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            if (mensagens.Count > 0)
                return "<EnviarLoteRpsResposta xmlns=\"\"><NumeroLote>0</NumeroLote><DataRecebimento>" + recebimento + "</DataRecebimento><Protocolo/><ListaMensagemRetorno>" + string.Concat(mensagens) + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

            string protocolo = (Lotes.Count + 1).ToString();
            Lotes[protocolo] = lote;
            for (int i = 0; i < listaRps.Count; i++)
            {
                XmlElement inf = (XmlElement)listaRps[i];
                XmlElement tomador = Filho(inf, "Tomador");
                XmlElement identificacao = Filho(tomador, "IdentificacaoTomador");
                Nota nota = new Nota { Cnpj = cnpj, Protocolo = protocolo, Rps = chaves[i], Emissao = DateTime.Now };
                nota.Numero = notas.FindAll(n => n.Cnpj == cnpj).Count + 1;
                nota.Tomador = Valor(identificacao, "CpfCnpj");
                nota.InscricaoTomador = Valor(identificacao, "InscricaoMunicipal");
                string dataRps = Valor(inf, "DataEmissao").Substring(0, 10);
                nota.Xml = "<Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() + "</CodigoVerificacao>"
                    + "<DataEmissao>" + nota.Emissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>" + Copia(Filho(inf, "IdentificacaoRps"))
                    + "<DataEmissaoRps>" + dataRps + "</DataEmissaoRps>" + Copia(Filho(inf, "NaturezaOperacao")) + Copia(Filho(inf, "OptanteSimplesNacional"))
                    + Copia(Filho(inf, "IncentivadorCultural")) + "<Competencia>" + dataRps + "</Competencia>" + Copia(Filho(inf, "Servico"))
                    + "<PrestadorServico>" + Copia(Filho(inf, "Prestador"), "IdentificacaoPrestador") + "</PrestadorServico>"
                    + "<TomadorServico><IdentificacaoTomador>" + Copia(Filho(identificacao, "CpfCnpj")) + "<InscricaoMunicipal>" + nota.InscricaoTomador + "</InscricaoMunicipal></IdentificacaoTomador>"
                    + Copia(Filho(tomador, "RazaoSocial")) + Copia(Filho(tomador, "Endereco")) + Copia(Filho(tomador, "Contato")) + "</TomadorServico>";
                notas.Add(nota);
            }
            return "<EnviarLoteRpsResposta xmlns=\"\"><NumeroLote>" + Valor(loteRps, "NumeroLote") + "</NumeroLote><DataRecebimento>" + recebimento + "</DataRecebimento><Protocolo>" + protocolo + "</Protocolo><ListaMensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }

        private string Cancela(string texto)
        {
            XmlDocument pedido = new XmlDocument();
            pedido.LoadXml(texto);
            XmlElement inf = (XmlElement)pedido.GetElementsByTagName("InfPedidoCancelamento", "*")[0];
            XmlElement identificacao = Filho(inf, "IdentificacaoNfse");
            string numero = Valor(identificacao, "Numero");
            Nota nota = notas.Find(n => n.Numero.ToString() == numero && n.Cnpj == Valor(identificacao, "Cnpj"));
            string erro = nota == null ? Mensagem("E45", "NFS-e " + numero + " não encontrada", "Informe o número de uma NFS-e do prestador")
                : nota.Cancelada ? Mensagem("E79", "NFS-e " + numero + " já está cancelada", "Nenhuma") : null;
            if (erro != null)
                return "<CancelarNfseResposta xmlns=\"\"><ListaMensagemRetorno>" + erro + "</ListaMensagemRetorno></CancelarNfseResposta>";
            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"\"><Cancelamento><Confirmacao><Pedido>" + Copia(inf) + "</Pedido><DataHoraCancelamento>"
                + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHoraCancelamento></Confirmacao></Cancelamento></CancelarNfseResposta>";
        }

        private string ListaNfse(string raiz, List<Nota> achadas)
        {
            string lista = "";
            foreach (Nota nota in achadas)
                lista += "<CompNfse><Nfse><InfNfse>" + nota.Xml + "</InfNfse></Nfse></CompNfse>";
            return "<" + raiz + " xmlns=\"\"><ListaNfse>" + lista + "</ListaNfse></" + raiz + ">";
        }

        private static string Mensagem(string codigo, string mensagem, string correcao)
        {
            return "<MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem) + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
        }

        private static XmlElement Filho(XmlNode pai, string nome)
        {
            if (pai != null)
                foreach (XmlNode filho in pai.ChildNodes)
                    if (filho.LocalName == nome)
                        return (XmlElement)filho;
            return null;
        }

        private static string Valor(XmlNode pai, string nome)
        {
            XmlElement filho = Filho(pai, nome);
            return filho == null ? "" : filho.InnerText;
        }

        /// <summary>
        /// The element again, unprefixed and with no namespace, as this service writes its replies.
        /// </summary>
        private static string Copia(XmlElement elemento, string nome = null)
        {
            if (elemento == null)
                return "";
            string conteudo = elemento.FirstChild is XmlElement ? "" : SecurityElement.Escape(elemento.InnerText);
            foreach (XmlNode filho in elemento.ChildNodes)
                if (filho is XmlElement)
                    conteudo += Copia((XmlElement)filho);
            nome = nome ?? elemento.LocalName;
            return "<" + nome + ">" + conteudo + "</" + nome + ">";
        }
    }
}

/*
 * Handles the server side of sign-in. ValidateUser checks, in order, the client version against
 * the schema, the user's access to the chosen system, the company and the user's access to it, and
 * the usage authorization, then hands off to the boundary broker. Values pass through the
 * session's CustomValue Hashtable: the client supplies "EmpresaCorrente", "SistemaCorrente" and
 * "Versao", and this class writes back "NomeEmpresaCorrente", "ConfiguracoesDisponiveis" and
 * "EmpresasDisponiveis". GetPresentationInfo prepares the login screen's lists from the
 * "_App*.config" files and, with a single configuration, from the company table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;

using Telos.Context;
using Telos.Server;
using Telos.Server.Boundary;
using Telos.Server.Forms;
using Telos.Server.Persistence;
using Telos.Server.Isolator;
using Telos.Server.WorkFlow;

using PelsaZa.SGE.ControleSv;
using PelsaZa.SGE.Entidade;
using PelsaZa.OfficeManager.Entidade;

namespace PelsaZa.SGE.AplicacaoSv
{
    //########################################################################################
    //### ESTE ARQUIVO FOI GERADO AUTOMATICAMENTE. NÃO ALTERE!
    //### Criado em: 1/2/2011 10:36:56
    //########################################################################################
    public class SGESv : TelosMainSv, ITelosSideSv
    {
        string APP_VERSION = "4173693c-cad8-49d4-957b-75a86f7c06f9";
        /// <summary>
        /// Receives the thread context whose Session and Exception objects every method below
        /// relies on.
        /// </summary>
        public SGESv(Telos.Server.Context.TelosThreadContext thread)
            : base(thread)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        //#Base.Block.ExecuteTransact.SessionActivate
        public override void SessionActivate(DataSet sessionInfo)
        {
            // Hands the whole session activation to the boundary broker; this class adds nothing
            // to it.
            TelosBoundaryBroker.SessionActivate(sessionInfo, base.Thread);
        }

        //#Base.Block.ExecuteTransact.ValidateUser
        public override void ValidateUser(TelosPersistenceBroker pb)
        {
            // The system is looked up first only to decide whether to check the version;
            // ValidarSistema looks it up again, and a missing system stops sign-in here with error
            // 3.
            Sistema sistema = this.ObterSistema(pb);
            if (sistema.Codigo != "OM")
            {
                // Systems coded "OM" skip the version check, so they can sign in even when the
                // schema differs from the client version.
                this.ValidarVersao(pb);
            }
            this.ValidarSistema(pb);
            // The company is read only after the system check, so a user without access to the
            // system gets error 3 before any company error.
            Empresa empresa = this.ObterEmpresa(pb);
            this.ValidarEmpresa(pb, empresa);

            try
            {
                // The authorization runs only after the user, system and company checks have
                // passed, because it needs the loaded company.
                AutorizadorNETi autorizador = new AutorizadorNETi(pb, empresa);
                autorizador.CrivoAutorizacaoUsoSistema();
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "__out.txt"), ex.ToString());
                throw;
            }

            // The boundary broker's own user validation runs only when every check above has
            // passed; any failure before it ends sign-in with an exception.
            TelosBoundaryBroker.ValidateUser(pb);
        }

        //#Base.Block.ExecuteTransact.ValidateLogin
        public override void ValidateLogin(TelosPersistenceBroker pb)
        {
            TelosBoundaryBroker.ValidateLogin(pb);
        }

        //#Base.Block.ExecuteTransact.Initialize
        public override void Initialize(TelosPersistenceBroker pb)
        {
        }

        //#Crivo.Block.ExecuteTransact.GetPresentationInfo
        public override void GetPresentationInfo(DataSet infoSet)
        {
            // infoSet is not filled; the login screen's data is returned through the session
            // values written by PrepararConfiguracoesDisponiveis.
            this.PrepararConfiguracoesDisponiveis();
        }



        //#Crivo.Block.ExecuteTransact.VerifyExecution
        public override void VerifyExecution(object[] info, TelosPersistenceBroker pb)
        {
        }

        //#Common.Block.ExecuteTransact.Version
        public string Version
        {
            get
            {
                // Returns the fixed identifier held in APP_VERSION.
                return APP_VERSION;
            }
        }

        //#Common.Block.ExecuteTransact.Url
        public string Url
        {
            get
            {
                return "app:100";
            }
        }


        /// <summary>
        /// Stores the company code and name in the session before checking the user's access, so a
        /// failed access check still leaves both values in the session.
        /// </summary>
        private void ValidarEmpresa(TelosPersistenceBroker pb, Empresa empresa)
        {
            this.DefinirCodigoEmpresaCorrente(empresa.Codigo);
            this.DefinirNomeEmpresaCorrente(empresa.Pessoa.Nome);
            Responsavel responsavel = this.ObterResponsavel(pb);
            this.ObterAcessoResponsavelEmpresa(pb, empresa, responsavel);
        }

        private Empresa ObterEmpresa(TelosPersistenceBroker pb)
        {
            // Exists looks the company up by the code set on the next line, which comes from the
            // session value "EmpresaCorrente".
            Empresa empresa = new Empresa(pb);
            empresa.Codigo = this.ObterCodigoEmpresaCorrente();
            if (!empresa.Exists())
            {
                // Raise records the error on the thread, and the thrown exception carries its full
                // description, so the client sees the registered message for error 1.
                base.Thread.Exception.Raise("SGESv", 1);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return empresa;
        }

        private Responsavel ObterResponsavel(TelosPersistenceBroker pb)
        {
            Responsavel responsavel = new Responsavel(pb);
            // The signed-in user id is used as the Responsavel code.
            responsavel.Codigo = base.Thread.Session.UserId;
            if (!responsavel.Exists())
            {
                // Error 2 names the missing record, e.g. the type label followed by ": " and the
                // user code.
                base.Thread.Exception.Raise("SGESv", 2, responsavel.GetTypeLabel() + ": " + responsavel.Codigo);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return responsavel;
        }

        private AcessoResponsavelEmpresa ObterAcessoResponsavelEmpresa(TelosPersistenceBroker pb, Empresa empresa, Responsavel responsavel)
        {
            // Access is checked on the pair of user and company; both must already exist.
            AcessoResponsavelEmpresa acesso = new AcessoResponsavelEmpresa(pb);
            acesso.ResponsavelEmpresa = responsavel;
            acesso.EmpresaResponsavel = empresa;
            if (!acesso.Exists())
            {
                // Error 2 is shared with ObterResponsavel, but here it is raised without the extra
                // detail text.
                base.Thread.Exception.Raise("SGESv", 2);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return acesso;
        }

        private void ValidarNovidadesMessagens(TelosPersistenceBroker pb)
        {
            //Pegar o param do intervalo para buscar mensagens, só para pegar o Param para
            // já atualizar igual o Office manager
            ParametroInterno parametro = new ParametroInterno(pb);
            parametro.FiltroEmpresa = (string)((Hashtable)base.Thread.Session.CustomValue)["EmpresaCorrente"];
            parametro.NomeParametro = "IntervaloTempoVerificarMensagens";
            if (parametro.Exists())
            {
                ((Hashtable)base.Thread.Session.CustomValue)["IntervaloTempoVerificarMensagens"] = parametro.Valor;

            }

            string usuario = (base.Thread.Session.UserId ?? string.Empty).Replace("'", "''");
            IDataReader reader = pb.ExecuteQuery("SELECT count(MensagemAtividade.autoid) FROM MensagemAtividade INNER JOIN Responsavel ON MensagemAtividade.ResponsavelRemetente = Responsavel.AutoId WHERE (MensagemAtividade.Novidades = 'N') AND (Responsavel.Codigo = '" + usuario + "')");
            int qtdNovidadesMensagens = (reader.Read()) ? reader.GetInt32(0) : 0;
            IDataReader reader2 = pb.ExecuteQuery("SELECT count(destinatario.autoid) FROM destinatario INNER JOIN Responsavel ON destinatario.responsavel = Responsavel.AutoId WHERE (destinatario.atualizacaovista = 'N') AND (Responsavel.Codigo = '" + usuario + "')");
            int qtdNovidadesResposta = (reader2.Read()) ? reader2.GetInt32(0) : 0;
            ((Hashtable)base.Thread.Session.CustomValue)["NumeroNovidadesMensagens"] = qtdNovidadesMensagens + qtdNovidadesResposta;
        }

        private void ValidarSistema(TelosPersistenceBroker pb)
        {
            // Both records must exist before their pairing in AcessoSistema can be checked; either
            // lookup can raise its own error first.
            Responsavel responsavel = this.ObterResponsavel(pb);
            Sistema sistema = this.ObterSistema(pb);
            this.ObterAcessoSistema(pb, responsavel, sistema);
        }

        private Sistema ObterSistema(TelosPersistenceBroker pb)
        {
            Sistema sistema = new Sistema(pb);
            sistema.Codigo = this.ObterCodigoSistemaCorrente();
            if (!sistema.Exists())
            {
                // Error 3 is used both for a missing system and, without detail, for a user who
                // lacks access to it.
                base.Thread.Exception.Raise("SGESv", 3, sistema.GetTypeLabel() + ": " + sistema.Codigo);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return sistema;
        }

        private AcessoSistema ObterAcessoSistema(TelosPersistenceBroker pb, Responsavel responsavel, Sistema sistema)
        {
            AcessoSistema acessoSistema = new AcessoSistema(pb);
            acessoSistema.ResponsavelSistema = responsavel;
            acessoSistema.SistemaResponsavel = sistema;
            if (!acessoSistema.Exists())
            {
                base.Thread.Exception.Raise("SGESv", 3);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return acessoSistema;
        }

        private void ValidarVersao(TelosPersistenceBroker pb)
        {
            // Clearing first lets the catch below tell an error raised inside the try from one
            // left over by earlier steps.
            base.Thread.Exception.Clear();
            try
            {
                string versaoAplicacao = this.ObterVersaoAplicacao();
                string versaoSchemaBancoDados = this.ObterVersaoSchemaBancoDados(pb);
                if (versaoAplicacao == null || !versaoAplicacao.StartsWith(versaoSchemaBancoDados))
                {
                    // Error 4 lists both versions on separate lines and sends the user to Office
                    // Manager to update the database.
                    base.Thread.Exception.Raise("SGESv", 4, String.Format("{0}Versão da aplicação: {1}{0}Versão do banco de dados: {2}{0}{0}Acesse o Office Manager para atualizar o banco de dados.", Environment.NewLine, versaoAplicacao, versaoSchemaBancoDados));
                    throw (new Exception(base.Thread.Exception.FullDescription));
                }
            }
            catch (Exception ex)
            {
                // Keeps an error already raised inside the try, such as 4 or 6, and reports any
                // other failure, for example a null schema value, as error 5 with the exception
                // message.
                if (base.Thread.Exception.Number < 1)
                {
                    base.Thread.Exception.Raise("SGESv", 5, ex.Message);
                }
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
        }

        private string ObterVersaoAplicacao()
        {
            // A session without the "Versao" key means the client sent no version; error 6 is
            // raised instead of comparing against null.
            if (!((Hashtable)base.Thread.Session.CustomValue).ContainsKey("Versao"))
            {
                base.Thread.Exception.Raise("SGESv", 6);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return (string)((Hashtable)base.Thread.Session.CustomValue)["Versao"];
        }

        private string ObterVersaoSchemaBancoDados(TelosPersistenceBroker pb)
        {
            // Only the first row of parametroglobal is read; an empty table raises error 5 with no
            // detail.
            using IDataReader reader = pb.ExecuteQuery("select VersaoBase from parametroglobal");
            if (!reader.Read())
            {
                base.Thread.Exception.Raise("SGESv", 5);
                throw (new Exception(base.Thread.Exception.FullDescription));
            }
            return reader.GetString(0);
        }

        private string ObterCodigoEmpresaCorrente()
        {
            // Returns null when the key is absent, since the Hashtable indexer gives null and the
            // string cast accepts it.
            return this.ObterValorThread("EmpresaCorrente");
        }

        private string ObterNomeEmpresaCorrente()
        {
            return this.ObterValorThread("NomeEmpresaCorrente");
        }

        private string ObterCodigoSistemaCorrente()
        {
            return this.ObterValorThread("SistemaCorrente");
        }

        private void DefinirCodigoEmpresaCorrente(string codigo)
        {
            this.DefinirValorThread("EmpresaCorrente", codigo);
        }

        private void DefinirNomeEmpresaCorrente(string nome)
        {
            this.DefinirValorThread("NomeEmpresaCorrente", nome);
        }

        private string ObterValorThread(string chave)
        {
            // All session reads and writes assume CustomValue is a Hashtable; any other type fails
            // the cast with an InvalidCastException.
            return (string)((Hashtable)base.Thread.Session.CustomValue)[chave];
        }

        private void DefinirValorThread(string chave, string valor)
        {
            ((Hashtable)base.Thread.Session.CustomValue)[chave] = valor;
        }



        private void PrepararConfiguracoesDisponiveis()
        {
            try
            {
                // Lists the files in the application's configuration folder whose names match
                // "_App*.config".
                string[] arqConfigs = Directory.GetFiles(base.Thread.Session.Application.FullConfigPath, "_App*.config");
                if (arqConfigs.Length > 0)
                {

                    for (int c = 0; c < arqConfigs.Length; c++)
                    {
                        // Each path becomes its configuration name: "C:\cfg\_AppProducao.config"
                        // becomes "Producao", and "_App.config" becomes an empty string.
                        arqConfigs[c] = Path.GetFileNameWithoutExtension(arqConfigs[c]).Replace("_App", string.Empty);
                    }

                    // Obter lista de nomes de configurações a partir dos arquivos "_App*.config". 
                    string configuracoesDisponiveis = string.Join(";", arqConfigs);
                    ((Hashtable)base.Thread.Session.CustomValue)["ConfiguracoesDisponiveis"] = configuracoesDisponiveis;

                    // Se existe uma única configuração, fornecer lista de códigos de empresas já na tela de Login.
                    if (arqConfigs.Length == 1)
                    {
                        ((Hashtable)base.Thread.Session.CustomValue)["EmpresasDisponiveis"] = this.ObterEmpresasDisponiveis();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged and then cleared, so a failure to read configurations
                // never blocks the login screen; the client simply gets no lists.
                base.Thread.Exception.Raise("TelosSv", 88, "Não foi possível ler as configurações disponíveis para a aplicação (SGESv): " + ex.ToString());
                Telos.Server.Exception.TelosExceptionLog.Record(base.Thread, ex);
                base.Thread.Exception.Clear();
            }
            finally
            {
                // Runs whether or not the listing succeeded, so "ConfiguracoesAplicacao" is never
                // left in the session after the presentation info is prepared.
                if (((Hashtable)base.Thread.Session.CustomValue).ContainsKey("ConfiguracoesAplicacao"))
                {
                    ((Hashtable)base.Thread.Session.CustomValue).Remove("ConfiguracoesAplicacao");
                }
            }
        }

        private string ObterEmpresasDisponiveis()
        {
            // GetPresentationInfo receives no broker, so a separate connection is opened with the
            // MASTER authentication type and closed here once the codes have been read.
            TelosPersistenceBroker pb = new TelosPersistenceBroker(base.Thread);
            pb.OpenConnection(TelosPersistenceBroker.TELOS_AUTHENTICATION_TYPE.MASTER);
            IDataReader rd = pb.ExecuteQuery("select codigo from empresa order by codigo");
            List<string> codigosEmpresasDisponiveis = new List<string>();
            while (rd.Read())
            {
                codigosEmpresasDisponiveis.Add(rd.GetString(0));
            }
            pb.CloseConnection();
            pb.Dispose();
            pb = null;
            // Returns the codes sorted by the query and joined with ";", e.g. "001;002;010", or an
            // empty string when the table has no rows.
            return string.Join(";", codigosEmpresasDisponiveis.ToArray());
        }
    }
}

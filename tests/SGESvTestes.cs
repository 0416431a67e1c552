/*
 * Runs SGESv as the Telos host joins it, on a database built from src/Schema.sql and a config
 * folder in a temporary directory.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;

using Microsoft.Data.Sqlite;
using PelsaZa.SGE.AplicacaoSv;
using Telos.Server;
using Telos.Server.Context;
using Telos.Server.Persistence;
using Xunit;

namespace PelsaZa.SGE.Testes
{
    /// <summary>
    /// Each test gets its own temporary folder, thread context and SGESv, and Dispose deletes the
    /// folder. CriarBanco must run before Entrar: it creates sge.db from Schema.sql and Dados,
    /// while the broker's OpenConnection only opens a file that already exists. Entrar stores the
    /// user, company, system and version where SGESv reads them, then calls ValidateLogin and
    /// ValidateUser on one open broker. The tests then check the message of the exception, the
    /// session keys SGESv wrote and whether the thread's error number is back to 0.
    /// </summary>
    public class SGESvTestes : IDisposable
    {
        // Company "002" is inserted before "001", so only the query's order lists "001" first.
        // ana may use SGE, OM and company 001; bia may use no system. parametroglobal gets one row
        // holding the given version, none for "".
        private const string Dados = @"
            insert into Pessoa values (1, 'Pelsa Ltda'), (2, 'Outra SA');
            insert into Empresa values (1, '002', 2), (2, '001', 1);
            insert into Responsavel values (1, 'ana'), (2, 'bia');
            insert into Sistema values (1, 'SGE'), (2, 'OM');
            insert into AcessoSistema values (1, 1, 1), (2, 1, 2);
            insert into AcessoResponsavelEmpresa values (1, 1, 2);
            insert into parametroglobal select @versaoBase where @versaoBase is not '';";

        /// <summary>
        /// xUnit builds a new instance for each test, so no two tests share a database file or
        /// config folder.
        /// </summary>
        private readonly string pasta = Directory.CreateTempSubdirectory().FullName;
        private readonly TelosThreadContext thread = new TelosThreadContext();
        private readonly SGESv sv;

        public SGESvTestes()
        {
            this.thread.Session.Application.DatabaseFile = Path.Combine(this.pasta, "sge.db");
            // The config folder is not created here. TelaDeLoginListaConfiguracoes creates it, and
            // TelaDeLoginSemPastaDeConfiguracao depends on it being absent.
            this.thread.Session.Application.FullConfigPath = Path.Combine(this.pasta, "config");
            this.sv = new SGESv(this.thread);
        }

        public void Dispose()
        {
            this.sv.Dispose();
            Directory.Delete(this.pasta, true);
        }

        private Hashtable Sessao
        {
            // This is the Hashtable that TelosSession creates, and SGESv reads and writes this
            // same object.
            get { return (Hashtable)this.thread.Session.CustomValue; }
        }

        private void CriarBanco(string versaoBase)
        {
            // No Mode is set, so Microsoft.Data.Sqlite's default ReadWriteCreate creates the file,
            // which the broker's ReadWrite connection would refuse to do.
            using (SqliteConnection cn = new SqliteConnection("Data Source=" + this.thread.Session.Application.DatabaseFile))
            {
                cn.Open();
                SqliteCommand cmd = cn.CreateCommand();
                // Schema and data go in one command text, and its statements run in order.
                cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")) + Dados;
                // A null is bound as SQL NULL. In SQLite, "NULL is not ''" is true, so null still
                // inserts one row, holding NULL. "4.1" inserts '4.1', and "" inserts no row.
                cmd.Parameters.AddWithValue("@versaoBase", (object)versaoBase ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        // Signs in as the host does; sign-in always ends in an exception, at the latest the usage
        // authorization's refusal, and that exception is returned.
        private Exception Entrar(string usuario, string empresa, string sistema, string versao)
        {
            this.thread.Session.UserId = usuario;
            this.Sessao["EmpresaCorrente"] = empresa;
            this.Sessao["SistemaCorrente"] = sistema;
            // When versao is null the key is never set. Because the Hashtable is new for each
            // test, Versao is then absent.
            if (versao != null)
            {
                this.Sessao["Versao"] = versao;
            }
            using (TelosPersistenceBroker pb = new TelosPersistenceBroker(this.thread))
            {
                pb.OpenConnection(TelosPersistenceBroker.TELOS_AUTHENTICATION_TYPE.MASTER);
                // ValidateLogin runs outside the assertion, so any exception it throws fails the
                // test.
                this.sv.ValidateLogin(pb);
                // ThrowsAny also accepts exception types derived from Exception.
                return Assert.ThrowsAny<Exception>(() => this.sv.ValidateUser(pb));
            }
        }

        [Fact]
        public void EntradaPassaTodasAsVerificacoesEParaNaAutorizacaoDeUso()
        {
            this.CriarBanco("4.1");
            // Reading through ITelosSideSv checks the members the host reads, not some other
            // members with the same names.
            ITelosSideSv lado = this.sv;
            Assert.Equal("app:100", lado.Url);
            Assert.Equal("4173693c-cad8-49d4-957b-75a86f7c06f9", lado.Version);
            this.sv.SessionActivate(new DataSet());

            // Signs in from a working folder that no longer exists, so a file written beside it
            // would fail in place of the refusal.
            string atual = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(this.pasta, "removida")).FullName);
            Directory.Delete(Directory.GetCurrentDirectory());
            Exception erro;
            try
            {
                erro = this.Entrar("ana", "001", "SGE", "4.1.7");
            }
            finally
            {
                // The working folder is restored even on failure, so later tests in the same
                // process do not run in a deleted folder.
                Directory.SetCurrentDirectory(atual);
            }

            Assert.StartsWith("Uso do sistema não autorizado para a empresa 001 - Pelsa Ltda", erro.Message);
            // Raise sets Number and Clear resets it to 0, so 0 means no raised error remains
            // recorded.
            Assert.Equal(0, this.thread.Exception.Number);
            Assert.Equal("001", this.Sessao["EmpresaCorrente"]);
            Assert.Equal("Pelsa Ltda", this.Sessao["NomeEmpresaCorrente"]);
        }

        /// <summary>
        /// Parameters are database version, user, company, system, client version and the expected
        /// NomeEmpresaCorrente, followed by the expected message parts. The "OM" row with client
        /// 3.0 still reaches the usage refusal. The "002" row finds the company, records "Outra
        /// SA", and then stops because ana has no access.
        /// </summary>
        [Theory]
        [InlineData("4.1", "ana", "001", "SGE", null, null, "SGESv 6: A aplicação cliente não informou a sua versão.")]
        [InlineData("4.1", "ana", "001", "SGE", "3.0", null, "SGESv 4: A versão da aplicação difere", "Versão da aplicação: 3.0", "Versão do banco de dados: 4.1")]
        [InlineData("", "ana", "001", "SGE", "4.1", null, "SGESv 5: Não foi possível ler a versão do banco de dados.")]
        [InlineData(null, "ana", "001", "SGE", "4.1", null, "SGESv 5: Não foi possível ler a versão do banco de dados. ", "NULL")]
        [InlineData("4.1", "ana", "001", "OM", "3.0", "Pelsa Ltda", "Uso do sistema não autorizado")]
        [InlineData("4.1", "ana", "001", "XYZ", "4.1", null, "SGESv 3: Sistema não encontrado ou responsável sem acesso ao sistema. Sistema: XYZ")]
        [InlineData("4.1", "bia", "001", "SGE", "4.1", null, "SGESv 3: Sistema não encontrado ou responsável sem acesso ao sistema.")]
        [InlineData("4.1", "zeca", "001", "SGE", "4.1", null, "SGESv 2: Responsável não encontrado ou sem acesso à empresa. Responsável: zeca")]
        [InlineData("4.1", "ana", "009", "SGE", "4.1", null, "SGESv 1: Empresa não encontrada.")]
        [InlineData("4.1", "ana", "002", "SGE", "4.1", "Outra SA", "SGESv 2: Responsável não encontrado ou sem acesso à empresa.")]
        public void EntradaParaNaPrimeiraVerificacaoQueFalha(string versaoBase, string usuario, string empresa, string sistema, string versao, string nomeEmpresaNaSessao, params string[] esperados)
        {
            this.CriarBanco(versaoBase);

            Exception erro = this.Entrar(usuario, empresa, sistema, versao);

            // The first expected part must begin the message, and each part must appear somewhere
            // in it.
            Assert.StartsWith(esperados[0], erro.Message);
            foreach (string esperado in esperados)
            {
                Assert.Contains(esperado, erro.Message);
            }
            // A null expectation matches an absent key, because the Hashtable indexer returns null
            // for a missing key.
            Assert.Equal(nomeEmpresaNaSessao, this.Sessao["NomeEmpresaCorrente"]);
        }

        /// <summary>
        /// Files "_App&lt;name&gt;.config" give a name, and "_App.config" gives the empty name.
        /// Outro.config does not match the pattern. With the single name "Producao", the companies
        /// come back in query order, "001;002". With two names, no company list is written.
        /// </summary>
        [Theory]
        [InlineData("Producao", "001;002", "_AppProducao.config", "Outro.config")]
        [InlineData(";Teste", null, "_App.config", "_AppTeste.config")]
        public void TelaDeLoginListaConfiguracoesEComUmaSoAsEmpresas(string configuracoes, string empresas, params string[] arquivos)
        {
            this.CriarBanco("4.1");
            Directory.CreateDirectory(this.thread.Session.Application.FullConfigPath);
            foreach (string arquivo in arquivos)
            {
                File.WriteAllText(Path.Combine(this.thread.Session.Application.FullConfigPath, arquivo), string.Empty);
            }

            this.sv.GetPresentationInfo(new DataSet());

            // The folder's listing has no fixed order, so the names are compared sorted.
            string[] nomes = ((string)this.Sessao["ConfiguracoesDisponiveis"]).Split(';');
            // An ordinal sort puts "" first, so the two names join as ";Teste".
            Array.Sort(nomes, StringComparer.Ordinal);
            Assert.Equal(configuracoes, string.Join(";", nomes));
            Assert.Equal(empresas, this.Sessao["EmpresasDisponiveis"]);
        }

        [Fact]
        public void TelaDeLoginSemPastaDeConfiguracaoRegistraELimpaOErro()
        {
            // A prior value is stored so the test can show that the failure removes it.
            this.Sessao["ConfiguracoesAplicacao"] = "anterior";
            StringWriter log = new StringWriter();
            TextWriter stderr = Console.Error;
            // TelosExceptionLog.Record writes to Console.Error, so the log is captured there.
            Console.SetError(log);
            try
            {
                this.sv.GetPresentationInfo(new DataSet());
            }
            finally
            {
                Console.SetError(stderr);
            }

            Assert.Contains("TelosSv 88: Não foi possível ler as configurações", log.ToString());
            // The error was logged and then cleared, so Number is back to 0 and the call returns
            // without throwing.
            Assert.Equal(0, this.thread.Exception.Number);
            Assert.False(this.Sessao.ContainsKey("ConfiguracoesDisponiveis"));
            Assert.False(this.Sessao.ContainsKey("EmpresasDisponiveis"));
            Assert.False(this.Sessao.ContainsKey("ConfiguracoesAplicacao"));
        }
    }
}

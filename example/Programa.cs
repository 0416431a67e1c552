/*
 * Plays the Telos host's part for one client: builds the thread context from the arguments,
 * creates SGESv and calls it as the host does when a user signs in, then prints what it read of
 * SGESv and what SGESv wrote in the session. Exits with 1 when a step throws.
 */
using System;
using System.Collections;
using System.Data;

using PelsaZa.SGE.AplicacaoSv;
using Telos.Server.Context;
using Telos.Server.Persistence;

namespace PelsaZa.SGE.Exemplo
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("uso: Exemplo banco.db pasta-de-config usuario empresa sistema [versao]");
                return 2;
            }
            TelosThreadContext thread = new TelosThreadContext();
            thread.Session.Application.DatabaseFile = args[0];
            thread.Session.Application.FullConfigPath = args[1];
            thread.Session.UserId = args[2];
            Hashtable sessao = (Hashtable)thread.Session.CustomValue;
            sessao["EmpresaCorrente"] = args[3];
            sessao["SistemaCorrente"] = args[4];
            if (args.Length > 5)
            {
                sessao["Versao"] = args[5];
            }

            SGESv sv = new SGESv(thread);
            Console.WriteLine("Url: " + sv.Url);
            Console.WriteLine("Version: " + sv.Version);
            int saida = 0;
            try
            {
                sv.SessionActivate(new DataSet());
                sv.GetPresentationInfo(new DataSet());
                using (TelosPersistenceBroker pb = new TelosPersistenceBroker(thread))
                {
                    pb.OpenConnection(TelosPersistenceBroker.TELOS_AUTHENTICATION_TYPE.MASTER);
                    sv.ValidateLogin(pb);
                    sv.ValidateUser(pb);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erro: " + ex.Message);
                saida = 1;
            }
            foreach (string chave in new string[] { "ConfiguracoesDisponiveis", "EmpresasDisponiveis", "EmpresaCorrente", "NomeEmpresaCorrente" })
            {
                Console.WriteLine(chave + ": " + sessao[chave]);
            }
            sv.Dispose();
            return saida;
        }
    }
}

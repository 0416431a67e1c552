/*
 * Stand-in for the usage authorizer, the licence check on the use of the system. No licence
 * authority can be reached from here, so it always refuses, naming the company; no setting, data
 * row or date makes it pass.
 */
using PelsaZa.OfficeManager.Entidade;
using Telos.Server.Persistence;

namespace PelsaZa.SGE.ControleSv
{
    public class AutorizadorNETi
    {
        private readonly Empresa empresa;

        public AutorizadorNETi(TelosPersistenceBroker pb, Empresa empresa)
        {
            this.empresa = empresa;
        }

        public void CrivoAutorizacaoUsoSistema()
        {
            throw new System.Exception("Uso do sistema não autorizado para a empresa " + this.empresa.Codigo + " - " + this.empresa.Pessoa.Nome + ": a autoridade de licenças não pode ser consultada.");
        }
    }
}

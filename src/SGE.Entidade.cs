/*
 * SGE's own records; see OfficeManager.Entidade.cs for how Exists() works.
 */
using System.Data;

using PelsaZa.OfficeManager.Entidade;
using Telos.Server.Persistence;

namespace PelsaZa.SGE.Entidade
{
    /// <summary>
    /// A named setting of one company, keyed by NomeParametro and FiltroEmpresa.
    /// </summary>
    public class ParametroInterno : EntidadeBase
    {
        public ParametroInterno(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public string NomeParametro { get; set; }
        public string FiltroEmpresa { get; set; }
        public string Valor { get; set; }

        public bool Exists()
        {
            return this.Localizar("select AutoId, Valor from ParametroInterno where NomeParametro = @p0 and FiltroEmpresa = @p1", this.NomeParametro, this.FiltroEmpresa);
        }

        protected override void Carregar(IDataRecord registro)
        {
            this.Valor = registro[1] as string;
        }
    }
}

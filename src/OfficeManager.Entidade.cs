/*
 * The records that sign-in reads: each class maps one table of Schema.sql. Set the key, then
 * Exists() looks the row up through the broker and, when it is found, loads it.
 */
using System.Data;

using Telos.Server.Persistence;

namespace PelsaZa.OfficeManager.Entidade
{
    public abstract class EntidadeBase
    {
        protected EntidadeBase(TelosPersistenceBroker pb)
        {
            this.Pb = pb;
        }

        protected TelosPersistenceBroker Pb { get; private set; }

        public long AutoId { get; set; }

        /// <summary>
        /// Runs a query whose first column is AutoId. When a row is found, loads AutoId and, through
        /// Carregar, the other columns, and returns true. A null key finds nothing, as SQL's
        /// "= null" is never true.
        /// </summary>
        protected bool Localizar(string sql, params object[] valores)
        {
            using (IDataReader reader = this.Pb.ExecuteQuery(sql, valores))
            {
                if (!reader.Read())
                {
                    return false;
                }
                this.AutoId = reader.GetInt64(0);
                this.Carregar(reader);
                return true;
            }
        }

        /// <summary>
        /// Loads the columns that follow AutoId in the row that Localizar found.
        /// </summary>
        protected virtual void Carregar(IDataRecord registro)
        {
        }
    }

    public class Pessoa : EntidadeBase
    {
        public Pessoa(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public string Nome { get; set; }
    }

    public class Empresa : EntidadeBase
    {
        public Empresa(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public string Codigo { get; set; }
        public Pessoa Pessoa { get; set; }

        public bool Exists()
        {
            return this.Localizar("select Empresa.AutoId, Pessoa.Nome from Empresa left join Pessoa on Empresa.Pessoa = Pessoa.AutoId where Empresa.Codigo = @p0", this.Codigo);
        }

        protected override void Carregar(IDataRecord registro)
        {
            this.Pessoa = new Pessoa(this.Pb);
            this.Pessoa.Nome = registro[1] as string;
        }
    }

    public class Responsavel : EntidadeBase
    {
        public Responsavel(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public string Codigo { get; set; }

        public bool Exists()
        {
            return this.Localizar("select AutoId from Responsavel where Codigo = @p0", this.Codigo);
        }

        public string GetTypeLabel()
        {
            return "Responsável";
        }
    }

    public class Sistema : EntidadeBase
    {
        public Sistema(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public string Codigo { get; set; }

        public bool Exists()
        {
            return this.Localizar("select AutoId from Sistema where Codigo = @p0", this.Codigo);
        }

        public string GetTypeLabel()
        {
            return "Sistema";
        }
    }

    public class AcessoSistema : EntidadeBase
    {
        public AcessoSistema(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public Responsavel ResponsavelSistema { get; set; }
        public Sistema SistemaResponsavel { get; set; }

        public bool Exists()
        {
            return this.Localizar("select AutoId from AcessoSistema where ResponsavelSistema = @p0 and SistemaResponsavel = @p1", this.ResponsavelSistema.AutoId, this.SistemaResponsavel.AutoId);
        }
    }

    public class AcessoResponsavelEmpresa : EntidadeBase
    {
        public AcessoResponsavelEmpresa(TelosPersistenceBroker pb) : base(pb)
        {
        }

        public Responsavel ResponsavelEmpresa { get; set; }
        public Empresa EmpresaResponsavel { get; set; }

        public bool Exists()
        {
            return this.Localizar("select AutoId from AcessoResponsavelEmpresa where ResponsavelEmpresa = @p0 and EmpresaResponsavel = @p1", this.ResponsavelEmpresa.AutoId, this.EmpresaResponsavel.AutoId);
        }
    }
}

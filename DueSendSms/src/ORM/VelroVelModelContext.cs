using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.Linq;

namespace VelroVel.ORM
{
    /// <summary>
    /// Entity Framework 6 model of the DD_DUE tables the SMS service writes. The database already
    /// exists, so EF neither creates nor checks it, and each entity maps to the table of its own name.
    /// </summary>
    public class VelroVelModelContext : DbContext
    {
        static VelroVelModelContext()
        {
            Database.SetInitializer<VelroVelModelContext>(null);
        }

        private VelroVelModelContext(SqlConnection connection)
            : base(connection, contextOwnsConnection: true)
        {
        }

        public static VelroVelModelContext Create(string connectionString)
        {
            return new VelroVelModelContext(new SqlConnection(connectionString));
        }

        public virtual DbSet<tabTestateMessaggi> tabTestateMessaggi { get; set; }
        public virtual DbSet<tabDettaglioMessaggi> tabDettaglioMessaggi { get; set; }

        /// <summary>
        /// Puts into outputId the next free id of the table's key column: its highest value + 1, or 1
        /// when the table is empty. The read locks the key until the caller's transaction ends. The
        /// names come from the model's metadata.
        /// </summary>
        public virtual void GetNewId(string schema, string tableName, string pK, bool useLazy, ObjectParameter outputId)
        {
            outputId.Value = Database
                .SqlQuery<int>($"SELECT COALESCE(MAX([{pK}]), 0) + 1 FROM [{schema}].[{tableName}] WITH (UPDLOCK, HOLDLOCK)")
                .Single();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    /// <summary>
    /// Header of a message (Tabella Testate Messaggi).
    /// </summary>
    public class tabTestateMessaggi
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int idMessaggio { get; set; }
        public int NPag { get; set; }
        public int tipoDocumento { get; set; }
        public string Priorita { get; set; }
        public DateTime DataCreaz { get; set; }
        public DateTime OraCreaz { get; set; }
        public string NumeroCellulare { get; set; }
    }

    /// <summary>
    /// Text of a message, under the same idMessaggio as its header.
    /// </summary>
    public class tabDettaglioMessaggi
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int idMessaggio { get; set; }
        public string TestoMessaggio { get; set; }
    }
}

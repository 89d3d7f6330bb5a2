using System.Data.Entity;
using MySql.Data.Entity;
using MySql.Data.MySqlClient;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL
{
    /// <summary>
    /// EF6 code-first store on MariaDB/MySQL, on the connection string of the loaded settings.
    /// </summary>
    [DbConfigurationType(typeof(MySqlEFConfiguration))]
    public class PluginDbContext : DbContext
    {
        static PluginDbContext()
        {
            // The plug-in creates the database at start. No model check on each use: it reads the
            // migration history, whose national-charset (utf8mb3) columns Connector/NET 6.9 can't read.
            Database.SetInitializer<PluginDbContext>(null);
        }

        public PluginDbContext() : base(new MySqlConnection(SettingsService.Current.ConnectionString), true)
        {
        }

        public DbSet<Order> Orders { get; set; }
        public DbSet<EInvoice> Invoices { get; set; }
        public DbSet<QRRecord> QRRecords { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // An invoice shares its order's key: one order has at most one invoice.
            modelBuilder.Entity<Order>().HasOptional(o => o.Invoice).WithRequired(i => i.Order);
        }
    }
}

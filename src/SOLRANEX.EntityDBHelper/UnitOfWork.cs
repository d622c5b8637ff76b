/*
 * Entity Framework Core persistence. SolranexContext maps the entity classes onto the PostgreSQL
 * database that DBManager connects to, and Repository<T> queues or queries entities on a shared
 * context. UnitOfWork hands out repositories over its one context, so a single Commit writes every
 * queued change. AutoMapperConfig copies the DBHelper record types into these entity subclasses so
 * that loaded rows can join that graph.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using SOLRANEX.DBHelper;

namespace SOLRANEX.EntityDBHelper
{
    public class SolranexContext : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Uses the same connection string as DBManager, so both layers read and write one
            // database.
            optionsBuilder.UseNpgsql(DBManager.ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Terminal>(e =>
            {
                // NodeId is the terminal's key and the foreign key that its merchant links,
                // inventory items, assigned templates and VPOS config point back with.
                e.HasKey(t => t.NodeId);
                e.HasMany(t => t.TerminalMerchants).WithOne().HasForeignKey(m => m.NodeId);
                e.HasMany(t => t.InventoryItems_InventoryTerminal).WithOne().HasForeignKey(i => i.TerminalNodeId);
                e.HasMany(t => t.TerminalAssignedTemplates).WithOne().HasForeignKey(a => a.TerminalNodeId);
                e.HasOne(t => t.WalletAccount).WithMany().HasForeignKey(t => t.WalletAccountId);
                e.HasOne(t => t.VposTerminalConfig).WithOne().HasForeignKey<VposTerminalConfig>(v => v.NodeId);
            });
            modelBuilder.Entity<InventoryTerminal_History>();
            modelBuilder.Entity<mVisaAccount>();
            modelBuilder.Entity<Merchant>().HasKey(m => m.MerchantRefID);
            modelBuilder.Entity<TahweelScheme>();
            modelBuilder.Entity<ConfigurationProfile>();

            // The tables and columns are created unquoted, so PostgreSQL holds their names in lower case.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Table names come from the CLR class names, so InventoryTerminal_History maps to
                // table inventoryterminal_history, and renaming a class changes its table.
                entity.SetTableName(entity.ClrType.Name.ToLowerInvariant());
                foreach (var property in entity.GetProperties())
                {
                    property.SetColumnName(property.Name.ToLowerInvariant());
                    if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                    {
                        // DateTime values map to a column without zone, so no offset is stored.
                        property.SetColumnType("timestamp without time zone");
                    }
                }
            }
        }
    }

    public class Repository<T> where T : class
    {
        private readonly DbContext context;

        public Repository(DbContext context)
        {
            this.context = context;
        }

        /// <summary>Adds the entity and the new entities it reaches; those that already have a key are updated.</summary>
        public void Insert(T entity)
        {
            // TrackGraph visits the entity and each untracked entity it reaches; those whose key
            // is still the CLR default are added and the rest are marked modified. For example, a
            // new terminal with NodeId 0 is inserted while its WalletAccount, whose key is already
            // set, is updated. Nothing reaches the database until Commit.
            context.ChangeTracker.TrackGraph(entity, node => node.Entry.State = node.Entry.IsKeySet ? EntityState.Modified : EntityState.Added);
        }

        public void Update(T entity)
        {
            context.Update(entity);
        }

        public T GetFirstOrDefault(Expression<Func<T, bool>> predicate)
        {
            // Runs the predicate as a database query and returns null when no row matches.
            return context.Set<T>().FirstOrDefault(predicate);
        }
    }

    /// <summary>The unit of work of one operation: the changes its repositories collect are saved in one Commit.</summary>
    public class UnitOfWork : IDisposable
    {
        private readonly SolranexContext context = new SolranexContext();

        /// <summary>
        /// Each access creates a new repository, but all of them share this context, so their
        /// changes are saved together.
        /// </summary>
        public Repository<Terminal> Terminal { get { return new Repository<Terminal>(context); } }
        public Repository<InventoryTerminal_History> InventoryTerminal_History { get { return new Repository<InventoryTerminal_History>(context); } }
        public Repository<mVisaAccount> mVisaAccount { get { return new Repository<mVisaAccount>(context); } }
        public Repository<WalletAccount> WalletAccount { get { return new Repository<WalletAccount>(context); } }
        public Repository<Merchant> Merchant { get { return new Repository<Merchant>(context); } }
        public Repository<TahweelScheme> TahweelScheme { get { return new Repository<TahweelScheme>(context); } }
        public Repository<ConfigurationProfile> ConfigurationProfile { get { return new Repository<ConfigurationProfile>(context); } }

        public Task Commit()
        {
            // Writes every tracked change of this context; the caller must await the task before
            // disposing the unit of work.
            return context.SaveChangesAsync();
        }

        public void Dispose()
        {
            context.Dispose();
        }
    }

    public static class AutoMapperConfig
    {
        /// <summary>
        /// Built once, when the class is first used; each map copies a DBHelper record into its
        /// entity subclass, matching properties by name.
        /// </summary>
        public static readonly IMapper Mapper = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Common.DbPropertyLayer.Terminal, Terminal>();
            cfg.CreateMap<Common.DbPropertyLayer.TerminalMerchant, TerminalMerchant>();
            cfg.CreateMap<Common.DbPropertyLayer.InventoryTerminal, InventoryItems_InventoryTerminal>();
            cfg.CreateMap<Common.DbPropertyLayer.TerminalAssignedTemplate, TerminalAssignedTemplate>();
            cfg.CreateMap<Common.DbPropertyLayer.InventoryTerminalHistory, InventoryTerminal_History>();
            cfg.CreateMap<Common.DbPropertyLayer.WalletAccount, WalletAccount>();
            cfg.CreateMap<Common.DbPropertyLayer.VposTerminalConfig, VposTerminalConfig>();
        }).CreateMapper();
    }
}

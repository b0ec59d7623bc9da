/*
 * Defines the EF Core context for the low-code module's entities and the ABP module that registers
 * it over SQLite. The entity sets are mapped by EF Core conventions, except that the Rules lists
 * of ApplyTable and ApplyField are kept as JSON text through a value converter. The module builds
 * the context with lazy-loading proxies and creates the schema once at application start.
 */
using System.Collections.Generic;
using System.Text.Json;
using IxvoLio.Abp.LowCode.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.LowCode.EntityFrameworkCore
{
    public class LowCodeDbContext : DbContext
    {
        public LowCodeDbContext(DbContextOptions<LowCodeDbContext> options) : base(options) { }

        public DbSet<Group> Groups { get; set; }
        public DbSet<PackageGroup> PackageGroups { get; set; }
        public DbSet<Package> Packages { get; set; }
        public DbSet<TableGroup> TableGroups { get; set; }
        public DbSet<Table> Tables { get; set; }
        public DbSet<Field> Fields { get; set; }
        public DbSet<Design> Designs { get; set; }
        public DbSet<Apply> Applies { get; set; }
        public DbSet<ApplyTableGroup> ApplyTableGroups { get; set; }
        public DbSet<ApplyTable> ApplyTables { get; set; }
        public DbSet<ApplyFieldGroup> ApplyFieldGroups { get; set; }
        public DbSet<ApplyField> ApplyFields { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Check rules are stored as JSON.
            var rules = new ValueComparer<List<Rule>>((a, b) => ToJson(a) == ToJson(b), v => ToJson(v).GetHashCode(), v => ToRules(ToJson(v)));
            // The comparer lets change tracking see edits inside a list. Two lists are equal when
            // their JSON texts are equal. The snapshot is a copy made by a JSON round trip, so
            // adding a rule to a list that is already tracked still marks the column changed on
            // save.
            modelBuilder.Entity<ApplyTable>().Property(x => x.Rules).HasConversion(v => ToJson(v), s => ToRules(s), rules);
            modelBuilder.Entity<ApplyField>().Property(x => x.Rules).HasConversion(v => ToJson(v), s => ToRules(s), rules);
        }

        private static string ToJson(List<Rule> rules) => JsonSerializer.Serialize(rules);

        private static List<Rule> ToRules(string json) => JsonSerializer.Deserialize<List<Rule>>(json);
    }

    /// <summary>The data layer over SQLite: the connection string is ConnectionStrings:Default.</summary>
    [DependsOn(typeof(LowCodeDomainModule))]
    public class LowCodeEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
            // Lazy-loading proxies load a navigation on its first read, and they need the
            // navigations of the mapped entities to be virtual.
            context.Services.AddDbContext<LowCodeDbContext>(o => o.UseLazyLoadingProxies().UseSqlite(connectionString));
        }

        /// <summary>
        /// EnsureCreated builds the model only when the database has no tables yet. Against an
        /// existing database it changes nothing, so columns added to an entity later are not
        /// created by this call.
        /// </summary>
        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            // The schema of the module's own entities is created at start; built data tables are
            // added to the same database by the data model repository.
            context.ServiceProvider.GetRequiredService<LowCodeDbContext>().Database.EnsureCreated();
        }
    }
}

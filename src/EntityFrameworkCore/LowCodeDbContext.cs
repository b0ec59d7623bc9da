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
            var rules = new ValueComparer<List<Rule>>((a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions)null),
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null).GetHashCode(), v => JsonSerializer.Deserialize<List<Rule>>(JsonSerializer.Serialize(v, (JsonSerializerOptions)null), (JsonSerializerOptions)null));
            modelBuilder.Entity<ApplyTable>().Property(x => x.Rules).HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null), s => JsonSerializer.Deserialize<List<Rule>>(s, (JsonSerializerOptions)null), rules);
            modelBuilder.Entity<ApplyField>().Property(x => x.Rules).HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null), s => JsonSerializer.Deserialize<List<Rule>>(s, (JsonSerializerOptions)null), rules);
        }
    }

    /// <summary>The data layer over SQLite: the connection string is ConnectionStrings:Default.</summary>
    [DependsOn(typeof(LowCodeDomainModule))]
    public class LowCodeEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var connectionString = context.Services.GetConfiguration().GetConnectionString("Default");
            context.Services.AddDbContext<LowCodeDbContext>(o => o.UseLazyLoadingProxies().UseSqlite(connectionString));
        }

        public override void OnApplicationInitialization(ApplicationInitializationContext context)
        {
            // The schema of the module's own entities is created at start; built data tables are
            // added to the same database by the data model repository.
            context.ServiceProvider.GetRequiredService<LowCodeDbContext>().Database.EnsureCreated();
        }
    }
}

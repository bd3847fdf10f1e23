/*
 * Defines the Entity Framework 6 context over a SQLite database and the four row types it holds,
 * with small helpers on those rows that each open their own short-lived context. The static
 * constructor swaps EF's database creation for a schema script, and ScConfiguration registers the
 * SQLite provider with EF; the connection comes from the configuration entry named ScContext.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;

namespace Shared;

public class ScContext : DbContext
{
    /// <summary>
    /// Runs once per process, before any context is built; EF then runs SchemaInitializer on the
    /// first database use, or again when Initialize(true) forces it.
    /// </summary>
    static ScContext()
    {
        Database.SetInitializer(new SchemaInitializer());
    }

    public ScContext() : base("name=ScContext")
    {
    }

    public DbSet<EndPointKey> EndPointKeys { get; set; }
    public DbSet<Worker> Workers { get; set; }
    public DbSet<SessionState> SessionStates { get; set; }
    public DbSet<SiteCollectionState> SiteCollectionStates { get; set; }

    // The SQLite provider cannot create a database.
    private class SchemaInitializer : IDatabaseInitializer<ScContext>
    {
        public void InitializeDatabase(ScContext context)
        {
            // The whole script runs as one command; if the file is missing, the first database
            // access throws.
            context.Database.ExecuteSqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Shared", "Schema.sql")));
        }
    }
}

// EF6 finds this class in the context's assembly.
public class ScConfiguration : DbConfiguration
{
    public ScConfiguration()
    {
        SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
        SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
        SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
    }
}

public class EndPointKey
{
    [Key]
    public Guid Guid { get; set; }
    public Guid Tenant { get; set; }
    public bool IsEnabled { get; set; }
    public string Configuration { get; set; }
    public DateTime LastUpdateFromAzureUtc { get; set; }
    public string Key { get; set; }
    public string LoginAzureAdId { get; set; }
    public string LoginClientId { get; set; }
    public string LoginClientKey { get; set; }

    public EndPointKey()
    {
    }

    /// <summary>
    /// Copies every public property from an untracked row with that Guid; when none matches, the
    /// object keeps its default values, including an empty Guid.
    /// </summary>
    public EndPointKey(Guid guid)
    {
        using (var db = new ScContext())
        {
            var row = db.EndPointKeys.AsNoTracking().FirstOrDefault(e => e.Guid == guid);
            if (row == null) return;
            foreach (var property in typeof(EndPointKey).GetProperties()) property.SetValue(this, property.GetValue(row));
        }
    }

    public void SaveAdd()
    {
        using (var db = new ScContext())
        {
            db.EndPointKeys.Add(this);
            db.SaveChanges();
        }
    }

    public List<Guid> GetAllActiveTenants()
    {
        using (var db = new ScContext())
        {
            // Each tenant with at least one enabled endpoint appears once; the instance's own
            // values are not read.
            return db.EndPointKeys.Where(e => e.IsEnabled).Select(e => e.Tenant).Distinct().ToList();
        }
    }
}

public class Worker
{
    public int Id { get; set; }
    public Guid Tenant { get; set; }
    public string Name { get; set; }
    public string SiteCollection { get; set; }
    public DateTime LastOnlineUtc { get; set; }
    public int Sessions { get; set; }
    public string PowerState { get; set; }

    public List<string> GetDistinctSiteCollectionNamesOnlineLastHours(Guid tenant, int hours)
    {
        // Example: hours 2 at 10:00 UTC keeps workers of the tenant last online at or after 08:00,
        // with each site collection name listed once.
        var sinceUtc = DateTime.UtcNow.AddHours(-hours);
        using (var db = new ScContext())
        {
            return db.Workers.Where(w => w.Tenant == tenant && w.LastOnlineUtc >= sinceUtc).Select(w => w.SiteCollection).Distinct().ToList();
        }
    }
}

public class SessionState
{
    public int Id { get; set; }
    public Guid Tenant { get; set; }
    public string Worker { get; set; }
    public string SiteCollection { get; set; }
    public DateTime TimeUtc { get; set; }
    public int Sessions { get; set; }
}

public class SiteCollectionState
{
    public int Id { get; set; }
    public Guid Tenant { get; set; }
    public string SiteCollection { get; set; }
    public DateTime LocalTime { get; set; }
    public int Sessions { get; set; }
    public int Workers { get; set; }
}

using GeCerMS.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace GeCerMS.Data;

/// <summary>
/// Contesto EF Core sul file SQLite indicato. Le tabelle prendono il nome dei DbSet, come negli
/// script di DatabaseBootstrap e nelle tabelle richieste da DatabaseService.
/// </summary>
public class AppDbContext : DbContext
{
    private readonly string _dbPath;

    public AppDbContext(string dbPath) => _dbPath = dbPath;

    public DbSet<Paziente> Pazienti => Set<Paziente>();
    public DbSet<Certificato> Certificati => Set<Certificato>();
    public DbSet<Medico> Medici => Set<Medico>();
    public DbSet<Studio> Studio => Set<Studio>();
    public DbSet<Utente> Utenti => Set<Utente>();
    public DbSet<AuditLog> Audit => Set<AuditLog>();
    public DbSet<Appuntamento> Appuntamenti => Set<Appuntamento>();
    public DbSet<VoceFatturazione> VociFatturazione => Set<VoceFatturazione>();
    public DbSet<Fattura> Fatture => Set<Fattura>();
    public DbSet<FatturaRiga> FatturaRighe => Set<FatturaRiga>();
    public DbSet<Allegato> Allegati => Set<Allegato>();

    // Every connection waits out a lock held by another PC instead of failing at once.
    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={_dbPath}").AddInterceptors(new SqliteResilienceInterceptor());
}

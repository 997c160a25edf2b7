/*
 * Gives EF Core one queryable, writable set for each stored entity: equipment, schedules,
 * checklist items, maintenance records, faults, users and sessions. Each property is an expression
 * body over Set<T>(), so the context gains no fields of its own.
 */
using Microsoft.EntityFrameworkCore;

namespace Dalrevel.Api;

/// <summary>
/// The SQLite database in the data folder.
/// </summary>
public class DalrevelDbContext(DbContextOptions<DalrevelDbContext> options) : DbContext(options)
{
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<MaintenanceSchedule> MaintenanceSchedules => Set<MaintenanceSchedule>();
    public DbSet<MaintenanceChecklistItem> MaintenanceChecklistItems => Set<MaintenanceChecklistItem>();
    public DbSet<MaintenanceRecord> MaintenanceRecords => Set<MaintenanceRecord>();
    public DbSet<Fault> Faults => Set<Fault>();
    public DbSet<AppUser> AppUsers => Set<AppUser>();
    public DbSet<AuthSession> AuthSessions => Set<AuthSession>();
}

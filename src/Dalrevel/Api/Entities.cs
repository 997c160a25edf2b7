namespace Dalrevel.Api;

/// <summary>
/// A piece of equipment. Delete only clears IsActive.
/// </summary>
public class Asset
{
    public int Id { get; set; }
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// How a schedule's next due date moves on. OperatingHours schedules cannot be completed yet.
/// </summary>
public enum FrequencyType { Daily, Weekly, Monthly, Annually, CustomDays, OperatingHours }

/// <summary>
/// Recurring maintenance for one asset, with its checklist.
/// </summary>
public class MaintenanceSchedule
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public Asset? Asset { get; set; }
    public string Name { get; set; } = "";
    public FrequencyType FrequencyType { get; set; }
    public int FrequencyValue { get; set; }
    public DateOnly NextDueDate { get; set; }
    public bool IsActive { get; set; } = true;
    public List<MaintenanceChecklistItem> ChecklistItems { get; set; } = [];
}

/// <summary>
/// One line of a schedule's checklist.
/// </summary>
public class MaintenanceChecklistItem
{
    public int Id { get; set; }
    public int MaintenanceScheduleId { get; set; }
    public string Text { get; set; } = "";
    public int SortOrder { get; set; }
}

/// <summary>
/// A completed maintenance, with the checklist outcomes kept as JSON.
/// </summary>
public class MaintenanceRecord
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public Asset Asset { get; set; } = null!;
    public int MaintenanceScheduleId { get; set; }
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
    public string CompletedBy { get; set; } = "";
    public string Notes { get; set; } = "";
    public int TimeSpentMinutes { get; set; }
    public string ChecklistSnapshotJson { get; set; } = "[]";
}

/// <summary>
/// How serious a fault is. High and Critical faults show on the dashboard.
/// </summary>
public enum FaultSeverity { Low, Medium, High, Critical }

/// <summary>
/// A fault counts as open until it is Resolved.
/// </summary>
public enum FaultStatus { Open, Resolved }

/// <summary>
/// A fault reported against an asset.
/// </summary>
public class Fault
{
    public int Id { get; set; }
    public int AssetId { get; set; }
    public Asset? Asset { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public FaultSeverity Severity { get; set; }
    public FaultStatus Status { get; set; }
    public DateTime ReportedAt { get; set; } = DateTime.UtcNow;
    public string ReportedBy { get; set; } = "";
    public string AssignedTo { get; set; } = "";
    public DateTime? ResolvedAt { get; set; }
    public string ResolutionNotes { get; set; } = "";
}

/// <summary>
/// Technician is the default; only admins manage users, equipment, schedules, network and licence.
/// </summary>
public enum UserRole { Technician, Admin }

/// <summary>
/// A person who signs in with a PIN. Only the PIN's salted hash is stored.
/// </summary>
public class AppUser
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public UserRole Role { get; set; }
    public bool IsActive { get; set; } = true;
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";
}

/// <summary>
/// A signed-in session. Only the hash of the bearer token is stored.
/// </summary>
public class AuthSession
{
    public int Id { get; set; }
    public int AppUserId { get; set; }
    public string TokenHash { get; set; } = "";
}

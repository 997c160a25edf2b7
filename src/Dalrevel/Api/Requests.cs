using Dalrevel.Api.Services;

namespace Dalrevel.Api;

/// <summary>
/// Request body for turning network access on or off.
/// </summary>
public record NetworkAccessRequest(bool Enabled);
/// <summary>
/// ChecklistResults is optional and defaults to null when omitted.
/// </summary>
public record CompleteMaintenanceRequest(
    string Notes,
    int TimeSpentMinutes,
    List<int> CheckedChecklistItemIds,
    List<ChecklistResult>? ChecklistResults = null);
/// <summary>
/// Request body for creating the first admin while no users exist.
/// </summary>
public record BootstrapAdminRequest(string Name, string Pin);
/// <summary>
/// Request body for signing in with a PIN.
/// </summary>
public record LoginRequest(string Pin);
/// <summary>
/// Request body for adding a user.
/// </summary>
public record CreateUserRequest(string Name, string Pin, UserRole Role);
/// <summary>
/// Pin is optional and keeps the current PIN when omitted or blank.
/// </summary>
public record UpdateUserRequest(string Name, UserRole Role, bool IsActive, string? Pin = null);
/// <summary>
/// Request body for activating or deactivating a licence key.
/// </summary>
public record ActivateLocalLicenseRequest(string LicenseKey);

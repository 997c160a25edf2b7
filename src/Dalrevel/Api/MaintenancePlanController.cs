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

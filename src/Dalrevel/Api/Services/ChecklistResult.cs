namespace Dalrevel.Api.Services;

/// <summary>
/// The outcome submitted for one checklist item: Passed, ProblemFound or UnableToCheck. Reason and
/// Severity apply when the item did not pass.
/// </summary>
public record ChecklistResult(int ChecklistItemId, string Outcome, string? Reason, FaultSeverity Severity);
/// <summary>
/// One checklist item as it stood when maintenance was completed, kept in the record's JSON.
/// </summary>
public record ChecklistSnapshotItem(int ChecklistItemId, string Text, bool IsChecked, string Outcome, string? Reason);

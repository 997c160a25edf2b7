/*
 * Prepares the database at start-up. EnsureCreatedAsync builds the schema when none exists, and
 * demo rows are added only when seeding is requested and the asset table is empty, so restarting
 * with seeding on never adds a second copy.
 */
using Microsoft.EntityFrameworkCore;

namespace Dalrevel.Api;

/// <summary>
/// Creates the database at start and, when asked, adds demo equipment to an empty one.
/// </summary>
public static class SeedData
{
    public static async Task Initialise(DalrevelDbContext db, bool seedDemoData)
    {
        await db.Database.EnsureCreatedAsync();
        // Any asset row counts, inactive ones included, since this query has no IsActive filter.
        if (!seedDemoData || await db.Assets.AnyAsync()) return;
        // Due dates are offsets from the local date: DueInDays 0 is due today, -3 is three days
        // overdue and 5 is due in five days.
        var today = DateOnly.FromDateTime(DateTime.Today);
        (string Name, string Schedule, FrequencyType Type, int DueInDays, string[] Checklist)[] demo =
        [
            ("Air compressor", "Weekly compressor check", FrequencyType.Weekly, 0, ["Drain the tank", "Check the belt tension", "Listen for air leaks"]),
            ("Forklift", "Monthly forklift service", FrequencyType.Monthly, -3, ["Check tyres", "Test the horn and lights", "Check hydraulic oil level"]),
            ("Fire extinguishers", "Annual extinguisher inspection", FrequencyType.Annually, 5, ["Check the pressure gauge", "Check the seal and pin"])
        ];
        var now = DateTime.UtcNow;
        foreach (var (item, index) in demo.Select((item, index) => (item, index)))
        {
            // The 000 format pads the one-based index: index 0 gives EQ-001 and index 2 gives
            // EQ-003.
            var asset = new Asset { AssetNumber = $"EQ-{index + 1:000}", Name = item.Name, CreatedAt = now, UpdatedAt = now };
            // Only the schedule is added. EF Core also inserts the asset and checklist items
            // reachable from it, and sets their keys, in the single SaveChangesAsync below.
            db.Add(new MaintenanceSchedule
            {
                Asset = asset, Name = item.Schedule, FrequencyType = item.Type, FrequencyValue = 1, NextDueDate = today.AddDays(item.DueInDays),
                ChecklistItems = item.Checklist.Select((text, order) => new MaintenanceChecklistItem { Text = text, SortOrder = order }).ToList()
            });
        }
        await db.SaveChangesAsync();
    }
}

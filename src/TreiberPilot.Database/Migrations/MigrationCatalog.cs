namespace TreiberPilot.Database.Migrations;

/// <summary>
/// All known schema migrations, in apply order.
/// Adding a table is a new migration appended here — never an edit of an earlier one.
/// </summary>
public static class MigrationCatalog
{
    /// <summary>
    /// Each entry's Version is one more than the entry before it, starting at 1. A new migration
    /// goes at the end with the next number.
    /// </summary>
    public static IReadOnlyList<IMigration> All { get; } =
    [
        new Migration0001InitialSchema(),
        new Migration0002DeviceDetails(),
        new Migration0003DriverInventory(),
        new Migration0004ScanHistory(),
        new Migration0005DriverCatalog(),
        new Migration0006Downloads(),
        new Migration0007InstallationHistory(),
        new Migration0008DriverBackups(),
        new Migration0009Watchlist(),
    ];
}

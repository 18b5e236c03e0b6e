/*
 * Moves the schema to version 2 in one batch inside the caller's transaction. It adds four
 * device-detail columns to devices and an index on device_class. A unique index then allows at
 * most one installed_drivers row per device_id.
 */
using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// Device details. <c>hardware_ids_json</c> holds the full hardware-ID list.
/// <c>ux_installed_drivers_device_id</c> makes <c>device_id</c> the enforceable
/// one-record-per-device key for installed drivers.
/// </summary>
public sealed class Migration0002DeviceDetails : IMigration
{
    public int Version => 2;

    public string Name => "DeviceDetails";

    /// <summary>
    /// Building the unique index fails if installed_drivers already holds two rows for the same
    /// device.
    /// </summary>
    private const string Sql = """
        ALTER TABLE devices ADD COLUMN hardware_ids_json TEXT NOT NULL DEFAULT '[]';
        ALTER TABLE devices ADD COLUMN class_guid        TEXT NULL;
        ALTER TABLE devices ADD COLUMN service           TEXT NULL;
        ALTER TABLE devices ADD COLUMN location_info     TEXT NULL;
        CREATE INDEX ix_devices_device_class ON devices (device_class);
        CREATE UNIQUE INDEX ux_installed_drivers_device_id ON installed_drivers (device_id);
        """;

    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Sql;
        command.ExecuteNonQuery();
    }
}

/*
 * Creates the first version of the database: twelve tables for detected devices, their installed
 * drivers, a catalog of driver candidates, backups, three history logs, notifications, settings,
 * scheduled tasks, downloads and diagnostic reports, plus indexes on their usual lookup columns.
 * The whole schema is one SQL batch that Up runs inside the transaction the caller supplies. If
 * any statement fails and that transaction is rolled back, none of the tables remain.
 */
using Microsoft.Data.Sqlite;

namespace TreiberPilot.Database.Migrations;

/// <summary>
/// The core schema: devices, installed drivers, the driver catalog, driver backups,
/// scan/update/device history, notifications, settings, scheduled tasks, downloads and
/// diagnostic reports. Every later migration is append-only.
/// </summary>
public sealed class Migration0001InitialSchema : IMigration
{
    /// <summary>
    /// Version 1 matches the first position in MigrationCatalog.All. Later migrations alter these
    /// tables, so this one has to run before them.
    /// </summary>
    public int Version => 1;

    /// <summary>
    /// This is only a label for the step; the schema itself is defined solely by Sql below.
    /// </summary>
    public string Name => "InitialSchema";

    /// <summary>
    /// devices.device_instance_id is the UNIQUE natural key, while child rows point at the integer
    /// id. installed_drivers rows go with their device (CASCADE). Backup, update and device history
    /// rows stay when their device is deleted: device_id becomes NULL and their own
    /// device_instance_id copy remains. Downloads likewise outlive their catalog row. SQLite
    /// applies these clauses only while foreign-key enforcement is on for the connection. settings
    /// allows one row per key, and scheduled_tasks one row per task type. Flags are limited by
    /// CHECK to 0 or 1.
    /// </summary>
    private const string Sql = """
        CREATE TABLE devices (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            device_name         TEXT    NOT NULL,
            manufacturer        TEXT    NULL,
            hardware_id         TEXT    NULL,
            compatible_ids_json TEXT    NOT NULL DEFAULT '[]',
            device_class        TEXT    NULL,
            device_instance_id  TEXT    NOT NULL UNIQUE,
            status              TEXT    NOT NULL,
            error_code          INTEGER NULL,
            last_detected       TEXT    NOT NULL
        );
        CREATE INDEX ix_devices_hardware_id ON devices (hardware_id);
        CREATE INDEX ix_devices_status ON devices (status);

        CREATE TABLE installed_drivers (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id        INTEGER NOT NULL REFERENCES devices (id) ON DELETE CASCADE,
            provider         TEXT    NULL,
            version          TEXT    NULL,
            driver_date      TEXT    NULL,
            inf_name         TEXT    NULL,
            signature_status TEXT    NOT NULL,
            install_date     TEXT    NULL
        );
        CREATE INDEX ix_installed_drivers_device_id ON installed_drivers (device_id);
        CREATE INDEX ix_installed_drivers_inf_name ON installed_drivers (inf_name);

        CREATE TABLE driver_catalog (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            manufacturer    TEXT NOT NULL,
            model           TEXT NULL,
            hardware_id     TEXT NOT NULL,
            compatible_id   TEXT NULL,
            version         TEXT NOT NULL,
            release_date    TEXT NULL,
            source_name     TEXT NOT NULL,
            source_url      TEXT NULL,
            download_url    TEXT NULL,
            os              TEXT NULL,
            architecture    TEXT NULL,
            sha256          TEXT NULL,
            approval_status TEXT NOT NULL DEFAULT 'Pending',
            retrieved_at    TEXT NOT NULL
        );
        CREATE INDEX ix_driver_catalog_hardware_id ON driver_catalog (hardware_id);
        CREATE INDEX ix_driver_catalog_compatible_id ON driver_catalog (compatible_id);
        CREATE INDEX ix_driver_catalog_approval_status ON driver_catalog (approval_status);

        CREATE TABLE driver_backups (
            id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id           INTEGER NULL REFERENCES devices (id) ON DELETE SET NULL,
            device_instance_id  TEXT    NULL,
            backup_path         TEXT    NOT NULL,
            driver_version      TEXT    NULL,
            backup_date         TEXT    NOT NULL,
            backup_type         TEXT    NOT NULL,
            sha256              TEXT    NULL,
            verification_status TEXT    NOT NULL
        );
        CREATE INDEX ix_driver_backups_device_id ON driver_backups (device_id);
        CREATE INDEX ix_driver_backups_backup_date ON driver_backups (backup_date);

        CREATE TABLE scan_history (
            id              INTEGER PRIMARY KEY AUTOINCREMENT,
            scan_date       TEXT    NOT NULL,
            devices_scanned INTEGER NOT NULL DEFAULT 0,
            updates_found   INTEGER NOT NULL DEFAULT 0,
            errors_found    INTEGER NOT NULL DEFAULT 0,
            duration_ms     INTEGER NOT NULL DEFAULT 0,
            status          TEXT    NOT NULL
        );
        CREATE INDEX ix_scan_history_scan_date ON scan_history (scan_date);

        CREATE TABLE update_history (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id          INTEGER NULL REFERENCES devices (id) ON DELETE SET NULL,
            device_instance_id TEXT    NULL,
            old_version        TEXT    NULL,
            new_version        TEXT    NULL,
            update_date        TEXT    NOT NULL,
            result             TEXT    NOT NULL,
            log_path           TEXT    NULL
        );
        CREATE INDEX ix_update_history_device_id ON update_history (device_id);
        CREATE INDEX ix_update_history_update_date ON update_history (update_date);

        CREATE TABLE device_history (
            id                 INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id          INTEGER NULL REFERENCES devices (id) ON DELETE SET NULL,
            device_instance_id TEXT    NULL,
            event_type         TEXT    NOT NULL,
            description        TEXT    NOT NULL,
            event_date         TEXT    NOT NULL
        );
        CREATE INDEX ix_device_history_device_id ON device_history (device_id);
        CREATE INDEX ix_device_history_event_date ON device_history (event_date);

        CREATE TABLE notifications (
            id                INTEGER PRIMARY KEY AUTOINCREMENT,
            notification_type TEXT    NOT NULL,
            title             TEXT    NOT NULL,
            message           TEXT    NOT NULL,
            created_at        TEXT    NOT NULL,
            read_status       INTEGER NOT NULL DEFAULT 0 CHECK (read_status IN (0, 1))
        );
        CREATE INDEX ix_notifications_read_status ON notifications (read_status);

        CREATE TABLE settings (
            id            INTEGER PRIMARY KEY AUTOINCREMENT,
            setting_key   TEXT NOT NULL UNIQUE,
            setting_value TEXT NULL,
            updated_at    TEXT NOT NULL
        );

        CREATE TABLE scheduled_tasks (
            id        INTEGER PRIMARY KEY AUTOINCREMENT,
            task_type TEXT    NOT NULL UNIQUE,
            interval  TEXT    NOT NULL,
            enabled   INTEGER NOT NULL DEFAULT 0 CHECK (enabled IN (0, 1)),
            last_run  TEXT    NULL,
            next_run  TEXT    NULL
        );

        CREATE TABLE downloads (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            candidate_id     INTEGER NULL REFERENCES driver_catalog (id) ON DELETE SET NULL,
            source_url       TEXT    NULL,
            package_path     TEXT    NULL,
            status           TEXT    NOT NULL,
            downloaded_bytes INTEGER NOT NULL DEFAULT 0,
            total_bytes      INTEGER NULL,
            sha256           TEXT    NULL,
            created_at       TEXT    NOT NULL,
            updated_at       TEXT    NOT NULL,
            completed_at     TEXT    NULL
        );
        CREATE INDEX ix_downloads_candidate_id ON downloads (candidate_id);
        CREATE INDEX ix_downloads_status ON downloads (status);

        CREATE TABLE diagnostic_reports (
            id          INTEGER PRIMARY KEY AUTOINCREMENT,
            report_type TEXT NOT NULL,
            report_path TEXT NOT NULL,
            created_at  TEXT NOT NULL,
            status      TEXT NOT NULL
        );
        CREATE INDEX ix_diagnostic_reports_created_at ON diagnostic_reports (created_at);
        """;

    /// <summary>
    /// Runs the whole Sql batch as a single command. Microsoft.Data.Sqlite executes each
    /// semicolon-separated statement in turn. A failing statement throws, and the statements
    /// already run are left to the caller's transaction.
    /// </summary>
    public void Up(SqliteConnection connection, SqliteTransaction transaction)
    {
        // The command is disposed when Up returns, whether the batch succeeded or threw.
        using var command = connection.CreateCommand();
        // The command must be enlisted in the caller's transaction. Microsoft.Data.Sqlite rejects
        // a command without it while the connection has an open transaction.
        command.Transaction = transaction;
        command.CommandText = Sql;
        // Success is simply the absence of an exception. CREATE TABLE fails when the table already
        // exists, so this batch cannot run twice on one database.
        command.ExecuteNonQuery();
    }
}

// The application settings the Settings page edits, persisted as individual key-value pairs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TreiberPilot.Core.Enums;
using TreiberPilot.Core.Exceptions;
using TreiberPilot.Core.Interfaces;
using TreiberPilot.Core.Models;
using TreiberPilot.Core.Validation;

namespace TreiberPilot.Core.Services
{
    /// <summary>Reads and writes <see cref="AppSettings"/> via the local store.</summary>
    public sealed class SettingsService : ISettingsService
    {
        // Keys in the app_settings table. Kept here so there is exactly one place that knows the keys.
        public static class Keys
        {
            public const string ScanSchedule = "scan.schedule";
            public const string WatchlistInterval = "watchlist.interval";
            public const string NotificationsEnabled = "notifications.enabled";
            public const string BackupBeforeInstall = "backup.beforeInstall";
            /// <summary>
            /// SaveAsync stores null under this key when no directory is set. LoadAsync treats an
            /// absent or blank value as no custom directory.
            /// </summary>
            public const string CustomBackupDirectory = "backup.customDirectory";
            public const string AllowOnlineDriverSearch = "privacy.allowOnlineDriverSearch";
            public const string CheckForSoftwareUpdates = "privacy.checkForSoftwareUpdates";
            public const string DetailedLogging = "logging.detailed";
        }

        private readonly ISettingsRepository _repository;
        private readonly ILogger<SettingsService> _logger;

        public SettingsService(ISettingsRepository repository, ILogger<SettingsService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Raised only at the end of a successful SaveAsync, never by LoadAsync or after a
        /// validation failure. Because SaveAsync awaits with ConfigureAwait(false), handlers may
        /// run on a thread-pool thread.
        /// </summary>
        public event EventHandler<AppSettings>? SettingsChanged;

        /// <summary>
        /// Never fails on bad stored data. Every missing key falls back to its AppSettings.Default
        /// value, and so does every unparsable one after a logged warning. For example, a stored
        /// "yes" for notifications.enabled yields the default.
        /// </summary>
        public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken)
        {
            IReadOnlyDictionary<string, string> stored =
                await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);

            AppSettings defaults = AppSettings.Default;

            // A stored folder is checked again on load. An invalid folder is dropped with a
            // warning, so loading still succeeds and the default backup location applies.
            string? backupDirectory = Read(stored, Keys.CustomBackupDirectory);
            if (backupDirectory is not null && !PathValidator.IsValidDataDirectory(backupDirectory, out string? pathError))
            {
                _logger.LogWarning("Gespeicherter Backup-Ordner ist ungültig und wird ignoriert: {Error}", pathError);
                backupDirectory = null;
            }

            return new AppSettings
            {
                ScanSchedule = ReadEnum(stored, Keys.ScanSchedule, defaults.ScanSchedule),
                WatchlistInterval = ReadEnum(stored, Keys.WatchlistInterval, defaults.WatchlistInterval),
                NotificationsEnabled = ReadBool(stored, Keys.NotificationsEnabled, defaults.NotificationsEnabled),
                BackupBeforeInstall = ReadBool(stored, Keys.BackupBeforeInstall, defaults.BackupBeforeInstall),
                CustomBackupDirectory = string.IsNullOrWhiteSpace(backupDirectory) ? null : backupDirectory,
                AllowOnlineDriverSearch = ReadBool(stored, Keys.AllowOnlineDriverSearch, defaults.AllowOnlineDriverSearch),
                CheckForSoftwareUpdates = ReadBool(stored, Keys.CheckForSoftwareUpdates, defaults.CheckForSoftwareUpdates),
                DetailedLogging = ReadBool(stored, Keys.DetailedLogging, defaults.DetailedLogging),
            };
        }

        /// <summary>
        /// Validation runs before anything is written, so invalid settings throw
        /// SettingsValidationException listing every problem and the repository is never called.
        /// </summary>
        public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(settings);

            IReadOnlyList<string> problems = Validate(settings);
            if (problems.Count > 0)
            {
                throw new SettingsValidationException(problems);
            }

            // Enums are stored as their names via ToString, which ReadEnum reads back; booleans go
            // through Format. Validate has already rejected undefined enum values, so ToString
            // always yields a name here. The directory is trimmed exactly as Validate trimmed it.
            var entries = new Dictionary<string, string?>
            {
                [Keys.ScanSchedule] = settings.ScanSchedule.ToString(),
                [Keys.WatchlistInterval] = settings.WatchlistInterval.ToString(),
                [Keys.NotificationsEnabled] = Format(settings.NotificationsEnabled),
                [Keys.BackupBeforeInstall] = Format(settings.BackupBeforeInstall),
                [Keys.CustomBackupDirectory] = string.IsNullOrWhiteSpace(settings.CustomBackupDirectory)
                    ? null
                    : settings.CustomBackupDirectory!.Trim(),
                [Keys.AllowOnlineDriverSearch] = Format(settings.AllowOnlineDriverSearch),
                [Keys.CheckForSoftwareUpdates] = Format(settings.CheckForSoftwareUpdates),
                [Keys.DetailedLogging] = Format(settings.DetailedLogging),
            };

            await _repository.SetManyAsync(entries, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Einstellungen gespeichert.");
            // Handlers receive the caller's object, not the stored form, so a directory with
            // surrounding spaces still carries them here.
            SettingsChanged?.Invoke(this, settings);
        }

        /// <summary>All problems at once, so the page can show every offending field and not just the first.</summary>
        public static IReadOnlyList<string> Validate(AppSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var problems = new List<string>();

            // Catches values cast from integers outside the enum, for example a schedule set to
            // 99.
            if (!Enum.IsDefined(settings.ScanSchedule))
            {
                problems.Add("Unbekanntes Scanintervall.");
            }

            if (!Enum.IsDefined(settings.WatchlistInterval))
            {
                problems.Add("Unbekanntes Prüfintervall der Watchlist.");
            }

            // A null or whitespace-only directory means none was chosen and is not checked. Any
            // other value is trimmed first, matching what SaveAsync stores.
            if (!string.IsNullOrWhiteSpace(settings.CustomBackupDirectory)
                && !PathValidator.IsValidDataDirectory(settings.CustomBackupDirectory!.Trim(), out string? pathError))
            {
                problems.Add($"Backup-Ordner: {pathError}");
            }

            return problems;
        }

        // "true"/"false", independent of culture.
        private static string Format(bool value) => value ? "true" : "false";

        /// <summary>
        /// An absent key yields null, which callers treat as "use the fallback".
        /// </summary>
        private static string? Read(IReadOnlyDictionary<string, string> values, string key)
            => values.TryGetValue(key, out string? value) ? value : null;

        private bool ReadBool(IReadOnlyDictionary<string, string> values, string key, bool fallback)
        {
            string? raw = Read(values, key);
            if (raw is null)
            {
                return fallback;
            }

            // bool.TryParse accepts "true" and "false" in any letter case. "1" or "yes" fall
            // through to the warning.
            if (bool.TryParse(raw, out bool parsed))
            {
                return parsed;
            }

            _logger.LogWarning("Ungültiger Wert für Einstellung {Key}; Standardwert wird verwendet.", key);
            return fallback;
        }

        // Accepts only a defined enum name ("Monthly"); numeric values and anything else fall back rather than throwing.
        private TEnum ReadEnum<TEnum>(IReadOnlyDictionary<string, string> values, string key, TEnum fallback)
            where TEnum : struct, Enum
        {
            string? raw = Read(values, key);
            if (raw is null)
            {
                return fallback;
            }

            // The integer test is needed because Enum.TryParse also succeeds on numeric strings,
            // even ones that name no member. Enum.IsDefined then drops comma-joined names whose
            // combined value is not itself a member.
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                && Enum.TryParse(raw, ignoreCase: true, out TEnum parsed)
                && Enum.IsDefined(parsed))
            {
                return parsed;
            }

            _logger.LogWarning("Ungültiger Wert für Einstellung {Key}; Standardwert wird verwendet.", key);
            return fallback;
        }
    }
}

using System;
using System.Globalization;
using System.Text.RegularExpressions;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Table backups are recognised by their name alone: the source table name, "_bak_" and the
    /// backup time, in the source table's schema. For example dbo.Orders backed up on 5 March 2020
    /// at 14:07:09 is dbo.Orders_bak_20200305_140709.
    /// </summary>
    public class TableBackupInfo
    {
        private const string TimeFormat = "yyyyMMdd_HHmmss";
        private static readonly Regex BackupName = new Regex(@"^(.+)_bak_(\d{8}_\d{6})$");

        /// <summary>
        /// The table the backup was taken from.
        /// </summary>
        public NameWithSchema Table { get; private set; }

        public DateTime BackupTime { get; private set; }

        public static NameWithSchema CreateBackupName(NameWithSchema table, DateTime backupTime)
        {
            return new NameWithSchema(table.Schema, table.Name + "_bak_" + backupTime.ToString(TimeFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Null when the name is not a backup name.
        /// </summary>
        public static TableBackupInfo TryParse(NameWithSchema name)
        {
            if (name == null || name.Name == null)
                return null;
            var match = BackupName.Match(name.Name);
            DateTime time;
            if (!match.Success || !DateTime.TryParseExact(match.Groups[2].Value, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return null;
            return new TableBackupInfo
            {
                Table = new NameWithSchema(name.Schema, match.Groups[1].Value),
                BackupTime = time,
            };
        }

        /// <summary>
        /// A backup is listed under its source table ("Table backups") instead of the table list,
        /// but only while that node is shown (the table_backup feature) and the source table still
        /// exists; otherwise it stays in the list so it can still be reached.
        /// </summary>
        public static bool HideFromTableList(TableInfo table)
        {
            if (!Licensing.HasFeature(Features.TableBackup))
                return false;
            var backup = TryParse(table.FullName);
            return backup != null && table.OwnerDatabase != null && table.OwnerDatabase.FindTable(backup.Table) != null;
        }
    }
}

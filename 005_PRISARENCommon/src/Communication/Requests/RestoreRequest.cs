/*
 * Carries the backup file and the directories for a restore, whether it targets the current
 * database, and whether ordinary and transaction logs are restored.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class RestoreRequest : RequestBase
    {
        public string BackupFileName { get; set; }
        public string RestoreDirectory { get; set; }
        public string BackupDirectory { get; set; }
        public bool CurrentDatabase { get; set; }
        public bool RestoreLogs { get; set; }
        public bool RestoreTransactionLogs { get; set; }
    }
}

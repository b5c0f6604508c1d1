/*
 * Carries the backup directory and file name for a backup request.
 */
namespace PRISAREN.Common.Communication.Requests
{
    public class BackupRequest : RequestBase
    {
        public string BackupDirectory { get; set; }
        public string BackupFileName { get; set; }
    }
}

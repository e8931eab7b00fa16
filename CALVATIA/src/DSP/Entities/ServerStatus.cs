/*
 * Groups a server's id with its license, main folder, backup folder and database status objects.
 */
namespace CALVATIA.DSP.Entities
{
    public class ServerStatus
    {
        public string ServerId { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        public FolderStatus MainFolderStatus { get; set; }

        public FolderStatus[] BackupFolderStatuses { get; set; }

        public DatabaseStatus DatabaseStatus { get; set; }

        public ServerStatus()
        { }
    }
}

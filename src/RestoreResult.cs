/*
 * Plain public fields with no behaviour; each starts null or zero.
 */
namespace ElteVel
{
    public class RestoreResult
    {
        public string BackupFolder;
        public string Address;
        public string FolderName;
        public string Summary;
        public int Areas, Combined, FilesInstalled;
        public long Tiles;
    }
}

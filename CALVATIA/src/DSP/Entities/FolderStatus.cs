/*
 * Reports a folder path with its capacity, used amount and whether it exists.
 */
namespace CALVATIA.DSP.Entities
{
    public class FolderStatus
    {
        public FolderStatus() { }
        public FolderStatus(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
        public long Capacity { get; set; }
        public long Used { get; set; }
        public bool Exists { get; set; }
    }
}

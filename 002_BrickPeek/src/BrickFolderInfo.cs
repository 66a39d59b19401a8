namespace BrickPeek
{
    /// <summary>
    /// A folder on the brick, with its listing once it has been loaded
    /// </summary>
    public class BrickFolderInfo
    {
        public string FullPath { get; set; }

        public string[] List { get; set; }
    }
}

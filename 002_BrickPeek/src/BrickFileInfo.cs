namespace BrickPeek
{
    /// <summary>
    /// A file on the brick, as a row of the file pane holds it
    /// </summary>
    public class BrickFileInfo
    {
        public string Name { get; set; }

        public string FullPath { get; set; }

        public int Size { get; set; }

        public string MD5Sum { get; set; }
    }
}

namespace FileAssociations
{
    /// <summary>
    /// One extension to associate with the player, as MainWindow builds it from an icon file.
    /// </summary>
    public class FileAssociationItem
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string PerceivedType { get; set; }
        public string IconFilePath { get; set; }
        public string ActionKey { get; set; }
        public string ApplicationFilePath { get; set; }
    }
}

namespace SOLLATRA.TslTool
{
    /// <summary>
    /// Where outdated CRLs are removed from
    /// </summary>
    public enum RemoveFromType
    {
        Folder = 1,
        Store = 2,
        /// <summary>
        /// FolderAndStore's value 3 equals Folder | Store (1 | 2).
        /// </summary>
        FolderAndStore = 3
    }
}

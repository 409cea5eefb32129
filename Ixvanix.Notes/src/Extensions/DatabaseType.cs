namespace Ixvanix.Notes.Extensions
{
    /// <summary>
    /// Database names for IStorageService.GetDatabase; notes live in the "main" database, where
    /// the NoteItem id is configured at startup.
    /// </summary>
    public static class DatabaseType
    {
        public const string NotesData = "main";
    }
}

/*
 * Choices for ordering notes: by creation date or by last modification date.
 */
namespace Ixvanix.Models.Settings
{
    public enum NotesSortBy
    {
        CreationDate,
        LastModificationDate
    }
}

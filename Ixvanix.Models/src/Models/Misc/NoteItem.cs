/*
 * Serializable data holder for one note: identifier, name, created and updated times, content,
 * category, and flags for encryption and starring.
 */
using System;

namespace Ixvanix.Models.Models.Misc
{
    [Serializable]
    public class NoteItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public string Content { get; set; }
        public string Category { get; set; }
        public bool IsEncrypted { get; set; }
        public bool IsStarred { get; set; }
    }
}

/*
 * Note data shaped for export: unlike NoteItem it carries no Id or encryption flag, and it names
 * the star flag Starred.
 */
using System;

namespace Ixvanix.Models.Models
{
    public class NoteExportItem
    {
        #region Public properties

        public string Name { get; set; }
        public string Category { get; set; }
        public string Content { get; set; }
        public DateTime Created { get; set; }
        public DateTime Updated { get; set; }
        public bool Starred { get; set; }

        #endregion
    }
}

using Ixvanix.Models.Models.Misc;

namespace Ixvanix.Models.Models.Misc
{
    /// <summary>
    /// Pairs a note with how many times the search matched in it.
    /// </summary>
    public class NoteSearchResult
    {
        #region Public properties

        /// <summary>
        /// Gets or sets found note
        /// </summary>
        public NoteItem Note { get; set; }

        /// <summary>
        /// Gets or sets match count
        /// </summary>
        public int MatchCount { get; set; }

        #endregion
    }
}

using System;

namespace Ixvanix.Models.Models
{
    /// <summary>
    /// Possible errors when reading a file
    /// </summary>
    public enum BelratorFileError
    {
        /// <summary>
        /// The file signature did not match .snoqmrc
        /// </summary>
        NotABelratorFile,

        /// <summary>
        /// The file was damaged. For example, the Authentication Tag did not match the file's content
        /// </summary>
        Damaged,

        /// <summary>
        /// The file is newer that what the viewer can open
        /// </summary>
        NewerVersion,

        /// <summary>
        /// The file is encrypted but a password was not provided for decrypting it
        /// </summary>
        PasswordRequired,

        /// <summary>
        /// The file is encrypted but the password did not match
        /// </summary>
        WrongPassword,

        /// <summary>
        /// Notes content exceeds the allowed size limit
        /// </summary>
        TooLarge,
    }

    /// <summary>
    /// An exception produced by BelratorFile reader/writer
    /// </summary>
    public sealed class BelratorFileException : Exception
    {
        #region Public properties

        /// <summary>
        /// Gets an error type
        /// </summary>
        private readonly BelratorFileError error;

        /// <summary>
        /// Read-only. The kind is fixed when the exception is constructed.
        /// </summary>
        public BelratorFileError Error
        {
            get { return error; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The message embeds the enum name, for example "BelratorFile error: WrongPassword".
        /// </summary>
        public BelratorFileException(BelratorFileError error)
            : base("BelratorFile error: " + error.ToString())
        {
            this.error = error;
        }

        #endregion
    }
}

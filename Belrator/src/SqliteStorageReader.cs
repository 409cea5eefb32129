using System;
using Ixvanix.Common.Storage;

/// <summary>
///     Class SqliteStorageReader. This class implements the
///     <see cref="IRelationalDbStorageReader" />
///     <see cref="System.IDisposable" />
/// </summary>
/// <seealso cref="IRelationalDbStorageReader" />
/// <seealso cref="System.IDisposable" />
public sealed class SqliteStorageReader: IRelationalDbStorageReader, IDisposable {
    #region Fields

    /// <summary>
    ///     The SQLite reader
    /// </summary>
    private readonly System.Data.SQLite.SQLiteDataReader mReader;

    #endregion Fields

    #region Constructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="SqliteStorageReader" /> class.
    /// </summary>
    /// <param name="aReader">The SQLite data reader.</param>
    public SqliteStorageReader(System.Data.SQLite.SQLiteDataReader aReader) { mReader = aReader; }

    #endregion Constructors

    #region Methods

    /// <summary>
    ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose() { mReader.Close(); }

    /// <summary>
    ///     Reads the next record
    /// </summary>
    /// <returns>True if succeeded, false if not.</returns>
    public bool ReadNext() { return mReader.Read(); }

    /// <summary>
    ///     Gets a string field at specific index
    /// </summary>
    /// <param name="aCol">The column index</param>
    /// <returns>the string value.</returns>
    public string GetString(int aCol) { return mReader.GetString(aCol); }

    /// <summary>
    ///     Gets a int field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the int value.</returns>
    public int GetInt(int aCol) { return mReader.GetInt32(aCol); }

    /// <summary>
    ///     Gets a decimal field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the decimal value.</returns>
    public decimal GetDecimal(int aCol) { return mReader.GetDecimal(aCol); }

    /// <summary>
    ///     Gets a long field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the long value.</returns>
    public long GetLong(int aCol) { return mReader.GetInt64(aCol); }

    /// <summary>
    /// Gets a double field at specific index
    /// </summary>
    /// <param name="aCol">The column index.</param>
    /// <returns>the double value.</returns>
    public double GetDouble(int aCol) { return mReader.GetDouble(aCol); }

    #endregion Methods
}

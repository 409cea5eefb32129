/*
 * Moves notes between storage and a zip archive that holds a single JSON entry of NoteExportItem
 * records. Export gathers the stored notes and fetches their content through the encryption
 * service, then ExportItems serializes them as indented UTF-8 JSON into a zip, with a password if
 * one is given. Reading goes through ReadBelratorFile, which loads a file of at most 256 MB and
 * sends legacy zip archives to ReadLegacyZip and other data to BelratorFile.Read. Import and
 * ImportItems turn the items read back into new notes, adding each to storage before its content
 * is set and its triggers are sent.
 */
using Ixvanix.Common;
using Ixvanix.Common.Storage;
using Ixvanix.Models.Models;
using Ixvanix.Models.Models.Misc;
using Ixvanix.Notes.Extensions;
using Ixvanix.Notes.ImportExport;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Ixvanix.Notes.Services.Implementation
{
    public class NoteImportExportService : INoteImportExportService
    {
        #region dependencies

        private readonly INoteEncryptionService _noteEncryptionService;
        private readonly IStorageService _storageService;
        private readonly ITriggerService _triggerService;

        public NoteImportExportService(INoteEncryptionService noteEncryptionService, IStorageService storageService, ITriggerService triggerService)
        {
            _noteEncryptionService = noteEncryptionService;
            _storageService = storageService;
            _triggerService = triggerService;
        }

        #endregion

        /// <summary>
        /// A null noteIds exports every stored note; otherwise only notes whose Id is in the list
        /// are kept, and ids matching no note are ignored. Output follows storage order, and an
        /// empty selection still writes an archive whose JSON is an empty array.
        /// </summary>
        public async Task Export(string filePath, string password, IList<string> noteIds = null)
        {
            var notes = _storageService.GetNotes();
            // The total note count is only an upper bound on how many items get kept.
            var list = new List<NoteExportItem>(notes.Count);

            foreach (var note in notes)
            {
                if (noteIds != null && !noteIds.Contains(note.Id)) continue;

                var content = await _noteEncryptionService.GetContent(note.Id);

                list.Add(new NoteExportItem
                {
                    Name = note.Name,
                    Category = note.Category,
                    Content = content,
                    Created = note.Created,
                    Updated = note.Updated,
                    Starred = note.IsStarred
                });
            }

            await ExportItems(filePath, password, list);
        }

        public Task ExportItems(string filePath, string password, IList<NoteExportItem> items)
        {
            return Task.Run(() =>
            {
                // The output path is normalised by BelratorFile.ToZipPath, and File.Create overwrites
                // any existing file there.
                var zipPath = BelratorFile.ToZipPath(filePath);

                using (var outputStream = File.Create(zipPath))
                using (var zipStream = new ZipOutputStream(outputStream))
                {
                    // The password and compression level 3 are applied only for a non-empty
                    // password; otherwise the stream keeps the library's default level and no
                    // encryption.
                    if (!string.IsNullOrEmpty(password))
                    {
                        zipStream.SetLevel(3);
                        zipStream.Password = password;
                    }

                    // The entry name is the one ReadLegacyZip searches for when it reads a legacy
                    // archive.
                    zipStream.PutNextEntry(new ZipEntry(BelratorFile.JsonEntryName));

                    var json = JsonConvert.SerializeObject(items, Formatting.Indented);
                    var buffer = Encoding.UTF8.GetBytes(json);

                    zipStream.Write(buffer, 0, buffer.Length);
                    zipStream.CloseEntry();
                }
            });
        }

        /// <summary>
        /// Reads and parses the file without touching storage, so the caller can show the items
        /// before choosing what to import.
        /// </summary>
        public Task<List<NoteExportItem>> GetExportPreview(string filePath, string password)
        {
            return Task.Run(() =>
            {
                return ReadBelratorFile(filePath, password);
            });
        }

        /// <summary>
        /// A null noteNames imports everything. The filter matches on Name, so several items
        /// sharing a listed name are all imported. The return value is the number of notes created.
        /// </summary>
        public async Task<int> Import(string filePath, string password, IList<string> noteNames = null, string category = null)
        {
            // File reading, parsing and filtering run on the thread pool; the storage and trigger
            // calls in ImportItems run after this await.
            var items = await Task.Run(() =>
            {
                var all = ReadBelratorFile(filePath, password);
                return noteNames == null ? all : all.Where(x => noteNames.Contains(x.Name)).ToList();
            });

            var imported = await ImportItems(items, category);

            return imported.Count;
        }

        public async Task<List<NoteItem>> ImportItems(IList<NoteExportItem> items, string category = null)
        {
            var imported = new List<NoteItem>();

            // Null input is treated as an empty list, so the result is an empty list.
            foreach (var item in items ?? new List<NoteExportItem>())
            {
                // Each item gets a fresh Guid id, so importing the same file twice creates
                // duplicate notes instead of replacing the earlier ones.
                var note = new NoteItem
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = item.Name
                };

                // A non-null category argument overrides every item's own category.
                note.Category = category ?? item.Category;
                note.Created = item.Created;
                note.Updated = item.Updated;
                note.IsStarred = item.Starred;
                // The note goes into storage with empty content and marked unencrypted; the real
                // text is written afterwards through SetContent, and null content becomes an empty
                // string.
                note.Content = string.Empty;
                note.IsEncrypted = false;

                _storageService.AddNote(note);
                await _noteEncryptionService.SetContent(note.Id, item.Content ?? string.Empty);
                // The created trigger is sent after the content is set. Starred notes also get a
                // star-toggled trigger for true.
                await _triggerService.SendNoteCreated(note);

                if (note.IsStarred)
                {
                    await _triggerService.SendNoteStarToggled(note.Id, true);
                }

                imported.Add(note);
            }

            return imported;
        }

        /// <summary>
        /// Goes through ReadFile, so the 256 MB limit applies here too and a larger file throws
        /// TooLarge.
        /// </summary>
        public bool IsEncrypted(string filePath)
        {
            var data = ReadFile(filePath);

            if (BelratorFile.IsLegacyArchive(data))
                return IsLegacyEncrypted(data);

            return BelratorFile.IsEncrypted(data);
        }

        #region private 

        private static List<NoteExportItem> ReadBelratorFile(string filePath, string password)
        {
            var data = ReadFile(filePath);

            if (BelratorFile.IsLegacyArchive(data))
                return ReadLegacyZip(data, password);

            return BelratorFile.Read(data, password);
        }

        private static byte[] ReadFile(string filePath)
        {
            var fileInfo = new FileInfo(filePath);

            // 268435456 is 256 × 1024 × 1024. The size is checked before File.ReadAllBytes loads
            // the whole file into memory.
            if (fileInfo.Length > 268435456) // 256 MB
                throw new BelratorFileException(BelratorFileError.TooLarge);

            return File.ReadAllBytes(filePath);
        }

        private static List<NoteExportItem> ReadLegacyZip(byte[] data, string password)
        {
            // IsLegacyEncrypted opens the archive separately, so the data is parsed as a zip
            // twice.
            var encrypted = IsLegacyEncrypted(data);

            // Fail early with PasswordRequired rather than letting the zip library throw later,
            // which would be reported as WrongPassword.
            if (encrypted && string.IsNullOrEmpty(password))
                throw new BelratorFileException(BelratorFileError.PasswordRequired);

            try
            {
                using (var memoryStream = new MemoryStream(data))
                using (var zipFile = new ZipFile(memoryStream))
                {
                    if (encrypted)
                    {
                        zipFile.Password = password;
                    }

                    // Directory entries are skipped, and the first file entry whose name matches
                    // exactly is returned.
                    foreach (ZipEntry entry in zipFile)
                    {
                        if (!entry.IsFile || entry.Name != BelratorFile.JsonEntryName)
                            continue;

                        using (var entryStream = zipFile.GetInputStream(entry))
                        using (var reader = new StreamReader(entryStream, Encoding.UTF8))
                        {
                            // JSON text of null deserializes to null, which becomes an empty list.
                            return JsonConvert.DeserializeObject<List<NoteExportItem>>(reader.ReadToEnd()) ?? new List<NoteExportItem>();
                        }
                    }
                }
            }
            catch (ZipException)
            {
                // For an encrypted archive, every ZipException is reported as WrongPassword,
                // including one caused by damaged data.
                throw new BelratorFileException(encrypted ? BelratorFileError.WrongPassword : BelratorFileError.Damaged);
            }
            catch (JsonException)
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }

            // Reached only when the archive has no file entry named BelratorFile.JsonEntryName, so it
            // is treated as corrupt.
            throw new BelratorFileException(BelratorFileError.Damaged);
        }

        /// <summary>
        /// Returns true as soon as any file entry is encrypted. Directory entries are ignored, an
        /// archive with no encrypted file entries gives false, and an unreadable archive throws
        /// Damaged.
        /// </summary>
        private static bool IsLegacyEncrypted(byte[] data)
        {
            try
            {
                using (var memoryStream = new MemoryStream(data))
                using (var zipFile = new ZipFile(memoryStream))
                {
                    foreach (ZipEntry entry in zipFile)
                    {
                        if (entry.IsFile && entry.IsCrypted)
                            return true;
                    }
                }
            }
            catch (ZipException)
            {
                throw new BelratorFileException(BelratorFileError.Damaged);
            }

            return false;
        }

        #endregion
    }
}

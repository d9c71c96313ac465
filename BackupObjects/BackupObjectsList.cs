/*
 * Keeps backup records as rows in a storage table and their contents in blob storage, with one
 * blob container per backup named by its GUID string. Initialize must run first, since it fills
 * the static account, blob and table clients that every other member uses, and asks for the table
 * to be created. Save uploads the content blob and then inserts a table row. Load, LoadAll and
 * Delete query rows by partition key or by name, and GetBackupStream reads a backup's blob back
 * into memory. An instance is itself a list, which LoadAll fills with every row in the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Specialized;
using System.Data.Services.Client;
using System.Net;
using System.Diagnostics.Contracts;
using Microsoft.Samples.ServiceHosting.StorageClient;
using Microsoft.Samples.ServiceHosting.PersonalWebSite;
using System.IO;

namespace BackupObjects
{
    public class BackupObjectsList : List<BackupObject>
    {
        #region data members
        /// <summary>
        /// Table holding one row per backup; Initialize asks for it to be created.
        /// </summary>
        private static string _tableName = "backupsTable";
        private const int NumRetries = 3;
        /// <summary>
        /// Used for every table query here; the blob client gets its own policy in Initialize, with
        /// the same NumRetries and a 100 ms interval.
        /// </summary>
        private static readonly RetryPolicy _tableRetry = ProviderRetryPolicies.RetryN(NumRetries, TimeSpan.FromSeconds(1));
        private static TableStorage _tableStorage = null;
        private static BlobStorage _blobStorage = null;
        private static StorageAccountInfo _account = null;

        private static string _accountName;
        private static string _accountSharedKey;
        private static string _storageEndpoint;
        private static bool _usePathStyleUris;
        #endregion

        #region initialize static variables

        /// <summary>
        /// Must be called before any other member, because all of them dereference the static
        /// clients set here. Any failure is logged and rethrown wrapped in a general Exception.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                StorageAccountInfo bsCredentials = StorageAccountInfo.GetDefaultBlobStorageAccountFromConfiguration();
                _accountName = bsCredentials.AccountName;
                _accountSharedKey = bsCredentials.Base64Key;
                _storageEndpoint = bsCredentials.BaseUri.AbsolutePath;
                _usePathStyleUris = bsCredentials.UsePathStyleUris;

                // The table and blob clients come from separate configuration entries.
                _account = StorageAccountInfo.GetDefaultTableStorageAccountFromConfiguration();
                _blobStorage = BlobStorage.Create(bsCredentials);
                _blobStorage.RetryPolicy = RetryPolicies.RetryN(NumRetries, TimeSpan.FromMilliseconds(100));

                _tableStorage = TableStorage.Create(_account);
                _tableStorage.TryCreateTable(_tableName);
            }
            catch (Exception ex)
            {
                Log.Write(EventKind.Error, "Initialization of data service structures for backup storage failed!");
                throw new Exception("Could not create or find backup table / blob table  in the data service ", ex);
            }
        }
        private static TableStorageDataServiceContext CreateDataServiceContext()
        {
            return _tableStorage.GetDataServiceContext();
        }
        #endregion

        #region Load
        /// <summary>
        /// Finds the backup whose PartitionKey equals the GUID's string form; returns null when no
        /// row matches.
        /// </summary>
        internal BackupObject Load(Guid id)
        {
            return Load(item => item.PartitionKey == id.ToString(), id);
        }

        /// <summary>
        /// Loads the backup whose row matches; id names it in the log.
        /// </summary>
        private static BackupObject Load(Expression<Func<BackupObjectRow, bool>> match, object id)
        {
            TableStorageDataServiceContext serviceContext = BackupObjectsList.CreateDataServiceContext();

            var query = serviceContext.CreateQuery<BackupObjectRow>(_tableName)
                                                    .Where(match);
            var tableQuery = new TableStorageDataServiceQuery<BackupObjectRow>((DataServiceQuery<BackupObjectRow>)query, _tableRetry);
            var tableRows = tableQuery.ExecuteWithRetries();

            int count = 0;
            BackupObject backup = null;
            // With several matches each row overwrites backup, so the last row enumerated is
            // returned; with no match, backup stays null.
            foreach (var row in tableRows)
            {
                // The warning fires from the second matching row on.
                if (++count > 1)
                {
                    Log.Write(EventKind.Warning, "There are multiple backups with the same ID (ID={0}) in the backup table. backup ID should be unique.", id);
                }

                backup = new BackupObject(row);
            }

            return backup;

        }

        /// <summary>
        /// Looks up by the stored Name field; the name itself serves as the id shown in the
        /// duplicate warning.
        /// </summary>
        internal BackupObject Load(string Name)
        {
            return Load(item => item.Name == Name, Name);
        }

        #endregion

        #region Save

        /// <summary>
        /// Deletes the blob named by the row's ID from the container of the same name; the
        /// container itself is left in place. Storage errors are logged and rethrown wrapped.
        /// </summary>
        private static void RemoveContentFromBlobStorage(BackupObjectRow row)
        {
            BlobContainer container = _blobStorage.GetBlobContainer(row.ID);
            try
            {
                container.DeleteBlob(row.ID);
            }
            catch (StorageException e)
            {
                Log.Write(EventKind.Warning, "The deletion of content file for the backup (ID={0}) from the blob storage failed.", row.ID);
                throw new Exception("Failed to access blob storage ", e);
            }
        }

        /// <summary>
        /// Creates a private container named after the backup ID and writes Content to a single
        /// blob with that same name, which is where GetBackupStream and
        /// RemoveContentFromBlobStorage look for it.
        /// </summary>
        private static void AddContentToBlobStorage(BackupObjectRow newBor, byte[] Content)
        {
            // Only the row is checked here; a null Content makes the MemoryStream constructor
            // throw ArgumentNullException.
            Contract.Requires(newBor != null);

            BlobContainer container = _blobStorage.GetBlobContainer(newBor.ID);

            var metadata = new NameValueCollection();
            metadata.Add("Name", "backupcontainer");
            container.CreateContainer(metadata, ContainerAccessControl.Private);

            string blobID = newBor.ID;
            MemoryStream memoryStream = new MemoryStream(Content);

            BlobProperties bp = new BlobProperties(blobID);
            container.CreateBlob(bp, new BlobContents(memoryStream), true);
        }

        /// <summary>
        /// Copies the backup's fields into a new row built from its GUID string, uploads the
        /// contents, then inserts the row.
        /// </summary>
        internal void Save(BackupObject bo)
        {
            BackupObjectRow newBor = new BackupObjectRow(bo.ID.ToString());
            newBor.ID = bo.ID.ToString();
            newBor.Name = bo.Name;
            AddContentToBlobStorage(newBor, bo.Contents);
            newBor.Description = bo.Description;
            // Stored as the enum member name, for example "Private".
            newBor.Visibility = bo.Visibility.ToString();
            newBor.UploadBy = bo.UploadBy;
            newBor.UploadDate = bo.UploadDate;
            newBor.OriginalFileName = bo.OriginalFileName;

            try
            {
                AddContentToBlobStorage(newBor, bo.Contents); 
                TableStorageDataServiceContext serviceContext = BackupObjectsList.CreateDataServiceContext();
                serviceContext.AddObject(_tableName, newBor);
                serviceContext.SaveChanges();
            }
            catch (InvalidOperationException err)
            {
                HttpStatusCode errorCode;
                // A 409 Conflict means a row with this key already exists; the method returns
                // without error and the existing row is left unchanged.
                if (TableStorageHelpers.EvaluateException(err, out errorCode) && (errorCode == HttpStatusCode.Conflict))
                {
                    // if backup already exist, no matter.
                    return;
                }

                Log.Write(EventKind.Warning, "Could not add the backup (ID={0}) to the backup table.", bo.ID);
                throw new Exception("Failed to access the backup table ", err);

            }
        }
        #endregion
        #region LoadAll



        /// <summary>
        /// Appends every row in the table as a BackupObject; items already in the list are kept, so
        /// calling it twice lists each backup twice.
        /// </summary>
        internal void LoadAll()
        {

            TableStorageDataServiceContext serviceContext = BackupObjectsList.CreateDataServiceContext();

            var query = serviceContext.CreateQuery<BackupObjectRow>(_tableName);
            var tableQuery = new TableStorageDataServiceQuery<BackupObjectRow>(query, _tableRetry);
            var tableRows = tableQuery.ExecuteAllWithRetries();

            // A null or empty result leaves the list unchanged.
            if (tableRows != null)
            {
                if (tableRows.Count() > 0)
                {
                    BackupObject backup;
                    foreach (var row in tableRows)
                    {
                        backup = new BackupObject(row);
                        this.Add(backup);
                    }
                }
            }
        }

        #endregion

        #region Delete
        /// <summary>
        /// Removes the backup's blob and table row, but only when exactly one row has the GUID
        /// string as its partition key.
        /// </summary>
        internal void Delete(Guid id)
        {


            TableStorageDataServiceContext serviceContext = BackupObjectsList.CreateDataServiceContext();

            var query = serviceContext.CreateQuery<BackupObjectRow>(_tableName)
                .Where(item => item.PartitionKey == id.ToString());

            var tableQuery = new TableStorageDataServiceQuery<BackupObjectRow>((DataServiceQuery<BackupObjectRow>)query, _tableRetry);

            var tableRows = tableQuery.ExecuteWithRetries();

            int count = 0;
            BackupObjectRow tableRow = null;
            foreach (var row in tableRows)
            {
                // Deletion is abandoned from the second matching row on.
                if (++count > 1)
                {
                    Log.Write(EventKind.Warning, "There are multiple backups with the same ID (ID={0}) in the backup table. backup ID should be unique.", id );
                    return;
                }
                tableRow = row;
            }

            // Deletes only when exactly one row matched; none just logs a warning.
            if (count != 1)
            {
                Log.Write(EventKind.Warning, "not found backup id {0} in the backup table. .", id);
            }
            else
            {
                // The blob goes first; if its deletion throws, the table row stays and SaveChanges
                // is never reached.
                RemoveContentFromBlobStorage(tableRow);
                // DeleteObject needs an entity tracked by this context, which is why the row comes
                // from a query on the same serviceContext.
                serviceContext.DeleteObject(tableRow);
                serviceContext.SaveChanges();
            }
        }
        #endregion

        /// <summary>
        /// Downloads the whole blob into a MemoryStream and returns it; the caller is left to
        /// dispose the stream.
        /// </summary>
        internal Stream GetBackupStream(Guid id)
        {
            BlobContainer container = _blobStorage.GetBlobContainer(id.ToString());
            try
            {
                MemoryStream memoryStream = new MemoryStream();

                container.GetBlob(id.ToString(), new BlobContents(memoryStream), false);

                // Rewinds after the download so the caller reads from the first byte.
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream;
            }
            catch (StorageClientException e)
            {
                Log.Write(EventKind.Warning, "Could not retrieve the backup stream files for the backup (ID={0}) from the blob storage.", id);
                throw new Exception("Failed to access blob storage ", e);
            }
        }
    }
}

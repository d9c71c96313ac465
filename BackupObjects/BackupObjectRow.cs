using System;
using Microsoft.Samples.ServiceHosting.StorageClient;

namespace BackupObjects
{
    /// <summary>
    /// A backup's row in the backup table, keyed by the backup ID as its partition key.
    /// </summary>
    public class BackupObjectRow : TableStorageEntity
    {
        public BackupObjectRow()
        {
        }

        public BackupObjectRow(string partitionKey) : base(partitionKey, string.Empty)
        {
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Visibility { get; set; }
        public string UploadBy { get; set; }
        public DateTime UploadDate { get; set; }
        public string OriginalFileName { get; set; }
    }
}

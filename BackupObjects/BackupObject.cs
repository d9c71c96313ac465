using System;

namespace BackupObjects
{
    /// <summary>
    /// One backup: its table row's values, plus the content that is kept in blob storage.
    /// </summary>
    public class BackupObject
    {
        public BackupObject()
        {
        }

        /// <summary>
        /// Takes the values of a stored row; the content stays in blob storage.
        /// </summary>
        public BackupObject(BackupObjectRow row)
        {
            ID = new Guid(row.ID);
            Name = row.Name;
            Description = row.Description;
            Visibility = (VisibilityBackup)Enum.Parse(typeof(VisibilityBackup), row.Visibility);
            UploadBy = row.UploadBy;
            UploadDate = row.UploadDate;
            OriginalFileName = row.OriginalFileName;
        }

        public Guid ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public VisibilityBackup Visibility { get; set; }
        public string UploadBy { get; set; }
        public DateTime UploadDate { get; set; }
        public string OriginalFileName { get; set; }
        public byte[] Contents { get; set; }
    }
}

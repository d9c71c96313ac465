/*
 * Names the three visibility levels a backup records: by name, by GUID, or private.
 */
namespace BackupObjects
{
    public enum VisibilityBackup
    {
        AccesibleByName,
        AccesibleByGuid,
        Private
    }
}

/*
 * Holds a backup directory path, settable only within this assembly.
 */
namespace Gallato
{
    public sealed class SetupResult
    {
        public string BackupDirectory { get; internal set; }
    }
}

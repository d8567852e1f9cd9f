/*
 * Which recovery a save went through; None, numbered 0, is default.
 */
namespace DralaLin.Services.Storage;

public enum SaveRecovery
{
    None,
    Created,
    Migrated,
    RestoredBackup,
    Reset,
    NewerVersion,
}

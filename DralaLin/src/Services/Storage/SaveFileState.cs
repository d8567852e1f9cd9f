/*
 * What a save file was found to be; Valid is default.
 */
namespace DralaLin.Services.Storage;

public enum SaveFileState
{
    Valid,
    NotASave,
    NewerVersion,
    Edited,
    Damaged,
}

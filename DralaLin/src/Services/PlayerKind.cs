/*
 * Four kinds of player; New, numbered 0, is the default value.
 */
namespace DralaLin.Services;

public enum PlayerKind
{
    New,
    BackedUp,
    Offline,
    SignedOut,
}

/*
 * States of an online board; Idle, the first and zero, is default.
 */
namespace DralaLin.Services.Online;

public enum OnlineBoardState
{
    Idle,
    Loading,
    Ready,
    Offline,
    Closed,
    Failed,
}

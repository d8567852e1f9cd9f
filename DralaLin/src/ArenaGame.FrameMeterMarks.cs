/*
 * Declares ArenaGame's four frame-meter marks, from update start through drawing to presentation.
 */
using Game = Microsoft.Xna.Framework.Game;
namespace DralaLin;
public sealed partial class ArenaGame:Game
{
    enum MeterMark{UpdateBegins,DrawBegins,DrawEnds,Presented}
}

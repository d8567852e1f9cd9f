namespace DralaLin.Core;

/// <summary>The duel boss's attacks.</summary>
internal sealed class DuelScript : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

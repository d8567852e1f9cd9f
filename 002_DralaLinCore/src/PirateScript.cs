namespace DralaLin.Core;

/// <summary>The pirate boss's attacks.</summary>
internal sealed class PirateScript : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

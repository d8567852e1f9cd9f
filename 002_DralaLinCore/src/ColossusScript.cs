namespace DralaLin.Core;

/// <summary>The colossus boss's attacks.</summary>
internal sealed class ColossusScript : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

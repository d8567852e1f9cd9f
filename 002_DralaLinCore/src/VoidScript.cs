namespace DralaLin.Core;

/// <summary>The void boss's attacks.</summary>
internal sealed class VoidScript : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

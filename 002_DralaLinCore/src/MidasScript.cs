namespace DralaLin.Core;

/// <summary>The midas boss's attacks.</summary>
internal sealed class MidasScript : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

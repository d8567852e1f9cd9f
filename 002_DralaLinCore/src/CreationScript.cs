namespace DralaLin.Core;

/// <summary>A custom encounter's attacks, assembled from its project.</summary>
internal sealed class CreationScript(CreationProject project) : IAttacks
{
    public void Attack(Simulation run, double dt) { }
}

namespace DralaLin.Core;

/// <summary>Undead Captain Jack's attacks. His encounter is defined in code (UndeadEntry).</summary>
internal sealed class UndeadScript : IAttacks, ISetting
{
    public void AddsToCatalog(Catalog catalog) => UndeadEntry.AddTo(catalog);

    public void Attack(Simulation run, double dt) { }
}

namespace DralaLin.Services.Storage;

/// <summary>One save's name, what happened when it was opened, and the notice for it.</summary>
public sealed record SaveHealth(string Save, SaveRecovery Recovery, string Detail);

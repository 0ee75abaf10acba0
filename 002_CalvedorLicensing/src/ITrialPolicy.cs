namespace Calvedor.Licensing;

/// <summary>
/// Trial policy.
/// </summary>
public interface ITrialPolicy
{
    /// <summary>
    /// Number of outputs allowed during the trial.
    /// </summary>
    int TrialOutputs { get; }
}

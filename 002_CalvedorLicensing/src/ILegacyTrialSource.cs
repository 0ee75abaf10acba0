/*
 * TrialCounter folds each non-null ReadUsed count into its maximum, then calls Purge later.
 */
namespace Calvedor.Licensing
{
    public interface ILegacyTrialSource
    {
        int? ReadUsed();

        void Purge();
    }
}

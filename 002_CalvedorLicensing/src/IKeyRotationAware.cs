/*
 * Declares a single read-only string property for implementers to supply.
 */
namespace Calvedor.Licensing
{
    public interface IKeyRotationAware
    {
        string ServerPublicKeyHexNext { get; }
    }
}

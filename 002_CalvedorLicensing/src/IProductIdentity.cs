/*
 * Product settings; TrialCounter builds its stores from Name, RegistryPath and DataFolderName.
 */
namespace Calvedor.Licensing
{
    public interface IProductIdentity
    {
        string Name { get; }
        string ServerPublicKeyHex { get; }
        string ApiBaseUrl { get; }
        string RegistryPath { get; }
        string DataFolderName { get; }
        string FingerprintSalt { get; }
        string Version { get; }
        string SupportEmail { get; }
    }
}

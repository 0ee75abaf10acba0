/*
 * Supplies the product's fixed licensing settings through one shared instance. These are the
 * display name, the current and next server signing keys, the trial allowance, the API address,
 * the registry and data folder names, the version and the fingerprint salt. Kur registers that
 * instance with LicenseContext.
 */
using Calvedor.Licensing;

namespace MechanismExpert.AddIn.Licensing
{
    /// <summary>
    /// Mechanism Expert ürün kimliği.
    /// </summary>
    public sealed class MechanismIdentity : IProductIdentity, IKeyRotationAware, ITrialPolicy
    {
        /// <summary>
        /// The single instance that Kur passes to LicenseContext.Set. Every property is a constant
        /// or forwards to Product, so sharing it carries no mutable state.
        /// </summary>
        public static readonly MechanismIdentity Instance = new MechanismIdentity();

        /// <summary>Kimliği lisans bağlamına kaydeder.</summary>
        public static void Kur()
        {
            LicenseContext.Set(Instance);
        }

        public string Name { get { return "Mechanism Expert"; } }

        /// <summary>Sunucu imza anahtarı (etkin).</summary>
        public string ServerPublicKeyHex   { get { return "4c813f3967b0cd8625d33f529f4932efe27e5024a6aeb16e2c3cb7a54972e0f5"; } }

        /// <summary>Anahtar rotasyonu için sonraki anahtar.</summary>
        public string ServerPublicKeyHexNext { get { return "e62b59caba222a30ae26f04d2dd825e72e4b8e81ba77170d088b7e3e1f536432"; } }

        /// <summary>Deneme: izin verilen çıktı sayısı (ITrialPolicy).</summary>
        public int TrialOutputs { get { return 2; } }

        /// <summary>
        /// The API address and version are read from Product on each access rather than copied
        /// here, so they follow whatever Product reports.
        /// </summary>
        public string ApiBaseUrl   { get { return Product.ApiBaseUrl; } }
        /// <summary>
        /// The registry path is relative to whichever hive the licensing library opens. Changing it
        /// or the data folder name points licensing at a different storage location.
        /// </summary>
        public string RegistryPath { get { return @"Software\MechanismExpert"; } }
        public string DataFolderName { get { return "MechanismExpert"; } }

        public string Version { get { return Product.Version; } }

        public string SupportEmail { get { return "support@vendor.example"; } }

        public string FingerprintSalt { get { return "MEXP-fp-v1"; } }
    }
}

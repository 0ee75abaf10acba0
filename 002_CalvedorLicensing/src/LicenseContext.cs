namespace Calvedor.Licensing
{
    /// <summary>
    /// The product the licensing calls work for; the add-in registers its identity once at load.
    /// </summary>
    public static class LicenseContext
    {
        static volatile IProductIdentity _product;

        /// <summary>Null until Set is called.</summary>
        public static IProductIdentity Product => _product;

        public static void Set(IProductIdentity product) => _product = product;
    }
}

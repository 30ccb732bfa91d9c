namespace MelveVo.Plugin.Tax.TaxJar.Services;

/// <summary>
/// Represents TaxJar service constants
/// </summary>
public static class TaxJarService
{
    /// <summary>
    /// Represents the error messages of the tax provider
    /// </summary>
    public static class TaxJarError
    {
        /// <summary>
        /// The tax request lacks the data needed for the calculation
        /// </summary>
        public const string MissingData = "The tax request lacks the customer or other data needed to calculate tax.";

        /// <summary>
        /// TaxJar gave no tax for the request
        /// </summary>
        public const string RetrievingRate = "An error occurred while retrieving the tax from TaxJar.";
    }
}

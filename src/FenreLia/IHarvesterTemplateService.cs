namespace VellaTia.Controller
{
    /// <summary>
    /// Contract for resolving a product query string to a single harvester template.
    /// </summary>
    public interface IHarvesterTemplateService
    {
        /// <summary>
        /// Gets the harvester template for a product query.
        /// </summary>
        /// <param name="productQuery">Product query.</param>
        /// <returns>The harvester template.</returns>
        Common.HarvesterTemplate GetHarvesterTemplates(string productQuery);
    }
}

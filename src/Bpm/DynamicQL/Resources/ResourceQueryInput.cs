namespace Bpm.DynamicQL.Resources
{
    public class ResourceQueryInput
    {
        /// <summary>
        /// Key of the resource definition.
        /// </summary>
        public string Key { get; set; }
        public DynamicQuery Query { get; set; }
    }
}

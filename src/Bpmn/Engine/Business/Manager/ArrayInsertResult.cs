/*
 * Holds a JSON array of rows together with the name of that array.
 */
namespace Bpmn.Engine.Business.Manager
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class ArrayInsertResult
    {
        public JArray Rows { get; set; }

        public string ArrayName { get; set; }
    }
}

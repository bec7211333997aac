/*
 * Wraps a JArray so foreach yields JsonObject wrappers that share its elements, so Set on one
 * changes the array.
 */
namespace Gallefen
{
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;

    internal class JsonArray
    {
        /// <summary>
        /// JSON数组
        /// </summary>
        private readonly JArray _array;

        /// <summary>
        /// 包装JSON数组
        /// </summary>
        /// <param name="array"></param>
        public JsonArray(JArray array)
        {
            _array = array;
        }

        /// <summary>
        /// 逐个取出对象
        /// </summary>
        /// <returns></returns>
        public IEnumerator<JsonObject> GetEnumerator()
        {
            // The foreach cast throws InvalidCastException for any element that is not a JSON
            // object.
            foreach (JObject item in _array)
            {
                yield return new JsonObject(item);
            }
        }
    }
}

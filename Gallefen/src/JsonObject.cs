namespace Gallefen
{
    using Newtonsoft.Json.Linq;

    internal class JsonObject
    {
        /// <summary>
        /// JSON对象
        /// </summary>
        private readonly JObject _obj;

        /// <summary>
        /// 包装JSON对象
        /// </summary>
        /// <param name="obj"></param>
        public JsonObject(JObject obj)
        {
            _obj = obj;
        }

        /// <summary>
        /// 解析JSON对象
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static JsonObject Parse(string json)
        {
            return new JsonObject(JObject.Parse(json));
        }

        /// <summary>
        /// 取值，无此名时返回默认值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        public T Get<T>(string name)
        {
            JToken token = _obj[name];
            if (token is JArray array && typeof(T) == typeof(JsonArray))
            {
                return (T)(object)new JsonArray(array);
            }
            return token == null ? default(T) : token.ToObject<T>();
        }

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void Set(string name, string value)
        {
            _obj[name] = value;
        }
    }
}

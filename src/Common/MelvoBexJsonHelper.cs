/*
 * Wraps Newtonsoft.Json: Serialize writes any object as JSON, and Convert reads JSON as T,
 * returning the caller's fallback when parsing fails.
 */
using System;
using Newtonsoft.Json;

namespace MedicalManage.Common.Serialize.Json
{
    public static class MelvoBexJsonHelper
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Returns defaultValue when the json cannot be read as T.
        /// </summary>
        public static T Convert<T>(string json, T defaultValue)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                // Only JsonException falls back here; other exceptions still reach the caller.
                return defaultValue;
            }
        }
    }
}

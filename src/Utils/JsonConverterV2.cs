/*
 * Reads JSON text into T with DataContractJsonSerializer over the text's UTF-8 bytes, and turns
 * any failure into default(T) instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
namespace SoftRepairTool.Utils
{
    public static class JsonConverterV2
    {
        /// <summary>
        /// JSON转对象，格式不符时返回默认值
        /// </summary>
        public static T DeserializeObject<T>(string Json)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(Json)))
                {
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
                }
            }
            catch (Exception)
            {
                // For reference types this is null, so callers must check it; a null Json also
                // lands here, because GetBytes throws on a null string.
                return default(T);
            }
        }
    }
}

/*
 * Serializes an object to a JSON string with DataContractJsonSerializer, writing into a memory
 * stream and decoding the written bytes as UTF-8; serialization errors propagate to the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MutationPipeBRILELIN.Common
{
    public sealed class Util
    {
        /// <summary>
        /// 创建JSON字符串
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string CreateJson<T>(T data)
        {
            string jsonStr = null;
            try
            {
                var jsonSerializer = new DataContractJsonSerializer(typeof(T));
                var ms = new MemoryStream();

                jsonSerializer.WriteObject(ms, data);
                var jsonBytes = new byte[ms.Length];
                // The stream must be rewound after writing, or Read would start at the end and
                // copy nothing into the buffer.
                ms.Position = 0;
                ms.Read(jsonBytes, 0, (int)ms.Length);
                jsonStr = Encoding.UTF8.GetString(jsonBytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return jsonStr;
        }
    }
}

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using BRILELIN.Core.Logging;

namespace BRILELIN.Core.WSUtils
{
    /// <summary>
    /// 接口报文日志（单例），写入程序日志。
    /// </summary>
    public sealed class ErrorLogHelper
    {
        /// <summary>
        /// Created once with the type, so GetInstance always returns this same object.
        /// </summary>
        private static readonly ErrorLogHelper Instance = new ErrorLogHelper();

        private ErrorLogHelper()
        {
        }

        public static ErrorLogHelper GetInstance()
        {
            return Instance;
        }

        public void Info(string message)
        {
            LogHelper.Write("[WS] " + message);
        }
    }

    public static class XMLHelpers
    {
        /// <summary>
        /// 以 DataContractSerializer 把接口对象写成 XML 文本；null 得到空字符串。
        /// </summary>
        public static string Serializer2String(object value)
        {
            if (value == null) return string.Empty;
            var builder = new StringBuilder();
            // The text starts directly at the root element, with no XML declaration.
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(value.GetType()).WriteObject(writer, value);
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// 把响应中的类型名解析为给定的数据契约类型（及其已知类型），其余交给默认解析器。
    /// </summary>
    public class CustomDataContractResolver : DataContractResolver
    {
        private readonly Type type;

        public CustomDataContractResolver(Type type)
        {
            this.type = type;
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            // Only the simple name is compared, so any name equal to type.Name maps to type
            // whatever its namespace. Other names go to the known-type resolver.
            return typeName == type.Name ? type : knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
        }

        public override bool TryResolveType(Type dataContractType, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            // Output names are exactly those of the known-type resolver.
            return knownTypeResolver.TryResolveType(dataContractType, declaredType, null, out typeName, out typeNamespace);
        }
    }
}

using System;
using System.Reflection;

namespace BRILELIN.Application.Conversion
{
    /// <summary>
    /// 按同名属性在实体与数据对象之间复制值；类型不同但可转换时（如日期与文本）按不变区域性转换，无法转换的跳过。
    /// </summary>
    internal static class PropertyCopier
    {
        public static void Copy(object source, object target)
        {
            foreach (var from in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var to = target.GetType().GetProperty(from.Name, BindingFlags.Public | BindingFlags.Instance);
                if (!from.CanRead || to == null || !to.CanWrite || from.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var value = from.GetValue(source, null);
                var type = Nullable.GetUnderlyingType(to.PropertyType) ?? to.PropertyType;
                if (value == null)
                {
                    if (!to.PropertyType.IsValueType || Nullable.GetUnderlyingType(to.PropertyType) != null)
                    {
                        to.SetValue(target, null, null);
                    }
                }
                else if (type.IsInstanceOfType(value))
                {
                    to.SetValue(target, value, null);
                }
                else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    try
                    {
                        to.SetValue(target, Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture), null);
                    }
                    catch (FormatException)
                    {
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
            }
        }
    }
}

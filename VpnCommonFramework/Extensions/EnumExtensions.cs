using System;
using System.ComponentModel;

namespace VpnCommonFramework.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value a configuration file takes for this member: its [Description], else its name.
        /// </summary>
        public static string ToVpnParameterValue(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description?.Description ?? value.ToString();
        }
    }
}

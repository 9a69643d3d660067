// Stand-in for the outside library System.Extension, which no package registry serves:
// helpers on types and members.
using System.Reflection;

namespace System.Extension
{
    /// <summary>
    /// Helpers on types and members.
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Returns the first attribute of type <typeparamref name="T"/> on the member (inherited ones
        /// included), or null.
        /// </summary>
        public static T FindAttribute<T>(this MemberInfo member) where T : Attribute
        {
            var attributes = member.GetCustomAttributes(typeof(T), true);
            return attributes.Length > 0 ? (T)attributes[0] : null;
        }

        /// <summary>
        /// Returns true for the primitive types, string, decimal, DateTime and enums, and for their
        /// nullable forms.
        /// </summary>
        public static bool IsSimple(this Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            return type.IsPrimitive
                || type.IsEnum
                || type == typeof(string)
                || type == typeof(decimal)
                || type == typeof(DateTime);
        }
    }
}

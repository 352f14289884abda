// Stand-in for ServiceStack v3 (written from this repository's callers): the ServiceStack.Common
// helpers that the callers use, and the namespaces that callers only import.
using System.Collections.Generic;

namespace ServiceStack.Common
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static string Join(this List<string> items, string delimeter)
        {
            return string.Join(delimeter, items);
        }
    }

    public static class ReflectionExtensions
    {
        /// <summary>Copies the matching public properties of from onto to (ServiceStack.Text's mapper).</summary>
        public static To PopulateWith<To, From>(this To to, From from)
        {
            return ServiceStack.AutoMappingUtils.PopulateWith(to, from);
        }
    }
}

// Namespaces that callers import without using a member of them.
namespace ServiceStack.Common.Web { internal static class NamespaceMarker { } }
namespace ServiceStack.Configuration { internal static class NamespaceMarker { } }
namespace ServiceStack.DataAnnotations { internal static class NamespaceMarker { } }
namespace ServiceStack.ServiceClient { internal static class NamespaceMarker { } }

/*
 * Lets callers reach the Funq container's generic TryResolve<T>() and Register<T>(T) with a Type
 * known only at run time. Each call finds the generic method through reflection and closes it over
 * that type.
 */
using System;
using System.Linq;
using System.Reflection;

using Funq;

namespace RalmeNex.Web.Services.Common 
{
    // serviceStack extensions for Funq container ...
    public static class FunqContainerExtensions
    {
        public static object TryResolve(this Container container, Type type)
        {
            // Picks the first public instance TryResolve with one type parameter and no arguments;
            // First throws InvalidOperationException if none matches.
            MethodInfo method = typeof(Container)
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(x => x.Name == "TryResolve" && x.GetGenericArguments().Length == 1 && x.GetParameters().Length == 0);

            MethodInfo genericMethod = method.MakeGenericMethod(new[] { type });
            object result = genericMethod.Invoke(container, new object [] {});
            return result;
        }

        public static void Register(this Container container, Type type, object o)
        {
            var method = typeof(Container).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .First(x => x.Name == "Register" && x.GetGenericArguments().Length == 1 && x.GetParameters().Length == 1);
            // The object passed must be assignable to the given type, or Invoke throws an
            // ArgumentException.
            var generic = method.MakeGenericMethod(new[] { type });
            generic.Invoke(container, new[] { o });
        }
    }
}

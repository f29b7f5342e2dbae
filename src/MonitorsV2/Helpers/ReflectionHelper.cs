/*
 * Extension method that decides whether one type derives from, or implements, another type,
 * including generic classes and interfaces. It first tries the plain subclass test, then walks up
 * the child's base types. On each step it compares generic type definitions and, when the parent
 * has concrete arguments, checks those arguments pairwise with VerifyGenericArguments.
 */
using System;
using System.Linq;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers
{   
  public static class ReflectionHelper
    {             
        /// <summary>
        /// A type is never reported as a subclass of itself.
        /// </summary>
        public static bool IsSubClassOfGeneric(this Type child, Type parent)
        {
            if (child == parent)
                return false;

            if (child.IsSubclassOf(parent))
                return true;

            var parameters = parent.GetGenericArguments();
            // The parent counts as parameterless when it has no generic arguments or its first
            // argument lacks the BeforeFieldInit flag. Only then are the interfaces of each
            // ancestor matched by definition alone.
            var isParameterLessGeneric = !(parameters != null && parameters.Length > 0 &&
                ((parameters[0].Attributes & TypeAttributes.BeforeFieldInit) == TypeAttributes.BeforeFieldInit));

            while (child != null && child != typeof(object))
            {
                var cur = GetFullTypeDefinition(child);
                // A match is found when the current ancestor's definition equals the parent, or,
                // in parameterless mode, when one of its interfaces has the parent's definition.
                if (parent == cur || (isParameterLessGeneric && cur.GetInterfaces().Select (i=>GetFullTypeDefinition (i)).Contains(GetFullTypeDefinition (parent))))
                    return true;
                else if (!isParameterLessGeneric)
                    if (GetFullTypeDefinition(parent) == cur && !cur.IsInterface)
                    {
                        // For a class parent with arguments, both the definitions and the actual
                        // type arguments must agree. The else branch below instead checks the
                        // interfaces whose definition equals the parent's.
                        if (VerifyGenericArguments(GetFullTypeDefinition(parent), cur))
                            if (VerifyGenericArguments(parent, child))
                                return true;
                    }
                    else
                        foreach (var item in child.GetInterfaces().Where(i => GetFullTypeDefinition(parent) == GetFullTypeDefinition(i)))
                            if (VerifyGenericArguments(parent, item))
                                return true;

                // Interfaces have no base type, so the loop also ends on null, not only at object.
                child = child.BaseType;
            }

            return false;
        }

        private static Type GetFullTypeDefinition(Type type)
        {
            return type.IsGenericType ? type.GetGenericTypeDefinition() : type;
        }

        /// <summary>
        /// Arguments at the same position count as equal when assembly, name and namespace match;
        /// otherwise the child's argument must be a subclass of the parent's. When the argument
        /// counts differ, nothing is compared and the result is true.
        /// </summary>
        private static bool VerifyGenericArguments(Type parent, Type child)
        {
            Type[] childArguments = child.GetGenericArguments();
            Type[] parentArguments = parent.GetGenericArguments();            

            if (childArguments.Length == parentArguments.Length)
                for (int i = 0; i < childArguments.Length; i++)
                    if (childArguments[i].Assembly != parentArguments[i].Assembly || childArguments[i].Name != parentArguments[i].Name ||
                        childArguments[i].Namespace != parentArguments[i].Namespace)
                        if (!childArguments[i].IsSubclassOf(parentArguments[i]))
                            return false;            

            return true;
        }
    }

       
}

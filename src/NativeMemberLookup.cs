using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ZendeTra
{
    /// <summary>
    /// Looks up members of the game through <see cref="AccessTools" />. A member that cannot be
    /// found is recorded in <see cref="Missing"/> and the caller gets null or a default value.
    /// </summary>
    internal static class NativeMemberLookup
    {
        /// <summary>
        /// A settable reference to a field of <typeparamref name="T"/>. Null when the field is gone.
        /// </summary>
        internal static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name)
        {
            try
            {
                // Throws when the field is not found. The catch turns that into a null and records
                // the name.
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception)
            {
                // Recorded rather than thrown, so one renamed game field does not stop the plugin
                // from loading.
                Missing.Add(typeof(T).Name + "." + name);
                return null;
            }
        }

        /// <summary>
        /// <see cref="FieldRef{T,F}"/>, for a type the caller names at run time.
        /// </summary>
        internal static AccessTools.FieldRef<object, F> FieldRef<F>(Type type, string name)
        {
            try
            {
                // A null type skips the lookup and is recorded as "?.name".
                if (type != null)
                {
                    return AccessTools.FieldRefAccess<F>(type, name);
                }
            }
            catch (Exception)
            {
            }
            Missing.Add((type?.Name ?? "?") + "." + name);
            return null;
        }

        /// <summary>
        /// The value of a static field, or the default when it cannot be read.
        /// </summary>
        internal static F StaticFieldValue<F>(Type type, string name)
        {
            try
            {
                // Reads the value once, when called. Later changes to the field are not seen
                // through the result.
                return AccessTools.StaticFieldRefAccess<F>(type, name);
            }
            catch (Exception)
            {
                Missing.Add(type.Name + "." + name);
                return default;
            }
        }

        internal static FieldInfo Field(Type type, string name)
        {
            FieldInfo found = null;
            try
            {
                found = AccessTools.Field(type, name);
            }
            catch (Exception)
            {
            }
            if (found == null)
            {
                Missing.Add(type.Name + "." + name);
            }
            return found;
        }

        /// <summary>
        /// A method of the type or one of its base types.
        /// </summary>
        internal static MethodInfo Method(Type type, string name, Type[] parameters = null)
        {
            MethodInfo found = null;
            try
            {
                // With null parameters, the lookup matches by name alone.
                found = AccessTools.Method(type, name, parameters, null);
            }
            catch (Exception)
            {
            }
            if (found == null)
            {
                Missing.Add(type.Name + "." + name);
            }
            return found;
        }

        /// <summary>
        /// The same question, without ever reaching outside the type that declares the member.
        /// </summary>
        internal static MethodInfo DeclaredMethod(Type type, string name, Type[] parameters = null)
        {
            MethodInfo found = null;
            try
            {
                // Unlike Method, base types are not searched.
                found = AccessTools.DeclaredMethod(type, name, parameters, null);
            }
            catch (Exception)
            {
            }
            if (found == null)
            {
                Missing.Add(type.Name + "." + name);
            }
            return found;
        }

        /// <summary>
        /// A property's setter.
        /// </summary>
        internal static MethodInfo PropertySetter(Type type, string name)
        {
            MethodInfo found = null;
            try
            {
                found = AccessTools.PropertySetter(type, name);
            }
            catch (Exception)
            {
            }
            if (found == null)
            {
                Missing.Add(type.Name + "." + name + " (setter)");
            }
            return found;
        }

        /// <summary>
        /// Turns a looked-up method into a delegate, or records that its signature no longer fits.
        /// </summary>
        internal static D MethodDelegate<D>(MethodInfo method, string description) where D : Delegate
        {
            try
            {
                if (method != null)
                {
                    return AccessTools.MethodDelegate<D>(method);
                }
            }
            catch (Exception)
            {
            }
            // A null method is not recorded again, since the lookup that produced it has already
            // added its name.
            if (method != null)
            {
                Missing.Add(description + " (signature changed)");
            }
            return null;
        }

        /// <summary>
        /// Appended on every failed lookup, so the same member can appear more than once.
        /// </summary>
        internal static readonly List<string> Missing = new List<string>();
    }
}

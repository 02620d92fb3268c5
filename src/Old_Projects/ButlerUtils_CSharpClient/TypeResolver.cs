/*
 * Resolves types by name: first from a cache, then with Type.GetType, then by searching every
 * assembly loaded in the AppDomain.
 */
using ALNEVIO.JaldaVia.Framework.Workflow.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.JaldaVia.Framework
{
    public class TypeResolver : ITypeResolver
    {
        private Dictionary<String, Type> typeCache = new Dictionary<string, Type>();

        /// <summary>
        /// The identifier is ignored: the result is null when returnNull is set and typeof(object)
        /// otherwise.
        /// </summary>
        public Type GetCLRType(Guid? rsType, bool returnNull = false)
        {
            if (returnNull)
                return null;
            else
                return typeof(object);
        }

#pragma warning disable CS0672 // Member overrides obsolete member
        public Type Resolve(Guid rsType)
        {
            throw new NotImplementedException();
        }
#pragma warning restore CS0672 // Member overrides obsolete member

        public Type Resolve(string fullyQualifiedName)
        {
            if (typeCache.ContainsKey(fullyQualifiedName))
                return typeCache[fullyQualifiedName];
            else
            {

                // Without an assembly qualifier, Type.GetType looks only in the calling assembly
                // and mscorlib; types found here are returned without being cached.
                Type typeObj = Type.GetType(fullyQualifiedName);
                if (typeObj != null)
                {
                    return typeObj;
                }
                // search assemblies
                else
                {
                    var currentAssembly = System.AppDomain.CurrentDomain.GetAssemblies().ToList();

                    foreach (var currAsm in currentAssembly)
                    {
                        // The first loaded assembly that defines the name wins, and this is the
                        // only path that stores a result in the cache.
                        typeObj = currAsm.GetType(fullyQualifiedName);
                        if (typeObj != null)
                        {
                            typeCache.Add(fullyQualifiedName, typeObj);

                            return typeObj;
                        }

                    }
                }
                // Null when no assembly defines the name; misses are not cached, so each later
                // call searches again.
                return typeObj;
            }
        }
    }
}

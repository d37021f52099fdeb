using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Allows the ability to dynamically load and distribute implementations of an interface, to classes that can consume via constructors.
    /// </summary>
    public class TypeLoader<TBinding, TKey> : TypeLoaderBase<TBinding, Type, TKey> where TBinding : class
    {
        /// <summary>
        /// Initializes a new instance of the TypeLoader class.
        /// </summary>
        public TypeLoader()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TypeLoader class.
        /// </summary>
        public TypeLoader(IEqualityComparer<TKey> lookupComparer)
            : base(lookupComparer)
        {
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the BaseDirectory and
        /// stores them for later use.
        /// </summary>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(Func<Type, TKey> keySelector)
        {
            // Throws on the first duplicate key, since each type must map to a distinct key.
            Load(AppDomain.CurrentDomain.BaseDirectory, keySelector);
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the provided directory and
        /// stores them for later use.
        /// </summary>
        /// <param name="path">Directory path to find implementations of TBinding.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(string path, Func<Type, TKey> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            IEnumerable<Type> objectTypes = GetTypes(path);

            // Types come lazily from GetTypes, so a duplicate key stops the loop with the earlier
            // types already stored.
            foreach (Type t in objectTypes) {
                AddEntry(keySelector(t), t);
            }
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the BaseDirectory and
        /// stores them for later use.
        /// </summary>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void LoadMany(Func<Type, IEnumerable<TKey>> keySelector)
        {
            LoadMany(AppDomain.CurrentDomain.BaseDirectory, keySelector);
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the provided directory and
        /// stores them for later use.
        /// </summary>
        /// <param name="path">Directory path to find implementations of TBinding.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void LoadMany(string path, Func<Type, IEnumerable<TKey>> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            var objectTypes = GetTypes(path);

            foreach (Type t in objectTypes) {
                // Unlike TypeLoaderList, each key keeps one type; two types sharing a key throw
                // ArgumentException.
                foreach (TKey key in keySelector(t)) {
                    AddEntry(key, t);
                }
            }
        }

        /// <summary>
        /// Creates all of the TBinding types at once. 
        /// </summary>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<TBinding> CreateAll()
        {
            // Select runs CreateInstance lazily, so each enumeration builds fresh instances.
            return this.Select(item => CreateInstance(item.Key));
        }

        /// <summary>
        /// Creates a instance of TBinding by Key.
        /// </summary>
        /// <param name="key">Dictionary key lookup.</param>
        /// <returns>Returns TBinding</returns>
        public TBinding CreateInstance(TKey key)
        {
            try {
                // Requires a public parameterless constructor; other cases throw
                // MissingMethodException, which is not unwrapped.
                return (TBinding)Activator.CreateInstance(this[key]);
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }
    }
}

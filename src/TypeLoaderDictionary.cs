using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Allows the ability to dynamically load a whole BaseTypeCollection of a dictionary, TKey1:IDictionary[TKey2:Type].
    /// </summary>
    /// <typeparam name="TBinding">Type to load and create.</typeparam>
    /// <typeparam name="TKey">Dictionary key lookup.</typeparam>
    public class TypeLoaderDictionary<TBinding, TKey> : TypeLoaderBase<TBinding, IDictionary<TKey, Type>, TKey> where TBinding : class
    {
        /// <summary>
        /// Initializes a new instance of the TypeLoaderDictionary class.
        /// </summary>                                                                                                                                            
        public TypeLoaderDictionary()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TypeLoaderDictionary class.
        /// </summary>   
        public TypeLoaderDictionary(IEqualityComparer<TKey> lookupComparer)
            : base(lookupComparer)
        {
        }

        #region Public Methods

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the BaseDirectory and
        /// stores them for later use.
        /// </summary>
        /// <param name="namespaceKeySelector">Determines the Key to store the types in, which allows for grouping/nesting of a list of types.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(Func<Type, TKey> namespaceKeySelector, Func<Type, TKey> keySelector)
        {
            Load(AppDomain.CurrentDomain.BaseDirectory, namespaceKeySelector, keySelector);
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the provided directory and
        /// stores them for later use.
        /// </summary>
        /// <param name="path">Directory path to find implementations of TBinding.</param>
        /// <param name="namespaceKeySelector">Determines the Key to store the types in, which allows for grouping/nesting of a list of types.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(string path, Func<Type, TKey> namespaceKeySelector, Func<Type, TKey> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            IEnumerable<Type> objectTypes = GetTypes(path);

            foreach (Type t in objectTypes) {
                AddType(namespaceKeySelector(t), keySelector(t), t);
            }
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the BaseDirectory and
        /// stores them for later use.
        /// </summary>
        /// <param name="namespaceKeySelector">Determines the Key to store the types in, which allows for grouping/nesting of a list of types.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void LoadMany(Func<Type, TKey> namespaceKeySelector, Func<Type, IEnumerable<TKey>> keySelector)
        {
            LoadMany(AppDomain.CurrentDomain.BaseDirectory, namespaceKeySelector, keySelector);
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the provided directory and
        /// stores them for later use.
        /// </summary>
        /// <param name="path">Directory path to find implementations of TBinding.</param>
        /// <param name="namespaceKeySelector">Determines the Key to store the types in, which allows for grouping/nesting of a list of types.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void LoadMany(string path, Func<Type, TKey> namespaceKeySelector, Func<Type, IEnumerable<TKey>> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            var objectTypes = GetTypes(path);

            foreach (Type t in objectTypes) {
                foreach (TKey key in keySelector(t)) {
                    // The group selector is called once per inner key, so it should return the
                    // same group key each time for a type to stay in one group.
                    AddType(namespaceKeySelector(t), key, t);
                }
            }
        }

        #endregion

        #region Create methods

        /// <summary>
        /// Creates a instance of TBinding by Key.
        /// </summary>
        /// <param name="namespaceKey">Outer dictionary key lookup.</param>
        /// <param name="typeKey">Inner dictionary key lookup.</param>
        /// <returns>Returns TBinding</returns>
        public TBinding CreateInstance(TKey namespaceKey, TKey typeKey)
        {
            try {
                // Throws KeyNotFoundException when either key is missing.
                return (TBinding)Activator.CreateInstance(this[namespaceKey][typeKey]);
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Creates all of the TBinding types at once. 
        /// </summary>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<TBinding> CreateAll()
        {
            try {
                // Deferred like the other CreateAll methods, so the catch does not cover
                // constructors run during enumeration.
                return this.SelectMany(item => item.Value.Select(t => (TBinding)Activator.CreateInstance(t.Value)));
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }


        /// <summary>
        /// Creates a dictionary of all type instances by Key.
        /// </summary>
        /// <param name="namespaceKey">Dictionary key lookup.</param>
        /// <returns>Returns IEnumerable(KeyValuePair(TKey, TBinding))</returns>
        public IEnumerable<KeyValuePair<TKey, TBinding>> CreateInstance(TKey namespaceKey)
        {
            try {
                // ToDictionary is eager, so every constructor runs here and a failure inside one
                // is unwrapped by the catch.
                return this[namespaceKey].ToDictionary(item => item.Key, value => (TBinding)Activator.CreateInstance(value.Value), LookupComparer);
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }

        #endregion

        #region Private Methods

        private void AddType(TKey namespaceKey, TKey typeKey, Type t)
        {
            if (!Contains(namespaceKey)) {
                AddEntry(namespaceKey, new Dictionary<TKey, Type>(LookupComparer));
            }
            
            // The indexer overwrites silently, so for equal group and type keys the type scanned
            // last wins, with no exception as in TypeLoader.
            this[namespaceKey][typeKey] = t;
        }

        #endregion
    }
}

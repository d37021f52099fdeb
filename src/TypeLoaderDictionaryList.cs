using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Allows the ability to dynamically load a whole BaseTypeCollection of a dictionary
    /// of lists, TKey1:IDictionary[TKey2,IList[Type]].
    /// </summary>
    /// <typeparam name="TBinding">Type to load and create.</typeparam>
    /// <typeparam name="TKey">Dictionary key lookup.</typeparam>
    public class TypeLoaderDictionaryList<TBinding, TKey> : TypeLoaderBase<TBinding, IDictionary<TKey, IList<Type>>, TKey> where TBinding : class
    {
        /// <summary>
        /// Initializes a new instance of the TypeLoaderDictionaryList class.
        /// </summary>                                                                                                                                            
        public TypeLoaderDictionaryList()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TypeLoaderDictionaryList class.
        /// </summary>   
        public TypeLoaderDictionaryList(IEqualityComparer<TKey> lookupComparer)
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
        public void Load(Func<Type, TKey> namespaceKeySelector, Func<Type, IEnumerable<TKey>> keySelector)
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
        public void Load(string path, Func<Type, TKey> namespaceKeySelector, Func<Type, IEnumerable<TKey>> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            IEnumerable<Type> objectTypes = GetTypes(path);

            foreach (Type t in objectTypes) {
                // Both selectors run for every type, the group key once and the inner keys once.
                AddType(namespaceKeySelector(t), keySelector(t), t);
            }
        }

        #endregion 

        #region Create methods

        /// <summary>
        /// Creates all of the TBinding types at once. 
        /// </summary>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<TBinding> CreateAll()
        {
            try {
                // Fully deferred, so the catch never sees constructor failures; they arrive
                // wrapped in TargetInvocationException during enumeration.
                return this.SelectMany(item => item.Value.SelectMany(l => l.Value.Select(t => (TBinding)Activator.CreateInstance(t))));
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Creates a dictionary of all type instances by Key.
        /// </summary>
        /// <param name="key">Dictionary key lookup.</param>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<KeyValuePair<TKey, IEnumerable<TBinding>>> CreateInstance(TKey key)
        {
            try {
                IDictionary<TKey, IEnumerable<TBinding>> enumerableResults;

                // Result dictionary uses the same comparer, so keys look up the same way as the
                // stored ones.
                enumerableResults = new Dictionary<TKey, IEnumerable<TBinding>>(LookupComparer);

                foreach (KeyValuePair<TKey, IList<Type>> typeItem in this[key]) {
                    // Each value is a lazy Select, so instances are built, and constructor errors
                    // thrown, only when that value is enumerated.
                    enumerableResults.Add(typeItem.Key, typeItem.Value.Select(item => (TBinding)Activator.CreateInstance(item)));
                }

                return enumerableResults;
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }

        #endregion 

        #region Private Methods

        private void AddType(TKey namespaceKey, IEnumerable<TKey> typeKeys, Type t)
        {
            if (!Contains(namespaceKey)) {
                // The inner dictionary shares the outer comparer, so group and type keys are
                // compared alike.
                AddEntry(namespaceKey, new Dictionary<TKey, IList<Type>>(LookupComparer));
            }

            foreach (TKey key in typeKeys) {
                // Inner lists are created on first use; a type returned for the same inner key
                // twice is stored twice.
                if (!this[namespaceKey].ContainsKey(key)) {
                    this[namespaceKey].Add(key, new List<Type>());
                }

                this[namespaceKey][key].Add(t);
            }
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Allows the ability to dynamically load a list of implementations.
    /// </summary>
    public class TypeLoaderList<TBinding, TKey> : TypeLoaderBase<TBinding, IList<Type>, TKey> where TBinding : class
    {
        /// <summary>
        /// Initializes a new instance of the TypeLoaderList class.
        /// </summary>
        public TypeLoaderList()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the TypeLoaderList class.
        /// </summary>
        public TypeLoaderList(IEqualityComparer<TKey> lookupComparer)
            : base(lookupComparer)
        {
        }

        #region Public Methods

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the BaseDirectory and
        /// stores them for later use.
        /// </summary>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(Func<Type, IEnumerable<TKey>> keySelector)
        {
            // The loaded-assembly search still applies, so types from assemblies outside
            // BaseDirectory are found too.
            Load(AppDomain.CurrentDomain.BaseDirectory, keySelector);
        }

        /// <summary>
        /// Dynamically finds implementations of TBinding in all loaded assemblies and in the provided directory and
        /// stores them for later use.
        /// </summary>
        /// <param name="path">Directory path to find implementations of TBinding.</param>
        /// <param name="keySelector">Determines the Key to store the types that match TBinding.</param>
        public void Load(string path, Func<Type, IEnumerable<TKey>> keySelector)
        {
            // Select all types that inherit the generic type <TBinding>.
            IEnumerable<Type> objectTypes = GetTypes(path);

            foreach (Type t in objectTypes) {
                // One type can be stored under several keys, and an empty key sequence stores it
                // nowhere.
                AddType(keySelector(t), t);
            }
        }

        /// <summary>
        /// Creates all of the TBinding types at once. 
        /// </summary>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<TBinding> CreateAll()
        {
            // Each call creates new instances, since CreateInstance is lazy and runs the
            // constructors again on every enumeration.
            return this.SelectMany(item => CreateInstance(item.Key));
        }

        /// <summary>
        /// Creates a instance of TBinding by Key.
        /// </summary>
        /// <param name="key">Dictionary key lookup.</param>
        /// <returns>Returns IEnumerable(TBinding)</returns>
        public IEnumerable<TBinding> CreateInstance(TKey key)
        {
            // Select is deferred, so the catch only covers a missing key; constructor errors
            // surface later as TargetInvocationException when the result is enumerated.
            try {
                return this[key].Select(item => (TBinding)Activator.CreateInstance(item));
            }
            catch (TargetInvocationException ex) {
                // Rethrowing the inner exception loses its original stack trace.
                throw ex.InnerException;
            }
        }

        #endregion

        #region Private Methods

        private void AddType(IEnumerable<TKey> keys, Type t)
        {
            foreach (TKey key in keys) {
                // Lists are created on first use, so every stored list holds at least one type.
                if (!Contains(key)) {
                    AddEntry(key, new List<Type>());
                }

                this[key].Add(t);
            }
        }

        #endregion
    }
}

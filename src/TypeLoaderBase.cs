using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Base class for constructing type loaders.
    /// </summary>
    /// <typeparam name="TBinding">The base class or interface that all loaded types must inherit from or implement (respectively).</typeparam>
    /// <typeparam name="TStorage">The dictionary lookup type (TValue part of the dictionary: dictionary[TKey]).</typeparam>
    /// <typeparam name="TKey">The lookup key type.</typeparam>
    /// <remarks>
    ///     <para>This class injects AppDomain implmentations of TBinding into TStorage keyed in TKey.</para>
    /// </remarks>
    public abstract class TypeLoaderBase<TBinding, TStorage, TKey> : IEnumerable<KeyValuePair<TKey, TStorage>> where TBinding : class
                                                                                                                where TStorage : class
    {
        /// <summary>
        /// Keys are unique under the comparer given at construction; a second AddEntry with an
        /// equal key throws ArgumentException.
        /// </summary>
        private IDictionary<TKey, TStorage> m_storage;
        private IEqualityComparer<TKey> m_lookupComparer;

        /// <summary>
        /// Initializes a new instance of the TypeLoader class.
        /// </summary>
        /// <remarks>
        ///     <para>This class creates an internal storage dictionary of type IDictionary(TKey, TStorage) for dictionary lookup on TKey.</para>
        /// </remarks>
        protected TypeLoaderBase(IEqualityComparer<TKey> lookupComparer)
        {
            // Kept so subclasses can build inner dictionaries that match keys the same way as the
            // outer one.
            m_lookupComparer = lookupComparer;
            // Defaults: loaded assemblies and the given directory are both searched, top level
            // only, for files matching "*.dll".
            AssemblyFileNameFilter = "*.dll";
            SearchLoadedAssemblies = true;
            SearchDirectories = true;

            // Internal storage: IDictionary[TKey, TStorage].
            m_storage = new Dictionary<TKey, TStorage>(m_lookupComparer);
        }

        /// <summary>
        /// Initializes a new instance of the TypeLoader class.
        /// </summary>
        /// <remarks>
        ///     <para>This class creates an internal storage dictionary of type IDictionary(TKey, TStorage) for dictionary lookup on TKey.</para>
        /// </remarks>
        protected TypeLoaderBase() : this(EqualityComparer<TKey>.Default)
        {
        }

        #region Search Options

        /// <summary>
        /// Gets or sets a value indicating whether the search for types should be recursive.
        /// </summary>
        public bool SearchDirectoriesRecursively { get; set; }

        /// <summary>
        /// Gets or sets the assembly file name filter. This property is used in conjunction with System.IO.Directory.GetFiles.
        /// </summary>
        public string AssemblyFileNameFilter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the already loaded AppDomain assemblies for type inspection.
        /// </summary>
        public bool SearchLoadedAssemblies { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the load whole assemblies from search directories.
        /// </summary>
        public bool SearchDirectories { get; set; }

        #endregion

        #region Clear methods

        /// <summary>
        /// Clears all values from the internal storage dictionary.
        /// </summary>
        public void Clear()
        {
            // Clearing does not unload any assembly already loaded by a scan; a later Load will
            // find those types again through the loaded-assembly search.
            m_storage.Clear();
        }

        /// <summary>
        /// Determines whether the type already exists by the supplied Key.
        /// </summary>
        public bool Contains(TKey key)
        {
            return m_storage.ContainsKey(key);
        }

        #endregion

        #region IEnumerator methods

        /// <summary>
        /// Gets the TValue from the internal storage dictionary.
        /// </summary>
        public TStorage this[TKey key]
        {
            get { return m_storage[key]; }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the internal storage IDictionary[TKey, TValue].
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TStorage>> GetEnumerator()
        {
            return m_storage.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_storage.GetEnumerator();
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Exposed so nested dictionaries and result dictionaries use the same key equality as the
        /// outer storage.
        /// </summary>
        protected IEqualityComparer<TKey> LookupComparer {
            get { return m_lookupComparer; }
        }

        /// <summary>
        /// Adds the the type to the _storage dictionary.
        /// </summary>
        /// <param name="key">Type name.</param>
        /// <param name="t">System.Type</param>
        protected void AddEntry(TKey key, TStorage t)
        {
            // Throws ArgumentException when the key is already present, so a loader whose selector
            // returns one key for two types fails partway, with earlier entries kept.
            m_storage.Add(key, t);
        }

        /// <summary>
        /// Retrieves the System.Types that match the provided path*.
        /// </summary>
        /// <param name="path">
        ///     <para>Either a directory or assembly path.</para>
        ///     <para>If the path is a directory, then the _assemblyFilter along with the System.IO.SearchOption will to retrieve *.dll* in that folder.</para>
        ///     <para>If the path is a file, then the file is loaded regardless of the filter.</para>
        /// </param>
        /// <returns>IEnumerable(System.Type)</returns>
        protected IEnumerable<Type> GetTypes(string path)
        {
            // Lazy: assemblies are loaded here, but types are filtered only when the caller
            // enumerates.
            return GetAssemblies(path).SelectMany(a => GetTypes(a));
        }

        /// <summary>
        /// Gets the assemblies with the provided path. If the path is an assembly, then the assembly is retrived. If the directory is returned
        /// all assemlies in that directory whose name matches provided _assemblyFilter.
        /// </summary>
        /// <param name="path">Directory or a file.</param>
        /// <returns>IEnumerable(Assemlby)</returns>
        private IEnumerable<Assembly> GetAssemblies(string path)
        {
            IList<Assembly> assemblies = new List<Assembly>();

            if (SearchLoadedAssemblies) {
                // Assembly full names start with the simple name followed by a comma, so "System,"
                // matches only the System assembly while "System." matches every System.*
                // assembly.
                assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !(a.FullName.StartsWith("mscorlib,") 
                                                                               || a.FullName.StartsWith("System,") 
                                                                               || a.FullName.StartsWith("System.") 
                                                                               || a.FullName.StartsWith("Microsoft.")
                                                                               || a.FullName.StartsWith("vshost,"))).ToList();
            }

            // A file path is loaded even if it does not match AssemblyFileNameFilter, and even
            // when SearchDirectories is false.
            if (File.Exists(path)) {
                // LoadFrom throws for a file that is not a valid assembly, and nothing here
                // catches it, so the whole scan fails.
                assemblies.Add(Assembly.LoadFrom(path));
            }

            else if (SearchDirectories && IsDir(path)) {
                var so = SearchDirectoriesRecursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                // A missing or non-directory path is skipped quietly, leaving only the loaded
                // assemblies, if enabled.
                foreach (string file in Directory.GetFiles(path, AssemblyFileNameFilter, so)) {
                    assemblies.Add(Assembly.LoadFrom(file));
                }
            }

            // Distinct removes an assembly found both among the loaded ones and on disk, so each
            // of its types is returned once and no duplicate key is added.
            return assemblies.Distinct();
        }

        private static bool IsDir(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Returns all types that inherit from the provided TBinding type.
        /// </summary>
        private IEnumerable<Type> GetTypes(Assembly assembly)
        {
            // The exception only comes from assembly.GetTypes(); the Where filter runs later,
            // during enumeration, outside this try.
            try {
                // Select all types that inherit the generic type <TBinding>.
                return assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract
                                                                && (t.GetInterfaces().Contains(typeof(TBinding))
                                                                    || t.IsSubclassOf(typeof(TBinding))
                                                                    || t == typeof(TBinding))
                                                                && t.GetCustomAttributes(typeof(IgnoreTypeAttribute), false).Length == 0);
            }
            catch (Exception) {
                // An assembly whose types cannot be loaded, for example with a
                // ReflectionTypeLoadException, adds nothing rather than stopping the scan.
                return new List<Type>();
            }
        }

        #endregion
    }
}

/*
 * Tests the four runtime type loaders, which find concrete implementations of a type parameter,
 * store them under keys from selector functions and create instances from the stored types. The
 * first region checks what each loader stores and creates. The second checks which types match,
 * where assemblies are searched, how one comparer reaches every lookup level and that exceptions
 * reach the caller. Keys and Load are shared helpers, and the types at the end are the fixtures
 * that the searches find or skip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Melmelix.RuntimeTypeLoader.Tests
{
    /// <summary>
    /// One test a job of the loaders, then the search options, keys and error paths they rest on.
    /// </summary>
    public class TypeLoaderTests
    {
        #region Jobs

        [Fact]
        public void TypeLoaderStoresOneTypeAKeyAndCreatesInstances()
        {
            var loader = new TypeLoader<IShape, string>();
            loader.Load(t => t.Name);

            // Keys sorts ordinally, so the check does not depend on discovery order.
            Assert.Equal(new[] { "Circle", "Square" }, Keys(loader));
            Assert.Equal("circle", loader.CreateInstance("Circle").Name);
            // Two calls with one key must give distinct objects, so each call builds a new
            // instance from the stored type.
            Assert.NotSame(loader.CreateInstance("Square"), loader.CreateInstance("Square"));
            // CreateAll gives one instance per stored key, here one per shape.
            Assert.Equal(new[] { "circle", "square" }, loader.CreateAll().Select(s => s.Name).OrderBy(n => n));

            // BaseDirectory is searched with the loaded assemblies left out; a given path is
            // covered by SearchOptionsChooseWhereToLook.
            var fromBaseDirectory = new TypeLoader<IShape, string> { SearchLoadedAssemblies = false };
            fromBaseDirectory.Load(t => t.Name);

            Assert.Equal(new[] { "Circle", "Square" }, Keys(fromBaseDirectory));
        }

        [Fact]
        public void TypeLoaderLoadManyStoresATypeUnderEachKey()
        {
            var loader = new TypeLoader<IShape, string>();
            loader.LoadMany(t => new[] { t.Name, t.Name.ToUpperInvariant() });

            // Each type yields two keys, so there are four entries; "CIRCLE" sorts before "Circle"
            // ordinally because 'I' (0x49) is below 'i' (0x69).
            Assert.Equal(new[] { "CIRCLE", "Circle", "SQUARE", "Square" }, Keys(loader));
            Assert.Equal(typeof(Circle), loader["CIRCLE"]);
            Assert.Equal("square", loader.CreateInstance("SQUARE").Name);
        }

        [Fact]
        public void TypeLoaderListStoresAListOfTypesAKey()
        {
            var loader = new TypeLoaderList<IShape, string>();
            // "all" comes back for every type, so its list collects both, while each name key gets
            // a one-type list.
            loader.Load(t => new[] { "all", t.Name });

            Assert.Equal(new[] { typeof(Circle), typeof(Square) }, loader["all"].OrderBy(t => t.Name));
            Assert.Equal(new[] { "circle", "square" }, loader.CreateInstance("all").Select(s => s.Name).OrderBy(n => n));
            // CreateAll instantiates every list, so each shape appears twice: once under "all" and
            // once under its own name.
            Assert.Equal(new[] { "circle", "circle", "square", "square" }, loader.CreateAll().Select(s => s.Name).OrderBy(n => n));
        }

        [Fact]
        public void TypeLoaderDictionaryStoresGroupThenKeyThenType()
        {
            var loader = new TypeLoaderDictionary<IShape, string>();
            // The group is the direct base type: Circle derives from ShapeBase and Square straight
            // from Object, so each group holds one key.
            loader.Load(t => t.BaseType.Name, t => t.Name);

            Assert.Equal(new[] { "Object", "ShapeBase" }, Keys(loader));
            Assert.Equal(typeof(Circle), loader["ShapeBase"]["Circle"]);
            Assert.Equal("square", loader.CreateInstance("Object", "Square").Name);
            // With only a group, CreateInstance gives key-instance pairs, and the ShapeBase group
            // holds Circle alone.
            Assert.Equal("circle", Assert.Single(loader.CreateInstance("ShapeBase")).Value.Name);
            Assert.Equal(new[] { "circle", "square" }, loader.CreateAll().Select(s => s.Name).OrderBy(n => n));

            var many = new TypeLoaderDictionary<IShape, string>();
            // Both types give "any", but in different groups, so the keys never collide.
            many.LoadMany(t => t.BaseType.Name, t => new[] { t.Name, "any" });

            Assert.Equal(typeof(Square), many["Object"]["any"]);
            Assert.Equal(typeof(Circle), many["ShapeBase"]["any"]);
            Assert.Equal(typeof(Circle), many["ShapeBase"]["Circle"]);
        }

        [Fact]
        public void TypeLoaderDictionaryListStoresGroupThenKeyThenList()
        {
            var loader = new TypeLoaderDictionaryList<IShape, string>();
            // The constant group puts every type in "shapes"; "all" collects both types and each
            // name key holds one.
            loader.Load(t => "shapes", t => new[] { "all", t.Name });

            Assert.Equal(new[] { typeof(Circle), typeof(Square) }, loader["shapes"]["all"].OrderBy(t => t.Name));
            Assert.Equal(typeof(Square), Assert.Single(loader["shapes"]["Square"]));

            // The cast gives access to the instances under each key of the group.
            IDictionary<string, IEnumerable<IShape>> instances = (IDictionary<string, IEnumerable<IShape>>)loader.CreateInstance("shapes");
            Assert.Equal(new[] { "circle", "square" }, instances["all"].Select(s => s.Name).OrderBy(n => n));
            // Four instances: two under "all" plus one under each type's name.
            Assert.Equal(4, loader.CreateAll().Count());
        }

        #endregion

        #region Rules

        [Fact]
        public void OnlyConcreteUnignoredImplementationsAreFound()
        {
            // By interface, TypeLoaderStoresOneTypeAKeyAndCreatesInstances finds Circle and Square
            // only: ShapeBase is abstract, HiddenShape ignored and NotAShape implements nothing.
            var byBaseClass = new TypeLoader<ShapeBase, string>();
            // ShapeBase is abstract, so Circle is its only match.
            byBaseClass.Load(t => t.Name);
            var byConcreteClass = new TypeLoader<Square, string>();
            // A concrete class as the type parameter matches itself.
            byConcreteClass.Load(t => t.Name);
            // Another instance of a generic interface shares its simple name, but is no match.
            var byGenericInterface = new TypeLoader<IHandler<string>, string>();
            // IntHandler implements only IHandler<int>; StringHandler implements both and is the
            // one match for IHandler<string>.
            byGenericInterface.Load(t => t.Name);

            Assert.Equal(new[] { "Circle" }, Keys(byBaseClass));
            Assert.Equal(new[] { "Square" }, Keys(byConcreteClass));
            Assert.Equal(new[] { "StringHandler" }, Keys(byGenericInterface));
        }

        [Fact]
        public void SearchOptionsChooseWhereToLook()
        {
            // A copy of this assembly as "plugin.bin" at the top and as "plugin.dll" one level down.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            string file = Path.Combine(dir, "plugin.bin");
            File.Copy(typeof(Circle).Assembly.Location, file);
            File.Copy(typeof(Circle).Assembly.Location, Path.Combine(dir, "sub", "plugin.dll"));

            try {
                // The defaults find nothing here: the top copy ends in .bin and the .dll copy lies
                // one level down.
                Assert.Empty(Load(dir, l => { }));
                Assert.Equal(new[] { "Circle", "Square" }, Load(dir, l => l.AssemblyFileNameFilter = "*.bin"));
                // Recursion reaches sub/plugin.dll.
                Assert.Equal(new[] { "Circle", "Square" }, Load(dir, l => l.SearchDirectoriesRecursively = true));
                // With directory search off, the recursive flag does nothing and a directory path
                // yields no types.
                Assert.Empty(Load(dir, l => { l.SearchDirectories = false; l.SearchDirectoriesRecursively = true; }));
                // With directory search off, the path is loaded as a file whatever its extension.
                Assert.Equal(new[] { "Circle", "Square" }, Load(file, l => l.SearchDirectories = false));

                // Loaded, top-level and nested copies of one assembly give its types once.
                Assert.Equal(new[] { "Circle", "Square" }, Load(dir, l => {
                    l.SearchLoadedAssemblies = true;
                    l.AssemblyFileNameFilter = "plugin.*";
                    l.SearchDirectoriesRecursively = true;
                }));
            }
            finally {
                // Runs even when an assertion fails, so the copies are removed.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LookupComparerAppliesToEveryLevelAndClearEmpties()
        {
            // The comparer is given once; the asserts below expect it at the group level, at the
            // key level and in the dictionaries CreateInstance returns.
            var loader = new TypeLoader<IShape, string>(StringComparer.OrdinalIgnoreCase);
            loader.Load(t => t.Name);
            var dictionary = new TypeLoaderDictionary<IShape, string>(StringComparer.OrdinalIgnoreCase);
            dictionary.Load(t => "Shapes", t => t.Name);
            var dictionaryList = new TypeLoaderDictionaryList<IShape, string>(StringComparer.OrdinalIgnoreCase);
            dictionaryList.Load(t => "Shapes", t => new[] { t.Name });

            Assert.True(loader.Contains("CIRCLE"));
            Assert.Equal(typeof(Square), loader["square"]);
            Assert.Equal(typeof(Circle), dictionary["SHAPES"]["circle"]);
            Assert.Equal("circle", ((IDictionary<string, IShape>)dictionary.CreateInstance("shapes"))["CIRCLE"].Name);
            Assert.Equal(typeof(Circle), Assert.Single(dictionaryList["shapes"]["CIRCLE"]));
            Assert.Single(((IDictionary<string, IEnumerable<IShape>>)dictionaryList.CreateInstance("shapes"))["SQUARE"]);

            loader.Clear();

            // The loader enumerates its entries, so an empty sequence shows Clear removed them
            // all.
            Assert.Empty(loader);
        }

        [Fact]
        public void ErrorsReachTheCaller()
        {
            var loader = new TypeLoader<IShape, string> { SearchLoadedAssemblies = false };

            // Every type gets the key "same", so the second add throws; the one entry left is the
            // first type stored before the failure.
            Assert.Throws<ArgumentException>(() => loader.Load(typeof(Circle).Assembly.Location, t => "same"));
            Assert.Single(loader);
            // A missing key throws rather than returning null.
            Assert.Throws<KeyNotFoundException>(() => loader.CreateInstance("missing"));

            var faulty = new TypeLoader<IFaulty, string>();
            faulty.Load(t => t.Name);

            // The exception from the constructor reaches the caller with its own type.
            Assert.Throws<InvalidOperationException>(() => faulty.CreateInstance("Faulty"));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Accepts any loader as key-storage pairs, whatever it stores, and lists the keys
        /// ordinally for a fixed order.
        /// </summary>
        private static IEnumerable<string> Keys<TStorage>(IEnumerable<KeyValuePair<string, TStorage>> loader)
        {
            return loader.Select(entry => entry.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Loads IShape keyed by type name from the path, with the loaded assemblies left out
        /// unless the options say otherwise.
        /// </summary>
        private static IEnumerable<string> Load(string path, Action<TypeLoader<IShape, string>> options)
        {
            // Loaded assemblies are left out, so only copies under the path count; options run
            // before Load because they steer the search.
            var loader = new TypeLoader<IShape, string> { SearchLoadedAssemblies = false };
            options(loader);
            loader.Load(path, t => t.Name);
            return Keys(loader);
        }

        #endregion
    }

    #region Types to load

    public interface IShape
    {
        string Name { get; }
    }

    public abstract class ShapeBase : IShape
    {
        public abstract string Name { get; }
    }

    public class Circle : ShapeBase
    {
        public override string Name { get { return "circle"; } }
    }

    public class Square : IShape
    {
        public string Name { get { return "square"; } }
    }

    /// <summary>
    /// Implements IShape, but the attribute keeps it out of every search.
    /// </summary>
    [IgnoreType]
    public class HiddenShape : IShape
    {
        public string Name { get { return "hidden"; } }
    }

    /// <summary>
    /// Has a Name property but implements nothing, so no search finds it.
    /// </summary>
    public class NotAShape
    {
        public string Name { get { return "none"; } }
    }

    public interface IFaulty
    {
    }

    public class Faulty : IFaulty
    {
        public Faulty()
        {
            // Always throws, giving ErrorsReachTheCaller a failing constructor.
            throw new InvalidOperationException("constructor failed");
        }
    }

    public interface IHandler<T>
    {
    }

    /// <summary>
    /// Shares the generic definition with StringHandler but not its type argument.
    /// </summary>
    public class IntHandler : IHandler<int>
    {
    }

    public class StringHandler : IHandler<string>, IHandler<int>
    {
    }

    #endregion
}

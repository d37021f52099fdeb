/*
 * Loads greeter implementations at run time, keyed by each type's name with "Greeter" removed,
 * then greets through each language name it finds and through every loaded type. Load must run
 * before Contains, CreateInstance and CreateAll, which read what it stored.
 */
using System;
using System.Linq;
using Melmelix.RuntimeTypeLoader;

namespace Melmelix.RuntimeTypeLoader.Example
{
    /// <summary>
    /// Loads every IGreeter of this program by the first part of its name and greets with each.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var greeters = new TypeLoader<IGreeter, string>(StringComparer.OrdinalIgnoreCase);
            // EnglishGreeter becomes the key "English"; the OrdinalIgnoreCase comparer passed
            // above lets the lowercase "english" below match it.
            greeters.Load(t => t.Name.Replace("Greeter", ""));

            // "silent" takes the else branch when the IgnoreType attribute keeps SilentGreeter out
            // of the loader.
            foreach (string language in new[] { "english", "french", "silent" }) {
                if (greeters.Contains(language)) {
                    Console.WriteLine(language + ": " + greeters.CreateInstance(language).Greet("world"));
                }
                else {
                    Console.WriteLine(language + ": not loaded");
                }
            }

            Console.WriteLine("all: " + string.Join(", ", greeters.CreateAll().Select(g => g.Greet("all"))));
        }
    }

    public interface IGreeter
    {
        string Greet(string name);
    }

    public class EnglishGreeter : IGreeter
    {
        public string Greet(string name) { return "Hello, " + name + "!"; }
    }

    public class FrenchGreeter : IGreeter
    {
        public string Greet(string name) { return "Bonjour, " + name + " !"; }
    }

    [IgnoreType]
    public class SilentGreeter : IGreeter
    {
        public string Greet(string name) { return "..."; }
    }
}

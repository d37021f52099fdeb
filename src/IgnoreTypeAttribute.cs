using System;

namespace Melmelix.RuntimeTypeLoader
{
    /// <summary>
    /// Use to identify Types that shouldn't be loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class IgnoreTypeAttribute : Attribute
    {
    }
}

/*
 * Support types in these namespaces: a CultureInfo that takes its name from one culture but
 * answers formatting lookups from another provider, a property read helper, and a declaration of
 * the IgnoresAccessChecksTo attribute.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace YamlDotNet
{
    sealed class CultureInfoAdapter : CultureInfo
    {
        readonly IFormatProvider provider;

        public CultureInfoAdapter(CultureInfo baseCulture, IFormatProvider provider)
            : base(baseCulture.Name)
        {
            this.provider = provider;
        }

        /// <summary>
        /// Every format request goes to the supplied provider. The base culture contributes only
        /// its name.
        /// </summary>
        public override object GetFormat(Type formatType) => provider.GetFormat(formatType);
    }
}

namespace YamlDotNet
{
    static class PropertyInfoExtensions
    {
        /// <summary>
        /// The null argument reads a property that takes no index.
        /// </summary>
        public static object ReadValue(this PropertyInfo property, object target) => property.GetValue(target, null);
    }
}

namespace System.Runtime.CompilerServices
{
    // The runtime recognizes this attribute by its full name, so declaring it locally is enough.
    // Each instance names one assembly whose non-public members this assembly may access.
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    #pragma warning disable
    sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) {}
    }
}

/*
 * Maps a shell class name to a SpecialRegistryClass member by collecting the enum members tagged
 * with SpecialClassKeyAttribute and matching their keys against ClassName. Lazy defers this lookup
 * so it runs once, on first use.
 */
using System;
using System.Collections.Generic;

namespace RenraVan
{
    public class ClassRegistration
    {
        public string ClassName { get; set; }
        private readonly Lazy<SpecialRegistryClass> lazySpecialRegistryClass;

        public ClassRegistration(string className)
        {
            this.ClassName = className;
            this.lazySpecialRegistryClass = new Lazy<SpecialRegistryClass>(this.DetermineSpecialRegistryClass);
        }
        private SpecialRegistryClass DetermineSpecialRegistryClass()
        {
            var specialClassLookup = new Dictionary<string, SpecialRegistryClass>();
            foreach (SpecialRegistryClass value in Enum.GetValues(typeof(SpecialRegistryClass)))
            {
                var specialClassKeyAttribute = value.GetAttribute<SpecialClassKeyAttribute>();
                if (specialClassKeyAttribute != null)
                {
                    // If two members share a key, the later one in enum order wins.
                    specialClassLookup[specialClassKeyAttribute.SpecialClassKey] = value;
                }
            }

            var specialRegistryClass = SpecialRegistryClass.None;
            // On a miss TryGetValue overwrites the variable with the enum's default value, and a
            // null ClassName throws ArgumentNullException.
            specialClassLookup.TryGetValue(this.ClassName, out specialRegistryClass);

            return specialRegistryClass;
        }
    }
}

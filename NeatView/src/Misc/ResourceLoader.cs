/*
 * Merges an assembly's resource dictionaries into the application resources, at most once per
 * assembly full name. Plain ResourcePath attributes are loaded and merged directly.
 * SkinResourcePath attributes first register each skin and dictionary with AppSkin, then add one
 * SkinResourceDictionary per skin, whose contents AppSkin decides to load or not.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace NeatView.Misc
{
    public static class ResourceLoader
    {
        // Assemblies whose resources have already been loaded. A duplicate skin merge would mean duplicate
        // resource keys and DynamicResource lookups resolving to the wrong instance. Once is enough.
        private static readonly HashSet<string> Loaded = new HashSet<string>(StringComparer.Ordinal);

        public static void LoadAssemblyResources(Assembly assembly)
        {
            // HashSet.Add returns false for a name seen before, so repeat calls and null
            // assemblies return without merging anything.
            if (assembly == null || !Loaded.Add(assembly.FullName))
                return;

            // Regular dictionaries go in first; in WPF, a later merged dictionary wins on a key
            // clash, so skin entries override them.
            LoadRegularResources(assembly);
            LoadSkinResources(assembly);
        }

        private static void LoadSkinResources(Assembly assembly)
        {
            var skinAttributes = assembly.GetCustomAttributes(typeof(SkinResourcePath), false)
                .OfType<SkinResourcePath>().ToList();
            if (skinAttributes.Count == 0)
                return;

            var assemblyName = assembly.GetName().Name;

            // Register first so the display list is complete before any dictionary is created.
            foreach (var skin in skinAttributes)
            {
                AppSkin.Current.RegisterSkin(skin.Name, skin.BaseSkin);
                AppSkin.Current.RegisterDictionary(assemblyName, skin.Name);
            }

            foreach (var skin in skinAttributes)
            {
                // Builds a pack-style relative URI: assembly "Foo" with path "Skins/Dark.xaml"
                // gives "/Foo;component/Skins/Dark.xaml".
                var uri = new Uri("/" + assemblyName + ";component/" + skin.Path, UriKind.Relative);
                // Setting SkinSource at once checks AppSkin, so only the active skin's dictionary
                // actually loads content.
                Application.Current.Resources.MergedDictionaries.Add(new SkinResourceDictionary(assemblyName, skin.Name)
                {
                    SkinSource = uri
                });
            }
        }

        private static void LoadRegularResources(Assembly assembly)
        {
            // SkinResourcePath derives from ResourcePath, so the query also returns skin
            // attributes; the filter keeps them out of this unconditional merge.
            var attributes = assembly.GetCustomAttributes(typeof(ResourcePath), false)
                .OfType<ResourcePath>().Where(a => !(a is SkinResourcePath));
            foreach (var attribute in attributes)
            {
                var uri = new Uri("/" + assembly.GetName().Name + ";component/" + attribute.Path, UriKind.Relative);
                // A component whose root is not a ResourceDictionary is skipped.
                if (Application.LoadComponent(uri) is ResourceDictionary content)
                    Application.Current.Resources.MergedDictionaries.Add(content);
            }
        }
    }
}

using System;

namespace NeatView.Misc
{
    /// <summary>
    /// AllowMultiple lets one assembly declare several dictionaries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ResourcePath : Attribute
    {
        public ResourcePath(string path)
        {
            this.Path = path;
        }

        public string Path { get; }
    }

    /// <summary>
    /// This derives from ResourcePath, so the plain resource loader must filter skin entries out of
    /// its list.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class SkinResourcePath : ResourcePath
    {
        // base is the resource dictionary skin that acts as the base for this skin.
        public SkinResourcePath(string name, string path, string baseSkin = null)
            : base(path)
        {
            Name = name;
            BaseSkin = baseSkin;
        }

        // name is the skin name.
        public string Name { get; }

        // base is the resource dictionary skin file name that acts as the base for this skin.
        public string BaseSkin { get; }
    }
}

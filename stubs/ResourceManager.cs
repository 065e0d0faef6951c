// Stand-in for the Proshot resource loader: loads a named resource embedded in the assembly whose
// code created the Resourcer. A name that is not there gives null.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Proshot.ResourceManager
{
    public enum LoadMethod
    {
        FromCurrentCode,
    }

    public class Resourcer
    {
        private readonly Assembly m_assembly;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Resourcer(LoadMethod loadMethod)
        {
            m_assembly = Assembly.GetCallingAssembly();
        }

        // The build names a resource after its folder, so "x.ico" matches "OSDUtility.res.x.ico".
        private Stream Open(string name)
        {
            foreach (string resource in m_assembly.GetManifestResourceNames())
            {
                if (resource == name || resource.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
                {
                    return m_assembly.GetManifestResourceStream(resource);
                }
            }
            return null;
        }

        public Icon LoadIcon(string name)
        {
            Stream stream = Open(name);
            return (stream == null) ? null : new Icon(stream);
        }

        public Image LoadImage(string name)
        {
            Stream stream = Open(name);
            return (stream == null) ? null : Image.FromStream(stream);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Example
{
    /// <summary>
    /// Another game in this process: its own load context with its own copies of the stand-in
    /// host, the plug-in and this example, so its statics are its own. Harmony stays shared from
    /// the default context, as it cannot load twice; only BCL types cross between the two.
    /// </summary>
    public sealed class Peer
    {
        readonly Context context;

        public Peer(params Assembly[] alsoOwn) : this(AppContext.BaseDirectory, alsoOwn) { }

        /// <summary>A peer whose mod loader finds the plug-in, and what lies beside it, in its own folder.</summary>
        public Peer(string pluginFolder, params Assembly[] alsoOwn)
        {
            HashSet<string> own = new HashSet<string> { "Stubs", "IndustrialGoldSafe", "Example" };
            foreach (Assembly assembly in alsoOwn) own.Add(assembly.GetName().Name);
            context = new Context(own, OwnPlugin(pluginFolder));
        }

        // Harmony finds a patch method again by its module's version id, so each peer's copy of the
        // plug-in gets an id of its own, in a folder of its own with the bundles beside it.
        static string OwnPlugin(string pluginFolder)
        {
            string folder = Path.Combine(Path.GetTempPath(), "IndustrialGoldSafe.Peers", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string bundle in Directory.GetFiles(pluginFolder, "industrialgold*_assets")) File.Copy(bundle, Path.Combine(folder, Path.GetFileName(bundle)));
            byte[] image = File.ReadAllBytes(Path.Combine(pluginFolder, "IndustrialGoldSafe.dll"));
            byte[] version;
            using (PEReader pe = new PEReader(new MemoryStream(image)))
            {
                MetadataReader metadata = pe.GetMetadataReader();
                version = metadata.GetGuid(metadata.GetModuleDefinition().Mvid).ToByteArray();
            }
            byte[] fresh = Guid.NewGuid().ToByteArray();
            for (int at = 0; at + version.Length <= image.Length; at++)
                if (image.AsSpan(at, version.Length).SequenceEqual(version)) fresh.CopyTo(image, at);
            File.WriteAllBytes(Path.Combine(folder, "IndustrialGoldSafe.dll"), image);
            return folder;
        }

        /// <summary>Runs a static method of this peer's copy of the type.</summary>
        public object Call(string typeName, string method, params object[] args)
        {
            foreach (string name in context.Own)
            {
                Type type = context.LoadFromAssemblyName(new AssemblyName(name)).GetType(typeName);
                if (type == null) continue;
                try
                {
                    return type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            throw new MissingMethodException(typeName, method);
        }

        sealed class Context : AssemblyLoadContext
        {
            internal readonly HashSet<string> Own;
            readonly string pluginFolder;

            internal Context(HashSet<string> own, string pluginFolder)
            {
                Own = own;
                this.pluginFolder = pluginFolder;
            }

            protected override Assembly Load(AssemblyName name)
            {
                if (!Own.Contains(name.Name)) return null;
                return LoadFromAssemblyPath(Path.Combine(name.Name == "IndustrialGoldSafe" ? pluginFolder : AppContext.BaseDirectory, name.Name + ".dll"));
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            context = new Context(own, pluginFolder);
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

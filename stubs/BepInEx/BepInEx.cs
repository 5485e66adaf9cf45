// Stand-in for BepInEx 5: the plug-in base class and attributes, paths, logging (console and
// BepInEx/LogOutput.log), the preloader that runs patchers over the game's assemblies before they
// load, and the chainloader that starts the plug-ins in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo {
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        /// <summary>
        /// A class without BepInPlugin fails here with a NullReferenceException, and a GUID missing
        /// from PluginInfos fails with a KeyNotFoundException. BepInEx 5 throws its own error for
        /// the missing attribute and builds a new PluginInfo for a plug-in the chainloader did not
        /// register. It also gives each plug-in a Config file, which this stub lacks.
        /// </summary>
        protected BaseUnityPlugin() {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths {
        public static string BepInExRootPath { get; internal set; }
        public static string ManagedPath { get; internal set; }
        public static string PatcherPluginPath { get; internal set; }
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
    }
}

namespace BepInEx.Logging {
    public static class Logger {
        static TextWriter file;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(string line) {
            Console.WriteLine(line);
            if (Paths.BepInExRootPath == null) return;
            file ??= new StreamWriter(new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            file.WriteLine(line);
        }
    }

    public sealed class ManualLogSource {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Logger.Write($"[Info   :{source,10}] {data}");
        public void LogError(object data) => Logger.Write($"[Error  :{source,10}] {data}");
    }
}

namespace BepInEx.Preloader {
    public static class Preloader {
        /// <summary>
        /// Sets the paths under the game folder, resolves assemblies that are not the host's own from
        /// the game's folders, and runs each patcher over its TargetDLLs from Managed/, loading the
        /// result before anything else touches it.
        /// </summary>
        public static void Run(string gameRoot) {
            Paths.BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            Paths.ManagedPath = Path.Combine(gameRoot, "Managed");
            Paths.PatcherPluginPath = Path.Combine(Paths.BepInExRootPath, "patchers");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ??
                new[] { Paths.ManagedPath, Paths.PatcherPluginPath, Paths.PluginPath }
                    .SelectMany(folder => Directory.GetFiles(folder, name.Name + ".dll", SearchOption.AllDirectories))
                    .Select(context.LoadFromAssemblyPath).FirstOrDefault();

            var log = Logger.CreateLogSource("Preloader");
            var patchers = Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories)
                .SelectMany(file => Assembly.LoadFrom(file).GetTypes())
                .Where(type => type.GetMethod("Patch", new[] { typeof(AssemblyDefinition) }) != null).ToList();
            IEnumerable<string> Targets(Type patcher) => (IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null);
            foreach (string target in patchers.SelectMany(Targets).Distinct()) {
                using var assembly = AssemblyDefinition.ReadAssembly(Path.Combine(Paths.ManagedPath, target));
                foreach (var patcher in patchers.Where(p => Targets(p).Contains(target))) {
                    try {
                        patcher.GetMethod("Patch").Invoke(null, new object[] { assembly });
                    } catch (TargetInvocationException e) {
                        log.LogError("Patcher " + patcher.FullName + " failed on " + target + ": " + e.InnerException);
                    }
                }
                var patched = new MemoryStream();
                assembly.Write(patched);
                patched.Position = 0;
                AssemblyLoadContext.Default.LoadFromStream(patched);
            }
        }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every dll under the plug-ins folder and starts each plug-in on its own game object
        /// once its dependencies have started; one whose hard dependency is missing is skipped.
        /// </summary>
        public static void Start() {
            var log = Logger.CreateLogSource("BepInEx");
            var pending = new List<(Type type, BepInPlugin metadata, string location)>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)) {
                Type[] types;
                try {
                    var assembly = Assembly.LoadFrom(file);
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                } catch (Exception e) {
                    log.LogError("Could not load " + file + ": " + e.Message);
                    continue;
                }
                foreach (Type type in types)
                    if (type != null && type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin metadata)
                        pending.Add((type, metadata, file));
            }
            bool Ready(Type type) => type.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID) ||
                d.Flags == BepInDependency.DependencyFlags.SoftDependency && !pending.Any(p => p.metadata.GUID == d.DependencyGUID));
            // An exception thrown by a plug-in's constructor is not caught here, so it ends Start.
            // BepInEx 5 logs the error and goes on with the remaining plug-ins.
            for (int i; (i = pending.FindIndex(p => Ready(p.type))) >= 0;) {
                var (type, metadata, location) = pending[i];
                pending.RemoveAt(i);
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                PluginInfos[metadata.GUID] = new PluginInfo { Location = location };
                // Each plug-in gets its own game object named after it. BepInEx 5 adds every
                // plug-in as a component of one shared manager object.
                new GameObject(metadata.Name).AddComponent(type);
            }
            foreach (var p in pending) log.LogError($"Skipping [{p.metadata.Name}]: a hard dependency is missing.");
        }
    }
}

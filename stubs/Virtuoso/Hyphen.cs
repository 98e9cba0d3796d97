/*
 * Stand-in for the Miranda IM host's Hyphen .NET plug-in loader (Virtuoso.Hyphen.Mini and the
 * updater glue): just the members xJuick calls. The loader itself is not rebuilt; the example host
 * in stubs/ExampleHost plays its part.
 */
using System;
using Virtuoso.Miranda.Plugins.Infrastructure;

namespace Virtuoso.Hyphen.Mini
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class LoaderOptionsAttribute : Attribute
    {
        public LoaderOptionsAttribute(string requiredVersion)
        {
            RequiredVersion = requiredVersion;
        }

        public string RequiredVersion { get; }
    }

    public abstract class StandalonePlugin
    {
        public abstract Guid[] PluginInterfaces { get; }
        public abstract string AuthorEmail { get; }
        public abstract string Copyright { get; }
        public abstract int ReplacesDefaultModule { get; }
        public abstract Guid UUID { get; }
        public abstract string Author { get; }
        public abstract string Description { get; }
        public abstract bool HasOptions { get; }
        public abstract Uri HomePage { get; }
        public abstract string Name { get; }
        public abstract Version Version { get; }

        public MirandaContext Context
        {
            get { return MirandaContext.Current; }
        }

        /// <summary>
        /// Called by the loader once the plug-in class is created; pPluginLink is the host's
        /// PLUGINLINK pointer.
        /// </summary>
        protected virtual void Load(IntPtr pPluginLink)
        {
        }
    }
}

namespace Virtuoso.Miranda.Plugins.ThirdParty.Updater
{
    using Virtuoso.Hyphen.Mini;

    public class Update
    {
        public Update(StandalonePlugin plugin, Uri fileUrl, Uri versionUrl, string versionPrefix)
        {
            Plugin = plugin;
            FileUrl = fileUrl;
            VersionUrl = versionUrl;
            VersionPrefix = versionPrefix;
        }

        public StandalonePlugin Plugin { get; }
        public Uri FileUrl { get; }
        public Uri VersionUrl { get; }
        public string VersionPrefix { get; }
    }

    /// <summary>
    /// Talks to the host's Updater plug-in through its "Update/Register" service.
    /// </summary>
    public static class UpdaterPlugin
    {
        public const string MS_UPDATE_REGISTER = "Update/Register";

        public static bool IsUpdateSupported()
        {
            return ServiceManager.ServiceExists(MS_UPDATE_REGISTER);
        }

        public static void RegisterForUpdate(Update update)
        {
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(update);
            try
            {
                MirandaContext.Current.CallService(MS_UPDATE_REGISTER, IntPtr.Zero, System.Runtime.InteropServices.GCHandle.ToIntPtr(handle));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}

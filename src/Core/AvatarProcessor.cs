/*
 * Fetches users' avatars over HTTP from the site's avatar address and keeps them in the avatars
 * folder of the profile. A request for an avatar not yet cached is queued; Process downloads the
 * queue in the background and hands each file to the callbacks that asked for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using xJuick.Sites;

namespace xJuick.Core
{
    delegate void AvatarCallback(string userName, string avatarPath);

    class AvatarProcessor
    {
        private readonly ISite site;
        private readonly Dictionary<string, List<AvatarCallback>> queue = new Dictionary<string, List<AvatarCallback>>();

        public AvatarProcessor(ISite site)
        {
            this.site = site;
        }

        string PathOf(string name)
        {
            return Path.Combine(Settings.AvatarsDirectory, site.Name + "_" + Uri.EscapeDataString(name) + ".png");
        }

        /// <summary>
        /// The cached file of the user's avatar, or null when it still has to be fetched; then the
        /// callback, if any, gets the file once Process has fetched it.
        /// </summary>
        public string GetUserAvatar(string name, AvatarCallback callback)
        {
            string path = PathOf(name);
            if (File.Exists(path))
                return path;
            lock (queue)
            {
                List<AvatarCallback> callbacks;
                if (!queue.TryGetValue(name, out callbacks))
                    queue[name] = callbacks = new List<AvatarCallback>();
                if (callback != null)
                    callbacks.Add(callback);
            }
            return null;
        }

        /// <summary>
        /// Starts fetching the queued avatars on a background thread.
        /// </summary>
        public Thread Process()
        {
            Dictionary<string, List<AvatarCallback>> work;
            lock (queue)
            {
                work = new Dictionary<string, List<AvatarCallback>>(queue);
                queue.Clear();
            }
            var thread = new Thread(() => Fetch(work)) { IsBackground = true };
            thread.Start();
            return thread;
        }

        void Fetch(Dictionary<string, List<AvatarCallback>> work)
        {
            Directory.CreateDirectory(Settings.AvatarsDirectory);
            foreach (var entry in work)
            {
                string path = PathOf(entry.Key);
                try
                {
                    using (var client = new WebClient())
                        client.DownloadFile(string.Format(site.AvatarUrl, Uri.EscapeDataString(entry.Key)), path);
                }
                catch (WebException)
                {
                    File.Delete(path);
                    continue;
                }
                foreach (AvatarCallback callback in entry.Value)
                    callback(entry.Key, path);
            }
        }
    }
}

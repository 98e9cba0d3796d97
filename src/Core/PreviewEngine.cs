/*
 * Holds one preview engine: a display name, a URL format string that ImagePreview fills with the
 * encoded image URL at {0}, and an enabled flag. It has a parameterless constructor and settable
 * properties alongside the full constructor.
 */
using System;

namespace xJuick.Core
{
    [Serializable]
    public class PreviewEngine
    {
        private string name;
        private string url;
        private bool enabled;

        public PreviewEngine()
        {
        }

        public PreviewEngine(string name, string url, bool enabled)
        {
            this.name = name;
            this.url = url;
            this.enabled = enabled;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Url
        {
            get { return url; }
            set { url = value; }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public PreviewEngine Clone()
        {
            return new PreviewEngine(name, url, enabled);
        }
    }
}

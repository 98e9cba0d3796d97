/*
 * Shows and hides one shared PreviewForm, created in the static constructor, at a given screen
 * position. The form's Url is set either to the image URL itself or to that URL wrapped by the
 * current preview engine's format string.
 */
using System;
using xJuick.UI;
using System.IO;
using System.Windows.Forms;
using System.Web;

namespace xJuick.Core
{
    static class ImagePreview
    {
        private static PreviewForm pForm;
        private static string[] imageTypes;

        static ImagePreview()
        {
            pForm = new PreviewForm();
            imageTypes = new [] { ".jpg", ".png", ".gif" };
        }

        public static bool IsImage(string url)
        {
            // Path.GetExtension keeps any query string, so "x.jpg?s=1" yields ".jpg?s=1" and is
            // not counted as an image.
            string ext = Path.GetExtension(url);
            for (int i = 0, l = imageTypes.Length; i < l; i++)
                if (imageTypes[i].Equals(ext, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            return false;
        }

        public static void Show(int x, int y, string url)
        {
            pForm.Left = x;
            pForm.Top = y;
            if (!pForm.Visible)
                pForm.Show();
            string engine = Settings.Instance.PreviewEngine.Url;
            pForm.Url = engine.Equals("{0}") ? url : string.Format(engine, HttpUtility.UrlEncode(url));
        }

        public static void Hide()
        {
            if (pForm.Visible)
                pForm.Hide();
        }
    }
}

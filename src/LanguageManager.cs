using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using MELRELIX.Properties;

namespace MELRELIX
{
    /// <summary>
    /// Texts from the Strings tables: the neutral table is Chinese, en-US is English, and any other
    /// culture reads Chinese.
    /// </summary>
    internal static class LanguageManager
    {
        private static readonly ResourceManager Strings = new ResourceManager("MELRELIX.Strings", typeof(LanguageManager).Assembly);
        private static CultureInfo currentCulture = CultureInfo.InvariantCulture;

        public static void SetLanguage(string cultureName)
        {
            currentCulture = cultureName == "en-US" ? new CultureInfo("en-US") : CultureInfo.InvariantCulture;
            // Saved so that both forms start in this language next time.
            Settings.Default.Language = cultureName;
            Settings.Default.Save();
        }

        public static string GetString(string key)
        {
            return Strings.GetString(key, currentCulture);
        }

        public static void ApplyLanguageToForm(Form form)
        {
            ApplyText(form, form.Name + "_Text");
            ApplyLanguageToControls(form.Name, form.Controls);
        }

        private static void ApplyLanguageToControls(string formName, Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                ApplyText(control, formName + "_" + control.Name + "_Text");
                ApplyLanguageToControls(formName, control.Controls);
            }
        }

        private static void ApplyText(Control control, string key)
        {
            string text = GetString(key);
            if (text != null)
            {
                control.Text = text;
            }
        }
    }
}

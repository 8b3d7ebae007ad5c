using System;
using System.Windows;

namespace DT_3383New
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Swaps the language strings: "en-US" gives English, anything else Chinese.
        /// </summary>
        public static void UpdateCulture(string culture)
        {
            string lang = culture == "en-US" ? "en-US" : "zh-CN";
            ResourceDictionary dict = new ResourceDictionary();
            dict.Source = new Uri("pack://application:,,,/src/Lang/" + lang + ".xaml");
            Current.Resources.MergedDictionaries.Clear();
            Current.Resources.MergedDictionaries.Add(dict);
        }
    }
}

/*
 * Lists the selectable UI languages and swaps the application's string resources at run time.
 * Apply replaces the language dictionary among Application.Current's merged dictionaries and then
 * raises LanguageChanged; Text looks a key up in the application resources.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using DalbeLix.Wpf.Models;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class LocalizationService
    {
        public ObservableCollection<OptionItem<string>> Languages { get; private set; }

        public event EventHandler LanguageChanged;

        public LocalizationService()
        {
            Languages = new ObservableCollection<OptionItem<string>>
            {
                new OptionItem<string>("简体中文", "zh-CN"),
                new OptionItem<string>("繁體中文", "zh-TW"),
                new OptionItem<string>("English", "en-US")
            };
        }

        public void Apply(string culture)
        {
            // Setting Source loads the XAML at once, so an unknown culture throws here, before the
            // current strings are removed.
            var dictionary = new ResourceDictionary { Source = new Uri("Languages/Strings." + culture + ".xaml", UriKind.Relative) };
            var merged = Application.Current.Resources.MergedDictionaries;
            // Walking backwards keeps the indices valid while every earlier language dictionary is
            // removed.
            for (int i = merged.Count - 1; i >= 0; i--)
            {
                if (merged[i].Source != null && merged[i].Source.OriginalString.Contains("Languages/Strings.")) merged.RemoveAt(i);
            }
            merged.Add(dictionary);
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public static string Text(string key)
        {
            object resource = Application.Current?.TryFindResource(key);
            // When there is no application or no matching resource, the key itself is returned.
            return resource != null ? resource.ToString() : key;
        }
    }
}

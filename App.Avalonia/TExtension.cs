/*
 * Supplies a XAML value that binds to the translator's Language property and turns each delivered
 * value into the text for one fixed key. The lookup therefore reruns whenever the binding delivers
 * a new Language value.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Nfc.Core.Localization;

namespace App.Avalonia
{
    public sealed class TExtension : MarkupExtension
    {
        public TExtension(string key) { Key = key; }
        public string Key { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new Binding("Language")
            {
                Source = Translator.Instance,
                Mode = BindingMode.OneWay,
                Converter = KeyConverter.Instance,
                ConverterParameter = Key,
            };
        }

        private sealed class KeyConverter : IValueConverter
        {
            public static KeyConverter Instance { get; } = new();
            /// <summary>
            /// The incoming Language value is ignored and only triggers the lookup. The key arrives
            /// as the converter parameter set in ProvideValue.
            /// </summary>
            public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
                => Translator.Instance.Get((string?)parameter);
            /// <summary>
            /// The binding is OneWay, so nothing writes back; DoNothing leaves the source
            /// untouched.
            /// </summary>
            public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
                => BindingOperations.DoNothing;
        }
    }
}

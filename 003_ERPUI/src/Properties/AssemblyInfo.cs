using System.Windows;

// The default templates of AutoCompleteTextBox, DateRangeControl and DialogHost are in
// Themes/Generic.xaml of this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

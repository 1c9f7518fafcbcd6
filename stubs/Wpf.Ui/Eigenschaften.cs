// Stand-in for the WPF-UI library (NuGet WPF-UI), written from its use in ERechnung.App: the XAML namespace
// that ERechnung.App's files name (xmlns:ui="http://schemas.lepo.co/wpfui/2022/xaml") points at the stand-in's namespaces.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

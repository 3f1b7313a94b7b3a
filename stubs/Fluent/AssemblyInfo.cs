// Stand-in for Fluent.Ribbon's XAML namespace mapping (urn:fluent-ribbon; clr-namespace:Fluent;assembly=Fluent works as well).
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

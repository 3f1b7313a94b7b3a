/*
 * XAML markup extension that builds a ToolTipContentControl from Header and Body. These are set
 * either positionally through the two-argument constructor or as named properties. Each
 * ProvideValue call creates a new control, so every use gets its own instance.
 */
using TeldaVan.Controls;
using System;
using System.Windows.Markup;

namespace TeldaVan.Converters
{
    public class ToolTipExtension : MarkupExtension
            {
                public ToolTipExtension() { }

                public ToolTipExtension(string header, string body)
                {
                    Header = header;
                    Body = body;
                }

                public override object ProvideValue(IServiceProvider serviceProvider)
                {
                    return new ToolTipContentControl { Header = Header, Body = Body };
                }

                public string Header { get; set; }
                public string Body { get; set; }
            }
}

// Stand-in for the WPF control of OxyPlot (OxyPlot.Wpf), which the package registry does not serve.
// A plain control that holds its PlotModel and draws nothing; no renderer is rebuilt. It lives in
// its own assembly because the XAML compiler ignores an XmlnsDefinition of the assembly it compiles.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        public PlotModel? Model
        {
            get => (PlotModel?)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}

using System.Windows;
using System.Windows.Data;

namespace ERP.UI.Framework
{
    /// <summary>
    /// Evaluates a binding (e.g. the display member path) against any item and returns the value
    /// as text.
    /// </summary>
    public class BindingEvaluator : FrameworkElement
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(BindingEvaluator), new FrameworkPropertyMetadata(null));

        public BindingEvaluator(Binding binding)
        {
            ValueBinding = binding;
        }

        public Binding ValueBinding { get; }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string Evaluate(object dataItem)
        {
            DataContext = dataItem;
            SetBinding(ValueProperty, ValueBinding);
            return Value?.ToString();
        }
    }
}

/*
 * A content control that exposes dependency properties for its template to bind to. It has content
 * slots for functions, help and information, an entity title, a functions panel height, and
 * visibility switches for the add, edit, delete, clone and help elements. The two overrides call
 * only the base implementation, so the control adds no behaviour beyond storing these values.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Framework
{

    public class EntityView : ContentControl
    {
        /// <summary>
        /// FunctionsContent, HelpContent and InformationContent are typed object, so a slot can
        /// hold a UI element or a data item, and each defaults to null.
        /// </summary>
        public static readonly DependencyProperty FunctionsContentProperty = DependencyProperty.Register("FunctionsContent", typeof(object), typeof(EntityView), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty HelpContentProperty = DependencyProperty.Register("HelpContent", typeof(object), typeof(EntityView), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty InformationContentProperty = DependencyProperty.Register("InformationContent", typeof(object), typeof(EntityView), new FrameworkPropertyMetadata(null));
        /// <summary>
        /// The default must be a double value, because registration rejects a default whose type
        /// differs from the property type; an integer literal here would throw.
        /// </summary>
        public static readonly DependencyProperty FunctionsPanelHeightProperty = DependencyProperty.Register("FunctionsPanelHeight", typeof(double), typeof(EntityView), new FrameworkPropertyMetadata(double.NaN));
        /// <summary>
        /// Defaults to an empty string rather than null, so the title reads as empty text until one
        /// is set.
        /// </summary>
        public static readonly DependencyProperty EntityTitleProperty = DependencyProperty.Register("EntityTitle", typeof(string), typeof(EntityView), new FrameworkPropertyMetadata(string.Empty));
        /// <summary>
        /// Add, edit and delete default to visible, while clone and help default to collapsed and
        /// must be switched on per view.
        /// </summary>
        public static readonly DependencyProperty AddButtonVisibilityProperty = DependencyProperty.Register("AddButtonVisibility", typeof(Visibility), typeof(EntityView), new FrameworkPropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty EditButtonVisibilityProperty = DependencyProperty.Register("EditButtonVisibility", typeof(Visibility), typeof(EntityView), new FrameworkPropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty DeleteButtonVisibilityProperty = DependencyProperty.Register("DeleteButtonVisibility", typeof(Visibility), typeof(EntityView), new FrameworkPropertyMetadata(Visibility.Visible));
        /// <summary>
        /// Unlike its siblings, this one is registered with RegisterAttached, yet the wrapper
        /// property below reads and writes it on this control itself.
        /// </summary>
        public static readonly DependencyProperty CloneButtonVisibilityProperty = DependencyProperty.RegisterAttached("CloneButtonVisibility", typeof(Visibility), typeof(EntityView), new FrameworkPropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty HelpVisibilityProperty = DependencyProperty.Register("HelpVisibility", typeof(Visibility), typeof(EntityView), new FrameworkPropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Each wrapper only forwards to GetValue or SetValue, because bindings, styles and
        /// templates set the dependency property directly and would skip any extra logic placed in
        /// the accessors.
        /// </summary>
        public object FunctionsContent
        {
            get
            {
                return this.GetValue(FunctionsContentProperty);
            }
            set
            {
                this.SetValue(FunctionsContentProperty, value);
            }
        }
        public object HelpContent
        {
            get
            {
                return GetValue(HelpContentProperty);
            }
            set
            {
                SetValue(HelpContentProperty, value);
            }
        }
        public object InformationContent
        {
            get { return GetValue(InformationContentProperty); }
            set { SetValue(InformationContentProperty, value); }
        }
        public string EntityTitle
        {
            get { return (string)GetValue(EntityTitleProperty); }
            set { SetValue(EntityTitleProperty, value); }
        }
        public Visibility AddButtonVisibility
        {
            // This cast cannot fail, since the registered type only admits Visibility values.
            get { return (Visibility)GetValue(AddButtonVisibilityProperty); }
            set { SetValue(AddButtonVisibilityProperty, value); }
        }
        public Visibility EditButtonVisibility
        {
            get { return (Visibility)GetValue(EditButtonVisibilityProperty); }
            set { SetValue(EditButtonVisibilityProperty, value); }
        }
        public Visibility DeleteButtonVisibility
        {
            get { return (Visibility)GetValue(DeleteButtonVisibilityProperty); }
            set { SetValue(DeleteButtonVisibilityProperty, value); }
        }
        public Visibility CloneButtonVisibility

        {
            get { return (Visibility)GetValue(CloneButtonVisibilityProperty); }
            set { SetValue(CloneButtonVisibilityProperty, value); }
        }
        public Visibility HelpVisibility
        {
            get { return (Visibility)GetValue(HelpVisibilityProperty); }
            set { SetValue(HelpVisibilityProperty, value); }
        }


        /// <summary>
        /// NaN (the default) sizes the functions panel to its content.
        /// </summary>
        public double FunctionsPanelHeight
        {
            get
            {
                return (double)this.GetValue(FunctionsPanelHeightProperty);
            }
            set
            {
                this.SetValue(FunctionsPanelHeightProperty, value);
            }
        }

        /// <summary>
        /// Forwards to the base implementation and adds nothing to initialization.
        /// </summary>
        public override void BeginInit()
        {
            base.BeginInit();
        }


        /// <summary>
        /// Runs when the template is applied, and only the base behaviour runs.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

        }

    }
}

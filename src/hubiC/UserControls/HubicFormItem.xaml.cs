/*
 * A user control that exposes a size group name, a description and an inner item as dependency
 * properties, so markup can set or bind them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telmeria.Hubic.Sync.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for HubicFormItem.xaml
    /// </summary>
    public partial class HubicFormItem : UserControl
    {
        /// <summary>
        /// The default comes from the type's name, giving "__HubicFormItemSizeGroup", so every
        /// instance shares one group name unless it is set.
        /// </summary>
        public static readonly DependencyProperty SizeGroupProperty = DependencyProperty.Register(
            "SizeGroup", typeof(string), typeof(HubicFormItem),
            new UIPropertyMetadata(string.Format("__{0}SizeGroup", typeof(HubicFormItem).Name)));

        public string SizeGroup
        {
            get { return (string)this.GetValue(SizeGroupProperty); }
            set { this.SetValue(SizeGroupProperty, value); }
        }

        /// <summary>
        /// Typed as object, so any text or element can be assigned; it defaults to null.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            "Description", typeof(object), typeof(HubicFormItem), new UIPropertyMetadata(null));

        public object Description
        {
            get { return this.GetValue(DescriptionProperty); }
            set { this.SetValue(DescriptionProperty, value); }
        }

        public static readonly DependencyProperty InnerItemProperty = DependencyProperty.Register(
            "InnerItem", typeof(object), typeof(HubicFormItem), new UIPropertyMetadata(null));

        public object InnerItem
        {
            get { return this.GetValue(InnerItemProperty); }
            set { this.SetValue(InnerItemProperty, value); }
        }

        public HubicFormItem()
        {
            // Loads the control's XAML before the control is used.
            this.InitializeComponent();
        }
    }
}

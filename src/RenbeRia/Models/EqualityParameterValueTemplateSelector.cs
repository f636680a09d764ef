/*
 * Picks the view template for a condition: GroupTemplate when it is a group, SimpleTemplate
 * otherwise, and the base selector's choice for any other item.
 */
namespace RenbeRia.Models
{
    using System.Windows;
    using System.Windows.Controls;

    internal class EqualityParameterValueTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SimpleTemplate { get; set; }
        public DataTemplate GroupTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is EqualityParameterValue equalityParameterValue)
            {
                return equalityParameterValue.IsGroup ? GroupTemplate : SimpleTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}

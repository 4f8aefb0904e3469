using System.Windows;
using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.StyleSelectors
{
    /// <summary>
    /// This class checks the alternation index of the given item container in its ItemsControl
    /// and returns the EvenStyle or OddStyle accordingly.
    /// </summary>
    public class AlternateItemContainerStyleSelector : StyleSelector
    {
        /// <summary>
        /// The style for even rows in the list.
        /// </summary>
        public Style EvenStyle { get; set; }

        /// <summary>
        /// The style for odd rows in the list.
        /// </summary>
        public Style OddStyle { get; set; }

        /// <summary>
        /// Select style method: return the EvenStyle of OddStyle, depending on the 
        /// alternation of the item control's item container.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="container"></param>
        /// <returns></returns>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            //if there is no items control, use default
            ItemsControl itemsControl = ItemsControl.ItemsControlFromItemContainer(container);
            // Without an owning ItemsControl, the base selector decides, and it returns null.
            if (itemsControl != null)
            {
                //check which style should be applied
                if (ItemsControl.GetAlternationIndex(container) % 2 == 0)
                {
                    return EvenStyle;
                }
                return OddStyle;
            }
            return base.SelectStyle(item, container);
        }
    }
}

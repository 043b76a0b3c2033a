/*
 * Orders ListView items by the subitem text of one column, in the direction given by Sorting.
 * Column 0 is parsed as integers and every other column compares as strings.
 */
using System.Collections;
using System.Windows.Forms;

namespace gimmeports_gui
{
    public class ListViewItemComparer : IComparer
    {
        public int Column;
        public SortOrder Sorting;

        public ListViewItemComparer()
        {
            Column = 0;
        }
        public ListViewItemComparer(int column)
        {
            Column = column;
        }

        public int Compare(object x, object y)
        {
            if (x is not null && y is not null)
            {
                ListViewItem lviX = (ListViewItem)x;
                ListViewItem lviY = (ListViewItem)y;
                if (Sorting is SortOrder.Ascending)
                {
                    if (Column is 0)
                    {
                        // This gives numeric order: texts "9" and "10" give 9 - 10 = -1, so 9
                        // sorts first, where string order would put "10" first.
                        return int.Parse(lviX.SubItems[Column].Text) - int.Parse(lviY.SubItems[Column].Text);
                    }
                    // Text columns compare alphabetically, in the same direction as column 0.
                    return string.Compare(lviX.SubItems[Column].Text, lviY.SubItems[Column].Text);
                }
                else
                {
                    // Any Sorting other than Ascending, including None, takes this branch and
                    // swaps the operands to reverse the order.
                    if (Column is 0)
                    {
                        return int.Parse(lviY.SubItems[Column].Text) - int.Parse(lviX.SubItems[Column].Text);
                    }
                    return string.Compare(lviY.SubItems[Column].Text, lviX.SubItems[Column].Text);
                }
            }
            return 0;
        }
    }
}

/*
 * GridViewColumn extended with a settable SortMember value of any type.
 */
using System.Windows.Controls;

namespace NeatView.Controls;

public class CustomGridViewColumn : GridViewColumn
{
    public object SortMember { get; set; }
}

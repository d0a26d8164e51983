/*
 * Code-behind for a preview control whose content lives in its markup; it only loads that
 * component.
 */
using System.Windows.Controls;

namespace DorneLor.Controls;

public partial class PosFormat3Preview : UserControl
{
    public PosFormat3Preview() => InitializeComponent();
}

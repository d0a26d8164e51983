/*
 * Code-behind for a preview control whose content lives in its markup; it only loads that
 * component.
 */
using System.Windows;
using System.Windows.Controls;
using POS.Core.Printing.Thermal;

namespace DorneLor.Controls;

public partial class PosFormat2Preview : UserControl
{
    public PosFormat2Preview() => InitializeComponent();
}

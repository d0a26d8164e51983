/*
 * Fills the page's title with the slug, hyphens turned to spaces, and its detail line with module,
 * slug and database file path.
 */
using DorneLor.Ui;
using POS.Data;
using System.Windows.Controls;

namespace DorneLor.Pages;

public partial class PlaceholderPage : UserControl
{
    public PlaceholderPage(string module, string slug)
    {
        InitializeComponent();
        TitleText.Text = slug.Replace('-', ' ');
        DetailText.Text = $"{module}  ·  {slug}  ·  {PosPaths.DatabaseFile}";
    }
}

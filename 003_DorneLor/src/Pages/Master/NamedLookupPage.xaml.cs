/*
 * Edits one of five simple master lists (brand, unit, generic, manufacturer or category) on a
 * single page, chosen by the kind string passed to the constructor. Each entity type is projected
 * into a shared `Row` so one grid shows them all. Double-clicking a row copies it into the edit
 * fields and sets `_id`. `Save_Click` builds the entity for the current kind from those fields and
 * calls the matching catalog save. A successful save clears the form and re-queries the grid.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using POS.Core.Entities;
using POS.Core.Models;
using DorneLor.Helpers;
using DorneLor.Services;
using MaterialDesignThemes.Wpf;

namespace DorneLor.Pages.Master;

public partial class NamedLookupPage : UserControl
{
    /// <summary>
    /// Flattened view of any of the five entity types, so the grid binds the same columns whatever
    /// the kind.
    /// </summary>
    public sealed class Row
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Active { get; set; }
        /// <summary>
        /// Display text for the grid: "Yes" or "No" rather than a checkbox value.
        /// </summary>
        public string ActiveText => Active?"Yes":"No";
    }

    /// <summary>
    /// Kind key; any value other than the four named ones is handled as category, in the title, the
    /// listing and the save.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Id of the row being edited; 0 after New, so the save goes out with id 0.
    /// </summary>
    private int _id;

    public NamedLookupPage(string kind)
    {
        InitializeComponent();
        _kind=kind;
        TitleText.Text=kind switch
        {
            "brand"=>"Brand",
            "unit"=>"Unit",
            "generic"=>"Generic",
            "manufacturer"=>"Manufacturer",
            _=>"Category"
        };
        // The list is loaded once here and again only after a successful save.
        Reload();
    }

    private void Reload()
    {
        Grid.ItemsSource=_kind switch
        {
            "brand"=>Session.Catalog.Brands().Select(x=>new Row{Id=x.BrandId,Code=x.Code,Name=x.Name,Active=x.IsActive}).ToList(),
            "unit"=>Session.Catalog.Units().Select(x=>new Row{Id=x.UnitId,Code=x.Code,Name=x.Name,Active=x.IsActive}).ToList(),
            "generic"=>Session.Catalog.Generics().Select(x=>new Row{Id=x.GenericId,Code=x.GenericCode,Name=x.GenericName,Active=x.IsActive}).ToList(),
            "manufacturer"=>Session.Catalog.Manufacturers().Select(x=>new Row{Id=x.ManufacturerId,Code=x.Code,Name=x.Name,Active=x.IsActive}).ToList(),
            _=>Session.Catalog.Categories().Select(x=>new Row{Id=x.CategoryId,Code=x.Code,Name=x.Name,Active=x.IsActive}).ToList()
        };
    }

    private void New_Click(object sender,RoutedEventArgs e)
    {
        // Also run after a successful save, so the form always returns to a blank new-record state
        // with Active checked.
        _id=0;CodeBox.Text="";NameBox.Text="";ActiveBox.IsChecked=true;MessageText.Text="";
    }

    private void Grid_OnMouseDoubleClick(object sender,MouseButtonEventArgs e)
    {
        // Ignores double-clicks that leave no row selected, e.g. on the header or empty space.
        if(Grid.SelectedItem is not Row row)return;
        _id=row.Id;CodeBox.Text=row.Code;NameBox.Text=row.Name;ActiveBox.IsChecked=row.Active;
    }

    private void Save_Click(object sender,RoutedEventArgs e)
    {
        // Code and Name are passed untrimmed.
        var result=_kind switch
        {
            "brand"=>Session.Catalog.SaveBrand(new Brand{BrandId=_id,Code=CodeBox.Text,Name=NameBox.Text,IsActive=ActiveBox.IsChecked==true}),
            "unit"=>Session.Catalog.SaveUnit(new Unit{UnitId=_id,Code=CodeBox.Text,Name=NameBox.Text,IsActive=ActiveBox.IsChecked==true}),
            "generic"=>Session.Catalog.SaveGeneric(new Generic{GenericId=_id,GenericCode=CodeBox.Text,GenericName=NameBox.Text,IsActive=ActiveBox.IsChecked==true}),
            "manufacturer"=>Session.Catalog.SaveManufacturer(new Manufacturer{ManufacturerId=_id,Code=CodeBox.Text,Name=NameBox.Text,IsActive=ActiveBox.IsChecked==true}),
            _=>Session.Catalog.SaveCategory(new Category{CategoryId=_id,Code=CodeBox.Text,Name=NameBox.Text,IsActive=ActiveBox.IsChecked==true})
        };
        MessageText.Text=result.Message;
        MessageText.Foreground=new System.Windows.Media.SolidColorBrush(result.Success
            ?System.Windows.Media.Color.FromRgb(15,118,110)
            :System.Windows.Media.Color.FromRgb(185,28,28));
        // On failure the typed values stay in the form so they can be corrected and saved again.
        if(result.Success){New_Click(sender,e);Reload();}
    }
}

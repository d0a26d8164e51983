/*
 * Maintains either suppliers or customers in one grid-and-form page, depending on the flag given
 * to the constructor. Both entity types are projected into a shared `Row`. Double-clicking a row
 * copies it into the form and records its id in `_id`. `Save_Click` builds a `Supplier` or
 * `Customer` from the form and sends it to the catalog. On success the shared `Clear` resets the
 * form and `Reload` re-queries the grid.
 */
using System.Globalization;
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

public partial class PartyPage : UserControl
{
    /// <summary>
    /// Common grid shape for suppliers and customers. Mobile and Address are nullable because they
    /// are copied straight from the entities.
    /// </summary>
    public sealed class Row
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal Opening { get; set; }
        /// <summary>
        /// Filled only for suppliers, from CreditLimit. Customer rows leave it at 0.
        /// </summary>
        public decimal Limit { get; set; }
        public bool Active { get; set; }
        public string ActiveText => Active?"Yes":"No";
    }

    /// <summary>
    /// Fixed at construction; it selects the entity type for the title, the listing and the save.
    /// </summary>
    private readonly bool _supplier;
    /// <summary>
    /// Id of the party being edited; 0 means a new record.
    /// </summary>
    private int _id;

    public PartyPage(bool isSupplier)
    {
        InitializeComponent();
        _supplier=isSupplier;
        TitleText.Text=isSupplier?"Supplier":"Customer";
        // The grid is filled only here and after a successful save.
        Reload();
    }

    private void Reload()
    {
        if(_supplier)
        {
            Grid.ItemsSource=Session.Catalog.Suppliers().Select(x=>new Row
            {
                Id=x.SupplierId,Code=x.SupplierCode,Name=x.SupplierName,Mobile=x.Mobile,
                Address=x.Address,Opening=x.OpeningBalance,Limit=x.CreditLimit,Active=x.IsActive
            }).ToList();
            // Returning here keeps the customer query from running for a supplier page.
            return;
        }
        Grid.ItemsSource=Session.Catalog.Customers().Select(x=>new Row
        {
            Id=x.CustomerId,Code=x.CustomerCode,Name=x.CustomerName,Mobile=x.Mobile,
            Address=x.Address,Opening=x.OpeningBalance,Active=x.IsActive
        }).ToList();
    }

    private void New_Click(object sender,RoutedEventArgs e)
    {
        Clear();
    }

    private void Clear()
    {
        // Shared by New and the post-save reset. Opening balance restarts at "0" so Save parses a
        // number instead of empty text.
        _id=0;CodeBox.Text="";NameBox.Text="";MobileBox.Text="";AddressBox.Text="";
        OpeningBox.Text="0";ActiveBox.IsChecked=true;MessageText.Text="";
    }

    private void Grid_OnMouseDoubleClick(object sender,MouseButtonEventArgs e)
    {
        if(Grid.SelectedItem is not Row row)return;
        // Null mobile or address becomes an empty box instead of a null Text value.
        _id=row.Id;CodeBox.Text=row.Code;NameBox.Text=row.Name;MobileBox.Text=row.Mobile??"";
        // Invariant formatting matches the invariant parse in Save_Click, so a balance like
        // 1250.50 reads back unchanged regardless of the machine's culture.
        AddressBox.Text=row.Address??"";OpeningBox.Text=row.Opening.ToString(CultureInfo.InvariantCulture);
        ActiveBox.IsChecked=row.Active;
    }

    private void Save_Click(object sender,RoutedEventArgs e)
    {
        // The parse result is ignored: text that does not parse leaves opening at 0 and 0 is
        // saved.
        decimal.TryParse(OpeningBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var opening);
        var result=_supplier
            ?Session.Catalog.SaveSupplier(new Supplier
            {
                SupplierId=_id,SupplierCode=CodeBox.Text,SupplierName=NameBox.Text,
                Mobile=MobileBox.Text,Address=AddressBox.Text,OpeningBalance=opening,
                IsActive=ActiveBox.IsChecked==true
            })
            :Session.Catalog.SaveCustomer(new Customer
            {
                CustomerId=_id,CustomerCode=CodeBox.Text,CustomerName=NameBox.Text,
                Mobile=MobileBox.Text,Address=AddressBox.Text,OpeningBalance=opening,
                IsActive=ActiveBox.IsChecked==true
            });
        MessageText.Text=result.Message;
        MessageText.Foreground=new System.Windows.Media.SolidColorBrush(result.Success
            ?System.Windows.Media.Color.FromRgb(15,118,110)
            :System.Windows.Media.Color.FromRgb(185,28,28));
        // Clear runs before Reload, so the form is blank when the refreshed list appears. On
        // failure the entered values are kept.
        if(result.Success){Clear();Reload();}
    }
}

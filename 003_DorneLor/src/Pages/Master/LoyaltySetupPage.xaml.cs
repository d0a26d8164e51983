/*
 * Loads the most recent loyalty program into an edit form, or fills in starter values when none
 * exists, and saves the form back through the session's loyalty service. `_id` ties the two steps
 * together: `Reload` sets it from the loaded program, and `Save_Click` sends it with the new
 * values and then adopts the id the service returns. Only the two rate fields are checked before
 * saving. The remaining numbers fall back to zero when their text does not parse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using POS.Core.Entities;
using POS.Core.Models;
using DorneLor.Helpers;
using DorneLor.Services;
using MaterialDesignThemes.Wpf;
namespace DorneLor.Pages.Master;
public partial class LoyaltySetupPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Id of the program being edited; 0 means no saved program is loaded, so the next save goes
    /// out with id 0.
    /// </summary>
    private int _id;
    public LoyaltySetupPage()
    {
        InitializeComponent();
        // Reloading on Loaded rather than once in the constructor refreshes the form each time the
        // control is loaded again.
        Loaded += (_, _) => Reload();
    }
    private void Reload()
    {
        var program=Session.Loyalty.GetLatestProgram();
        // With no program saved yet, the form gets starter values and `_id` is reset so the save
        // goes out as a new record.
        if(program==null){ProgramNameBox.Text="Default";PointPerAmountBox.Text="100";AmountPerPointBox.Text="1";MinRedeemBox.Text="100";MaxRedeemBox.Text="0";ExpiryDaysBox.Text="365";ActiveCheck.IsChecked=true;_id=0;return;}
        _id=program.LoyaltyProgramId;
        ProgramNameBox.Text=program.ProgramName;
        // "0.##" shows at most two decimals and drops trailing zeros, e.g. 100.00 shows as "100"
        // and 2.50 as "2.5".
        PointPerAmountBox.Text=program.PointPerAmount.ToString("0.##",CultureInfo.InvariantCulture);
        AmountPerPointBox.Text=program.AmountPerPoint.ToString("0.##",CultureInfo.InvariantCulture);
        MinRedeemBox.Text=program.MinimumRedeemPoint.ToString("0.##",CultureInfo.InvariantCulture);
        MaxRedeemBox.Text=program.MaximumRedeemPointPerInvoice.ToString("0.##",CultureInfo.InvariantCulture);
        ExpiryDaysBox.Text=program.PointExpiryDays.ToString(CultureInfo.InvariantCulture);
        ActiveCheck.IsChecked=program.IsActive;
    }
    private void Save_Click(object sender,RoutedEventArgs e)
    {
        // NumberStyles.Any with the invariant culture accepts forms such as "1,000" (parsed as
        // 1000); zero, negatives and unparseable text are all refused here.
        if(!decimal.TryParse(PointPerAmountBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var pointPerAmount)||pointPerAmount<=0)
        {Show("Point per amount must be a positive number.",false);return;}
        if(!decimal.TryParse(AmountPerPointBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var amountPerPoint)||amountPerPoint<=0)
        {Show("Amount per point must be a positive number.",false);return;}
        // The parse result is discarded, so empty or unparseable text leaves the out value at 0
        // and 0 is saved.
        _=decimal.TryParse(MinRedeemBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var minRedeem);
        _=decimal.TryParse(MaxRedeemBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var maxRedeem);
        _=int.TryParse(ExpiryDaysBox.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var expiryDays);
        var program=new LoyaltyProgram
        {
            LoyaltyProgramId=_id,ProgramName=ProgramNameBox.Text.Trim(),PointPerAmount=pointPerAmount,AmountPerPoint=amountPerPoint,
            MinimumRedeemPoint=minRedeem,MaximumRedeemPointPerInvoice=maxRedeem,PointExpiryDays=expiryDays,IsActive=ActiveCheck.IsChecked==true
        };
        var result=Session.Loyalty.SaveProgram(program);Show(result.Message,result.Success);
        // Keeping the returned id makes the next save go out with that id instead of 0.
        if(result.Success&&result.Id>0)_id=result.Id;
    }
    private void Show(string message,bool ok){MessageText.Text=message;MessageText.Foreground=new System.Windows.Media.SolidColorBrush(ok?System.Windows.Media.Color.FromRgb(15,118,110):System.Windows.Media.Color.FromRgb(185,28,28));}
}

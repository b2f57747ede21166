/*
 * Dialog for registering a buyer or editing an existing buyer's data. The constructor fills the
 * fields from payInfo, always locks the phone, and decides which other fields can be edited. Save
 * builds either a BuyerRegisterRequest or a BuyerEditRequest, depending on isRegister, then closes
 * the window. Cancel records Cancel and closes. The caller reads Actions and the request that was
 * filled after the window closes. Card input comes from the view manager's on-screen keyboard
 * while the window is minimized.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.UI;
using Action = System.Action;

namespace Resto.Front.Api.RalvoRio;

/// <summary>
/// Interaction logic for RegisterWindow.xaml
/// </summary>
public partial class RegisterWindow : Window
{
    private readonly BuyerInfoResponse payInfo;
    private readonly BuyerGroupsResponse groups;
    private readonly bool isRegister;
    private readonly IViewManager vm;

    private static readonly PluginLogger _logger = new PluginLogger("RegisterWindow");

    public Actions Actions { get; private set; }
    public BuyerRegisterRequest RegData { get; set; }
    public BuyerEditRequest ChangeData { get; set; }

    public RegisterWindow(BuyerInfoResponse payInfo, BuyerGroupsResponse groups, string user, IViewManager vm,
        bool isRegister = true)
    {
        this.payInfo = payInfo;
        this.groups = groups;
        this.isRegister = isRegister;
        this.vm = vm;
        
        InitializeComponent();

        Birthday.Text = payInfo.birth_date ?? "";
        Card.Text = payInfo.card_number ?? "";
        Email.Text = payInfo.email ?? "";
        Name.Text = payInfo.name ?? "";
        Phone.Text = payInfo.phone ?? "";
        Phone.IsReadOnly = true;
        Label.Content = isRegister ? Ui.Registration : Ui.ChangeDataTitle;
        // The first group is preselected. Save reads it back as a CollectionItem.
        Group.ItemsSource = groups.list.ToList();
        Group.DisplayMemberPath = "Name";
        Group.SelectedIndex = 0;
        // The order matters: index 0 means no gender, 1 male and 2 female, as mapped in Save.
        Gender.Items.Add(Ui.GenderNotSelected);
        Gender.Items.Add(Ui.GenderMaleLower);
        Gender.Items.Add(Ui.GenderFemaleLower);
        Gender.SelectedIndex = 0;

        // The card can be edited when the buyer data allows a change or when no card is on file
        // yet.
        if (payInfo.is_allowed_change_card == true || Card.Text == "")
        {
            Card.IsReadOnly = false;
        }
        else
        {
            Card.IsReadOnly = true;
        }

        _logger.Info("ChangeGroups: " + Settings.Default.ChangeGroups + " user is " + user);
        // ChangeGroups is a '|'-separated list of user names. When it is set, only listed users
        // can change the group: with "admin|manager", user "manager" can and "cashier" cannot.
        // Matching is exact. An empty setting leaves the group enabled.
        if (Settings.Default.ChangeGroups != "")
        {
            Group.IsEnabled = Settings.Default.ChangeGroups.Split('|').ToList().Contains(user);
        }

        // In edit mode, fields that already hold a value are locked so existing data is not
        // overwritten. Empty fields stay editable.
        if (!isRegister)
        {
            if (Birthday.Text != "")
            {
                Birthday.IsEnabled = false;
            }

            if (Email.Text != "")
            {
                Email.IsReadOnly = true;
            }

            if (Name.Text != "")
            {
                Name.IsReadOnly = true;
            }
        }
    }

    public void Focus(object sender, MouseButtonEventArgs e)
    {
    }

    private void ButtonBase_Save(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only RegData or ChangeData is set, matching isRegister. The other stays null.
            Actions = Actions.Save;
            if (isRegister)
            {
                RegData = new BuyerRegisterRequest()
                {
                    email = Email.Text,
                    card_number = Card.Text,
                    name = Name.Text,
                    phone = Phone.Text,
                };
                // group_id is sent only when this user may change the group. Otherwise it keeps
                // its default.
                if (Group.IsEnabled)
                    RegData.group_id = (Group.SelectedItem as CollectionItem)?.id;
                // Index -1 (nothing chosen) or 0 gives null, 1 gives "male", and any other index
                // gives "female".
                RegData.gender = Gender.SelectedIndex == -1 || Gender.SelectedIndex == 0
                    ? null
                    : Gender.SelectedIndex == 1
                        ? "male"
                        : "female";
                // Dates are sent as yyyy-MM-dd, for example 1990-05-12. If no date is picked, the
                // value is null.
                RegData.birth_date = Birthday.SelectedDate?.ToString("yyyy-MM-dd");
            }
            else
            {
                ChangeData = new BuyerEditRequest()
                {
                    email = Email.Text,
                    card_number = Card.Text,
                    name = Name.Text,
                    phone = Phone.Text,
                };
                if (Group.IsEnabled)
                    ChangeData.group_id = (Group.SelectedItem as CollectionItem)?.id;
                ChangeData.gender = Gender.SelectedIndex == -1 || Gender.SelectedIndex == 0
                    ? null
                    : Gender.SelectedIndex == 1
                        ? "male"
                        : "female";
                ChangeData.birth_date = Birthday.SelectedDate?.ToString("yyyy-MM-dd");
            }

            // Close is only reached after the request is built. If something throws before this,
            // the error is logged and the window stays open.
            Close();
        }
        catch (Exception ex)
        {
            _logger.Error("Error saving registration data", ex);
        }
    }

    private void ButtonBase_Cancel(object sender, RoutedEventArgs e)
    {
        Actions = Actions.Cancel;
        Close();
    }

    private void Card_OnGotFocus(object sender, RoutedEventArgs e)
    {
        HandleInput(() =>
        {
            if (sender is TextBox textbox && !textbox.IsReadOnly)
            {
                // Topmost is turned off so the keyboard window can appear above this one. The
                // keyboard result always replaces the card text.
                Topmost = false;
                textbox.Text = vm.ShowKeyboard(Ui.EnterValue, "", true);
                Topmost = true;
            }
        });
    }

    /// <summary>
    /// The window is minimized while the action runs. The finally block restores it even if the
    /// action throws. Exceptions are logged and not rethrown.
    /// </summary>
    public void HandleInput(Action action)
    {
        WindowState = WindowState.Minimized;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.Error("Error handling input", ex);
        }
        finally
        {
            WindowState = WindowState.Normal;
        }
    }
}

/*
 * Shows a buyer's details for registering or editing. On Save it turns the fields into a register
 * or edit request, which the caller reads from RegData or ChangeData after the window closes;
 * Actions tells which button closed it. The constructor fills the fields from payInfo, lists the
 * groups and locks fields that may not change. Tapping an editable card field minimizes the window
 * while the view manager's on-screen keyboard is shown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Resto.Front.Api.UI;
namespace Resto.Front.Api.RalvoRio
{
    public enum Actions
    {
        Save,
        Cancel,
        Esc
    }
    /// <summary>
    /// Interaction logic for RegisterWindow.xaml
    /// </summary>
    public partial class RegisterWindow : Window
    {
        public Actions Actions { get; private set; }
        public BuyerRegisterRequest RegData { get; set; }
        public BuyerEditRequest ChangeData { get; set; }
        BuyerInfoResponse payInfo;
        BuyerGroupsResponse groups;
        bool isRegister;
        Resto.Front.Api.UI.IViewManager vm;

        public RegisterWindow(BuyerInfoResponse payInfo, BuyerGroupsResponse groups, string user, Resto.Front.Api.UI.IViewManager vm, bool isRegister = true)
        {
            this.payInfo = payInfo;
            this.groups = groups;
            this.isRegister = isRegister;
            this.vm = vm;
            InitializeComponent();

            // Null fields from payInfo become empty strings, so the later emptiness checks treat
            // missing and blank values alike.
            Birthday.Text = payInfo.birth_date??"";
            Card.Text = payInfo.card_number??"";
            Email.Text = payInfo.email??"";
            Name.Text = payInfo.name??"";
            Phone.Text = payInfo.phone??"";
            Phone.IsReadOnly = true;
            Label.Content = isRegister ? "Регистрация" : "Изменение данных";

            // The first group is preselected; Save reads the selection only while the combo box is
            // enabled.
            Group.ItemsSource = groups.list.ToList();
            Group.DisplayMemberPath = "Name";
            Group.SelectedIndex = 0;
            // The order of these entries matters: Save maps index 1 to "male", index 2 to
            // "female", and index 0 or no selection to a null gender.
            Gender.Items.Add("не выбрано");
            Gender.Items.Add("мужской");
            Gender.Items.Add("женский");
            Gender.SelectedIndex = 0;

            // The card is editable when the change flag is true or no card is on file.
            if (payInfo.is_allowed_change_card == true || Card.Text == "")
                Card.IsReadOnly = false;
            else
                Card.IsReadOnly = true;

            PluginContext.Log.Info($"ChangeGroups: {Resto.Front.Api.RalvoRio.Properties.Settings.Default.ChangeGroups} user is {user}");
            // ChangeGroups lists user names separated by '|'; when it is set, only a listed user
            // may pick a group, e.g. "admin|manager" enables the box for "manager" but not for
            // "cashier". When it is empty, the box keeps its default state.
            if (Resto.Front.Api.RalvoRio.Properties.Settings.Default.ChangeGroups != String.Empty)
                Group.IsEnabled = Resto.Front.Api.RalvoRio.Properties.Settings.Default.ChangeGroups.Split('|').ToList().Contains(user);
            // When editing, fields that already hold a value are locked, so an existing birthday,
            // email or name cannot be overwritten; empty ones stay open.
            if (!isRegister)
            {
                if (Birthday.Text != "")
                    Birthday.IsEnabled = false;
                if (Email.Text != "")
                    Email.IsReadOnly = true;
                if (Name.Text != "")
                    Name.IsReadOnly = true;
            }
        }

        public void Focus(object sender, MouseButtonEventArgs e) { }

        private void ButtonBase_Save(object sender, RoutedEventArgs e)
        {
            try
            {
                Actions = Actions.Save;


                if (isRegister)
                {
                    BuyerRegisterRequest data = new BuyerRegisterRequest()
                    {
                        email = Email.Text,
                        card_number = Card.Text,
                        name = Name.Text,
                        phone = Phone.Text
                    };
                    // group_id stays unset when the group box is disabled.
                    if (Group.IsEnabled)
                        data.group_id = (Group.SelectedItem as CollectionItem)?.id;
                    data.gender = Gender.SelectedIndex == -1 || Gender.SelectedIndex == 0 ? null : Gender.SelectedIndex == 1 ? "male" : "female";
                    // An unpicked date gives a null birth_date; a picked one is formatted like
                    // 1990-05-17.
                    data.birth_date = Birthday.SelectedDate?.ToString("yyyy-MM-dd");
                    RegData = data;
                }
                else
                {
                    BuyerEditRequest data = new BuyerEditRequest()
                    {
                        email = Email.Text,
                        card_number = Card.Text,
                        name = Name.Text,
                        phone = Phone.Text
                    };
                    if (Group.IsEnabled)
                        data.group_id = (Group.SelectedItem as CollectionItem)?.id;
                    data.gender = Gender.SelectedIndex == -1 || Gender.SelectedIndex == 0 ? null : Gender.SelectedIndex == 1 ? "male" : "female";
                    data.birth_date = Birthday.SelectedDate?.ToString("yyyy-MM-dd");
                    ChangeData = data;
                }
                // Close is reached only after the request is built, so an exception logs the error
                // and leaves the window open.
                Close();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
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
                // Read-only fields are skipped. Topmost is cleared while the keyboard is shown and
                // set again afterwards; the entered text replaces the field's whole content.
                if (sender is TextBox tb && !tb.IsReadOnly)
                {
                    this.Topmost = false;
                    tb.Text = vm.ShowKeyboard("Введите значение");
                    this.Topmost = true;
                }
            });
        }

        /// <summary>
        /// The window is minimized while the action runs and restored in finally, even when the
        /// action throws; exceptions are logged, not passed on.
        /// </summary>
        public void HandleInput(Action action)
        {
            this.WindowState = WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            finally
            {
                this.WindowState = WindowState.Normal;
            }
        }
    }
}

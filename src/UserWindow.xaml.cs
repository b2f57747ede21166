/*
 * Shows a loyalty buyer's card details and the write-off limits from a request response, and lets
 * the cashier choose what to do next. Each button records its choice in Actions and closes the
 * window. After the window closes, the outcome is read from Actions, Data and Promocode. The
 * promocode button either re-requests the write-off data for the current order or activates the
 * code against the buyer's phone and reloads the card. Steps that open further dialogs run through
 * HandleInput, which minimizes this window while they run and logs any failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.RalvoRio.Properties;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.RalvoRio
{
    public partial class UserWindow : Window
    {
        /// <summary>
        /// Buyer card data shown in the window; it is replaced after a promocode is activated
        /// without an order.
        /// </summary>
        private BuyerInfoResponse payInfo;
        /// <summary>
        /// Write-off limits and discount. A null value means no write-off data is available, and it
        /// is replaced when a promocode is applied to an order.
        /// </summary>
        public WriteOffRequestResponse response;
        private Api api;
        private string user;
        private IOrder order;
        private IViewManager vm;
        private Action VerifySms;


        /// <summary>
        /// Result read after closing; it is set by whichever button handler ran last.
        /// </summary>
        public Actions Actions { get; private set; }
        /// <summary>
        /// Edited buyer data, set only when the change dialog ends with Save.
        /// </summary>
        public BuyerEditRequest Data { get; private set; }
        public string Promocode { get; set; }

        public UserWindow(ref BuyerInfoResponse payInfo, ref WriteOffRequestResponse response, decimal ResultSum, Api api, string user, IOrder order, IViewManager vm, bool blockWithdraw = false)
        {

            this.payInfo = payInfo;
            this.response = response;
            this.api = api;
            this.user = user;
            this.order = order;
            this.vm = vm;

            InitializeComponent();

            FillData(payInfo, response);


            this.ResultSum.Text = ResultSum.ToString();

            btn5.Visibility = Settings.Default.ShowPromocode ? Visibility.Visible : Visibility.Hidden;

            // Without a response there is nothing to write off or accrue against, so the operation
            // buttons and their limit labels are disabled and collapsed.
            if (response == null)
            {
                btn1.IsEnabled = btn2.IsEnabled = btn3.IsEnabled = false;
                btn1.Visibility = btn2.Visibility = btn3.Visibility = BonusLabel.Visibility = BonusMax.Visibility = CardLabel.Visibility = CardMax.Visibility = LabelText.Visibility = ResultSumLabel.Visibility = this.ResultSum.Visibility = Visibility.Collapsed;
            }
            // This runs after the null-response block, so btn2's enabled state always ends up
            // decided by blockWithdraw.
            btn2.IsEnabled = !blockWithdraw;
            // The button is hidden only when the setting is on and the order is already at the
            // bill (precheque) stage.
            if (Settings.Default.HideButtonOnPrecheque && order != null && order.Status == OrderStatus.Bill)
                btn3.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies the buyer fields and response limits into the text fields. Null-conditional
        /// access lets either argument be null, for example the null response passed after
        /// promocode activation. The gender field shows "female" as Женский and any other non-empty
        /// value as Мужской.
        /// </summary>
        private void FillData(BuyerInfoResponse payInfo, WriteOffRequestResponse response)
        {
            PluginContext.Log.Info("FillData");
            Balance.Text = $"{payInfo?.balance}" ?? "";
            Birthday.Text = $"{payInfo?.birth_date}" ?? "";
            BonusMax.Text = $"{response?.write_off_available}" ?? "";
            CardMax.Text = $"{response?.card_payment_available}" ?? "";
            Card.Text = $"{payInfo?.card_number}" ?? "";
            Email.Text = $"{payInfo?.email}" ?? "";
            Gender.Text = string.IsNullOrEmpty(payInfo?.gender) ? "" : payInfo?.gender == "female" ? "Женский" : "Мужской";
            Group.Text = $"{payInfo?.group_name}" ?? "";
            Name.Text = $"{payInfo?.name}" ?? "";
            Phone.Text = $"{payInfo?.phone}" ?? "";
            Discount.Text = $"{response?.total_discount_drabetor}" ?? "";
            if (!string.IsNullOrEmpty(payInfo?.bonus_next_activation_text)) LabelText.Content = $"Ближайшая активация: {payInfo?.bonus_next_activation_text}";
        }




        private void ButtonBase_OnCancel(object sender, RoutedEventArgs e)
        {
            // With no buyer loaded, cancelling reports Accrue rather than Cancel.
            Actions = (this.payInfo == null ? Actions.Accrue : Actions.Cancel);
            this.Close();
        }

        private void ButtonBase_OnChange(object sender, RoutedEventArgs e)
        {
            HandleInput(()  =>
            {
                Actions = Actions.Change;
                // The final false argument is passed to RegisterWindow as given. The buyer groups
                // are fetched from the API each time this dialog opens.
                var window = new RegisterWindow(payInfo, api.BuyerGroups(), user, vm, false);
                window.ShowDialog();
                if (window.Actions == Actions.Save)
                {
                    Data = window.ChangeData;
                    this.Close();
                }
            });
            
        }

        private void ButtonBase_Clear(object sender, RoutedEventArgs e)
        {
            Actions = Actions.Clear;
            this.Close();
        }

        private void ButtonBase_WriteOff(object sender, RoutedEventArgs e)
        {
            Actions = Actions.WriteOff;
            this.Close();
        }


        private void ButtonBase_Accrue(object sender, RoutedEventArgs e)
        {
            Actions = Actions.Accrue;
            this.Close();
        }

        private void btn4_Click(object sender, RoutedEventArgs e)
        {
            // The precheque text comes from the response, so the button does nothing without one.
            if (response == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                Precheque precheque = new Precheque(this.response.print_on_precheck);
                precheque.ShowDialog();
            });
        }

        private void btn5_Click(object sender, RoutedEventArgs e)
        {
            // Set before any input so that Accrue is reported even if the promocode step fails or
            // is cancelled.
            Actions = Actions.Accrue;
            // Scan-only entry is used only when there is no order and manual promocode input is
            // turned off; otherwise the extended keyboard is shown.
            var disable_manual_input = order == null && !Settings.Default.manual_input_promocode;

            HandleInput(()  =>
            {
                try
                {
                    var inputResult = disable_manual_input ? vm.ShowInputDialog("Просканируйте промокод", InputDialogTypes.Card) : vm.ShowExtendedKeyboardDialog("Введите промокод", "", true);
                    var promocode = GetExtendedKeyboardPopupResult(inputResult);
                    if (!string.IsNullOrEmpty(promocode))
                    {
                        PluginContext.Log.Info($"Promocode is {promocode}");
                        if (order != null)
                        {
                            PluginContext.Log.Info($"PrepareWriteOffRequest");

                            // Rebuilds the write-off request from a freshly fetched copy of the
                            // order with the promocode attached. The reply replaces response, and
                            // both it and payInfo are redisplayed.
                            WriteOffRequestRequest data = Helper.PrepareWriteOffRequest(PluginContext.Operations.GetOrderById(order.Id), this.payInfo, null, null, null, promocode);
                            data.promocode = promocode;
                            this.Promocode = promocode;
                            this.response = api.send(data, true) as WriteOffRequestResponse;

                            if (this.payInfo != null)
                                this.payInfo.promocode = promocode;

                            this.FillData(this.payInfo, this.response);
                        }
                        else
                        {
                            // With no order, the code is activated against the buyer's phone. The
                            // error description is shown, or Успешно when there is none. The card
                            // is then re-read by its number, and the window is refilled with no
                            // write-off data.
                            var response = api.get_promocode(promocode, payInfo.phone);
                            vm.ShowOkPopup("Активация промокода", response.error_description ?? "Успешно");
                            string card = payInfo.card_number;
                            payInfo = Helper.GetCardExec(vm, null, null, "", ref card);
                            FillData(payInfo, null);
                        }
                    }
                }
                catch (Exception exc)
                {
                    PluginContext.Log.Error($"{exc}");
                }
            });
        }

        /// <summary>
        /// Extracts the entered text from whichever dialog result type came back. Any other result
        /// type yields null, which the caller treats as no promocode.
        /// </summary>
        private string GetExtendedKeyboardPopupResult(IInputDialogResult inputResult)
        {
            switch (inputResult)
            {
                case StringInputDialogResult stringInputResult:
                    PluginContext.Log.Info($"Entered  Text: '{stringInputResult.Result}'");
                    return stringInputResult.Result;
                case CardInputDialogResult cardInputResult:
                    PluginContext.Log.Info($"Entered Card: '{cardInputResult.Track2}'");
                    return cardInputResult.Track2;
                case BarcodeInputDialogResult barcodeInputResult:
                    PluginContext.Log.Info($"Scanned Barcode: '{barcodeInputResult.Barcode}'");
                    return barcodeInputResult.Barcode;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Minimizes this window while the action runs and restores it in finally, even if the
        /// action throws. Exceptions are logged and not rethrown, so the window stays open.
        /// </summary>
        public void HandleInput(Action action)
        {
            this.WindowState = WindowState.Minimized;
            try
            {
                action();
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error($"{exc}");
            }
            finally
            {
                this.WindowState = WindowState.Normal;
            }
        }
    }
    /// <summary>
    /// Outcome codes for this window and the register dialog. Save is the result checked from
    /// RegisterWindow.
    /// </summary>
    public enum Actions
    {
        Cancel,
        WriteOff,
        Accrue,
        Clear,
        Save,
        Change,
        Close
    }
}

/*
 * Supplies the plugin's UI strings in Russian or English, chosen by Settings.language. Language
 * normalizes that setting to "ru" or "en", and the same value picks both the resource set Manager
 * loads and the culture ApplyLanguage installs. Manager is built once, during type initialization.
 * A later change to the setting therefore alters Language and ApplyLanguage but not the strings
 * Manager serves. Every string property goes through Get, which falls back to the key name.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Threading;

namespace Resto.Front.Api.RalvoRio.Properties
{
    /// <summary>
    /// Язык интерфейса плагина.
    /// Управляется настройкой Settings.language: ru | en.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// The base name is the language suffix appended to the resources path, so "en" gives
        /// Resto.Front.Api.RalvoRio.Properties.Resources.en; each language is its own resource set
        /// looked up in this assembly.
        /// </summary>
        private static readonly ResourceManager Manager =
            new ResourceManager("Resto.Front.Api.RalvoRio.Properties.Resources." + Language, typeof(Ui).Assembly);

        /// <summary>
        /// Текущий язык интерфейса: ru | en. По умолчанию ru.
        /// </summary>
        public static string Language
        {
            get
            {
                // A null setting counts as "ru"; trimming and lowercasing let values such as " EN
                // " or "En" select English.
                var lang = (Settings.Default.language ?? "ru").Trim().ToLowerInvariant();
                // Anything other than "en", including "", "de" or "english", falls back to "ru",
                // so the result is always one of two values.
                return lang == "en" ? "en" : "ru";
            }
        }

        /// <summary>
        /// Применяет выбранную культуру к текущему потоку и к потокам, создаваемым после этого вызова.
        /// </summary>
        public static void ApplyLanguage()
        {
            // English uses the neutral "en" culture and Russian the specific "ru-RU"; this drives
            // number and date formatting, while Get passes InvariantCulture and reads strings
            // without regard to the thread culture.
            var culture = new CultureInfo(Language == "en" ? "en" : "ru-RU");
            // These defaults apply to threads created after this call; threads already running
            // keep their culture.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // The calling thread already exists, so the defaults do not reach it and it is set
            // explicitly here.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Возвращает строку интерфейса по ключу, с фолбэком на сам ключ (на случай отсутствующего ключа).
        /// </summary>
        public static string Get(string name) => Manager.GetString(name, CultureInfo.InvariantCulture) ?? name;

        /// <summary>
        /// Each property reads its key on every access, with no caching. The key is the property
        /// name, so a key missing from the current resource set shows as its own name; for example,
        /// Cancel would read "Cancel".
        /// </summary>
        public static string Accrue => Get("Accrue");
        public static string AvailableToWriteOff => Get("AvailableToWriteOff");
        public static string BalanceWriteOffNotification => Get("BalanceWriteOffNotification");
        public static string BirthDate => Get("BirthDate");
        public static string BonusBalance => Get("BonusBalance");
        public static string Bonuses => Get("Bonuses");
        public static string BonusPaymentError => Get("BonusPaymentError");
        public static string BuyerNotFound => Get("BuyerNotFound");
        public static string Cancel => Get("Cancel");
        public static string CannotAddPaymentTypeManually => Get("CannotAddPaymentTypeManually");
        public static string CardAccrueNotification => Get("CardAccrueNotification");
        public static string CardNumber => Get("CardNumber");
        public static string CardPayment => Get("CardPayment");
        public static string ChangeData => Get("ChangeData");
        public static string ChangeDataTitle => Get("ChangeDataTitle");
        public static string ClientInfo => Get("ClientInfo");
        /// <summary>
        /// ClientNotFound and ClientNotFoundShort are separate keys; the short text is its own
        /// resource entry, not cut from the long one.
        /// </summary>
        public static string ClientNotFound => Get("ClientNotFound");
        public static string ClientNotFoundShort => Get("ClientNotFoundShort");
        public static string ClientUnboundSelectPaymentAgain => Get("ClientUnboundSelectPaymentAgain");
        public static string Close => Get("Close");
        public static string ConfirmRegistrationSms => Get("ConfirmRegistrationSms");
        public static string ConfirmSms => Get("ConfirmSms");
        public static string ConfirmWriteOffSms => Get("ConfirmWriteOffSms");
        public static string Discount => Get("Discount");
        public static string Email => Get("Email");
        public static string EnterCardOrCode => Get("EnterCardOrCode");
        public static string EnterCode => Get("EnterCode");
        public static string EnterPhoneNumber => Get("EnterPhoneNumber");
        public static string EnterPhoneOrSwipeCard => Get("EnterPhoneOrSwipeCard");
        public static string EnterPromocode => Get("EnterPromocode");
        public static string EnterValue => Get("EnterValue");
        public static string Error => Get("Error");
        public static string FailedToSendRequest => Get("FailedToSendRequest");
        public static string Gender => Get("Gender");
        /// <summary>
        /// The Lower variants are separate entries, not lowercased copies, so each needs its own
        /// text in both the ru and the en set.
        /// </summary>
        public static string GenderFemale => Get("GenderFemale");
        public static string GenderFemaleLower => Get("GenderFemaleLower");
        public static string GenderMale => Get("GenderMale");
        public static string GenderMaleLower => Get("GenderMaleLower");
        public static string GenderNotSelected => Get("GenderNotSelected");
        public static string Group => Get("Group");
        public static string Guest => Get("Guest");
        public static string GuestNotFound => Get("GuestNotFound");
        public static string MaxBonusesToPay => Get("MaxBonusesToPay");
        public static string Name => Get("Name");
        public static string NextActivation => Get("NextActivation");
        public static string Ok => Get("Ok");
        public static string OrderAlreadyProcessed => Get("OrderAlreadyProcessed");
        public static string OrderAlreadyProcessedOnServer => Get("OrderAlreadyProcessedOnServer");
        public static string OrderFixedOnServer => Get("OrderFixedOnServer");
        public static string OrderInPrecheque => Get("OrderInPrecheque");
        public static string OrderInPrechequeCannotBindGuest => Get("OrderInPrechequeCannotBindGuest");
        public static string PhoneNumber => Get("PhoneNumber");
        public static string DrabeTor => Get("DrabeTor");
        public static string PrintLoyaltyText => Get("PrintLoyaltyText");
        public static string Promocode => Get("Promocode");
        public static string PromocodeActivation => Get("PromocodeActivation");
        public static string PurchaseSum => Get("PurchaseSum");
        public static string ReadCardNumber => Get("ReadCardNumber");
        public static string RegisterOrChangeTitle => Get("RegisterOrChangeTitle");
        public static string Registration => Get("Registration");
        public static string RegistrationCancelled => Get("RegistrationCancelled");
        public static string Save => Get("Save");
        public static string ScanOrEnterCode => Get("ScanOrEnterCode");
        public static string ScanPromocode => Get("ScanPromocode");
        public static string ShowPrecheque => Get("ShowPrecheque");
        public static string Success => Get("Success");
        public static string UnbindCard => Get("UnbindCard");
        public static string UnknownCard => Get("UnknownCard");
        public static string UnknownCommand => Get("UnknownCommand");
        public static string UploadMenu => Get("UploadMenu");
        public static string WriteOff => Get("WriteOff");
        public static string WriteOffAccrueBalanceNotification => Get("WriteOffAccrueBalanceNotification");
        public static string WriteOffAccrueTitle => Get("WriteOffAccrueTitle");
        /// <summary>
        /// WrongSmsCodeShort must likewise exist in both resource sets, or one language shows the
        /// bare key.
        /// </summary>
        public static string WrongSmsCode => Get("WrongSmsCode");
        public static string WrongSmsCodeShort => Get("WrongSmsCodeShort");
    }
}

/*
 * Drives an external customer display over HTTP by posting JSON to its show and hide endpoints
 * under display_url. ScreenHelper checks the display_enabled setting before each call and tracks
 * one current order id and whether the display was last shown. CustomerQr builds the request
 * bodies from templates in the settings and logs and swallows every failure.
 */
using System;

namespace Resto.Front.Api.RalvoRio
{
    public static class ScreenHelper
    {
        /// <summary>
        /// Holds the order the display is tied to; Hide clears it.
        /// </summary>
        private static Guid? _orderId;
        private static bool show = true;

        /// <summary>
        /// A null stored id never matches, even when orderId is also null.
        /// </summary>
        public static bool CheckOrderId(Guid? orderId)
        {
            if (_orderId != null)
                return _orderId == orderId;
            return false;
        }
        public static void SetOrderId(Guid? orderId = null)
        {
            _orderId = orderId;
        }
        public static void Hide()
        {
            if (!Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_enabled)
                return;
            // Hide sends a request only once after each Show; repeated Hide calls do nothing until
            // Show sets show again.
            if (show)
            {
                CustomerQr.Hide();
                SetOrderId();
                show = false;
            }
        }
        public static void Show(string userName, string userPoints, string discount, string writeOffAvailable)
        {
            if (!Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_enabled)
                return;
            // show is set before the request, so a later Hide still sends a hide request even when
            // the show request failed.
            show = true;
            try
            {
                PluginContext.Log.Info($"Start show user points {userName} - {userPoints}");

                CustomerQr.Show(userName, userPoints, discount, writeOffAvailable);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
    public static class CustomerQr
    {
        public static void Show(string userName, string userPoints, string discount, string writeOffAvailable)
        {
            try
            {
                // Each text setting is a template whose placeholder is replaced, e.g. a
                // display_points of "Points: {{userPoints}}" with userPoints "120" gives "Points:
                // 120"; a null setting yields a null field.
                var data = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    args = new
                    {
                        name = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_user?.Replace("{{userName}}", userName),
                        points = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_points?.Replace("{{userPoints}}", userPoints),
                        color = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_border,
                        img = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_question,
                        discount = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_discount?.Replace("{{discount}}", discount),
                        writeOffAvailable = Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_write_off_available?.Replace("{{writeOffAvailable}}", writeOffAvailable),
                        message = false
                    }
                });
                PluginContext.Log.Info(data);

                // The body is sent as UTF-8, so non-ASCII text from the templates and names is
                // kept.
                using (var client = new System.Net.WebClient
                {
                    Encoding = System.Text.Encoding.UTF8,
                    Headers = { { "Content-Type", "application/json" } },
                })
                    client.UploadString(Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_url + "/api/UserPoint/show", data);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
        static public void Hide()
        {
            try
            {
                // Hide posts only an empty args object.
                var data = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    args = new
                    {
                    }
                });
                PluginContext.Log.Info(data);
                // Uses the WebClient default encoding, which is enough here because the body holds
                // only ASCII.
                using (var client = new System.Net.WebClient
                {
                    Headers = { { "Content-Type", "application/json" } },
                })
                    client.UploadString(Resto.Front.Api.RalvoRio.Properties.Settings.Default.display_url + "/api/UserPoint/hide", data);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());

            }
        }
    }
}

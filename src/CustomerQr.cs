/*
 * Sends loyalty details to a customer-facing display over HTTP. Show fills display text templates
 * from settings by replacing placeholders with the given values, serializes them as JSON and posts
 * them to the display's show endpoint. Hide posts an empty parameters object to the hide endpoint.
 * Both methods log errors instead of throwing, so the till keeps working when the display is
 * unreachable.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Properties;

namespace Resto.Front.Api.RalvoRio;

public static class CustomerQr
{
    private static readonly PluginLogger _logger = new PluginLogger("CustomerQr");

    /// <summary>
    /// Each field takes a template from settings and swaps in its placeholder, so a display_user of
    /// "Hello, {{userName}}" with userName "Guest" becomes "Hello, Guest". If a template setting is
    /// null, the ?. leaves that field null and it is sent as JSON null.
    /// </summary>
    public static void Show(string userName, string userPoints, string discount, string writeOffAvailable)
    {
        try
        {
            var data = new
            {
                parameters = new 
                {
                    userInformation = Settings.Default.display_user?.Replace("{{userName}}", userName),
                    additionalInformation1 = Settings.Default.display_points?.Replace("{{userPoints}}", userPoints),
                    additionalInformation2 = Settings.Default.display_border,
                    additionalInformation3 = Settings.Default.display_question,
                    additionalInformation4 = Settings.Default.display_discount?.Replace("{{discount}}", discount),
                    additionalInformation5 = Settings.Default.display_write_off_available?.Replace("{{writeOffAvailable}}", writeOffAvailable),
                    hideAdvertise = false
                }
            };
            var data_post = JsonConvert.SerializeObject(data);
            _logger.Info(data_post);

            using var webClient = new WebClient
            {
                Encoding = Encoding.UTF8,
                Headers = { { "Content-Type", "application/json" } }
            };
            // UploadString with no method given sends a POST. The response is discarded, and
            // network failures are caught by the handler below.
            _ = webClient.UploadString(Settings.Default.display_url + "/api/UserPoint/show", data_post);
        }
        catch (Exception ex)
        {
            _logger.Error("Error showing customer QR", ex);
        }
    }

    public static void Hide()
    {
        try
        {
            // This serializes to {"parameters":{}}.
            var post = JsonConvert.SerializeObject(new
            {
                parameters = new {}
            });
            _logger.Info(post);

            using var webClient = new WebClient
            {
                Headers = { { "Content-Type", "application/json" } }
            };
            _ = webClient.UploadString(Settings.Default.display_url + "/api/UserPoint/hide", post);
        }
        catch (Exception ex)
        {
            _logger.Error("Error hiding customer QR", ex);
        }
    }
}

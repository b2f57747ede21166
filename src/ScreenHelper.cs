/*
 * Wraps CustomerQr behind the display_enabled setting and remembers which order is on the display.
 * The show flag makes Hide send a request only once after each Show. SetOrderId stores the current
 * order, and Hide clears it.
 */
using System;
using Resto.Front.Api.RalvoRio.Logger;
using Resto.Front.Api.RalvoRio.Properties;

namespace Resto.Front.Api.RalvoRio;

public static class ScreenHelper
{
    private static readonly PluginLogger _logger = new PluginLogger("ScreenHelper");
    private static Guid? _orderId = null;
    /// <summary>
    /// Returns false when no order is remembered, even if the orderId passed in is null.
    /// </summary>
    public static bool CheckOrderId(Guid? orderId)
    {
        if (_orderId != null)
        {
            return _orderId == orderId;
        }

        return false;
    }

    public static void SetOrderId(Guid? orderId = null)
    {
        _orderId = orderId;
    }

    private static bool show = true;
    /// <summary>
    /// show starts as true, so the first Hide sends a request even with no earlier Show. After
    /// Show, Hide, Hide, only one hide request goes out.
    /// </summary>
    public static void Hide()
    {
        if (!Settings.Default.display_enabled)
            return;
        //Hide screen and clear orderId
        if (show)
        {
            CustomerQr.Hide();
            _orderId = null;
            show = false;
        }
    }
        
    public static void Show(string userName, string userPoints, string discount, string writeOffAvailable)
    {
        //Show if enabled
        if (!Settings.Default.display_enabled)
            return;
        
        // The flag is set before the request, so a later Hide still sends a request even if this
        // Show failed.
        show = true;
        try
        {
            _logger.Info("Start show user points " + userName + " - " + userPoints);
            CustomerQr.Show(userName, userPoints, discount, writeOffAvailable);
        }
        catch (Exception ex)
        {
            _logger.Error("Error showing user points", ex);
        }
    }
}

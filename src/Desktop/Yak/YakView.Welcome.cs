/*
 * Loads the subscription expiry date and drives the welcome panel for this view. LoadOfferAsync
 * reads the expiry through the session offer or the public subscription call, then refreshes the
 * info row. ShowWelcomeAsync shows the welcome panel and, when asked, queries the device either to
 * add its subscription or to pick a welcome state.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using ServiceLib.Common;
using ServiceLib.Yak;

namespace v2rayN.Desktop.Yak;

public partial class YakView : UserControl
{
    private enum WelcomeState
    {
        SignedOut = 0,
        NeedsEmail = 1,
        SignedIn = 2,
    }

    private async Task LoadOfferAsync()
    {
        // Stamped before any request, so it is set even when there is no URL or the load fails.
        _nextOfferLoad = DateTime.Now.AddMinutes(10);
        if (_subUrl == null)
        {
            _expireAt = null;
            UpdateInfoRow();
            return;
        }

        try
        {
            var expire = YakPay.HasSession
                ? (await YakPay.LoadOfferAsync(new YakPay.Caller(_subUrl, YakIdentity.Hwid))).ExpireAt
                : (await YakPay.SubPublicAsync(_subUrl)).ExpireAt;
            // The date is converted to UTC, and a missing or unparsable date clears the expiry, as
            // a 404 does.
            _expireAt = expire != null && DateTime.TryParse(expire, null, DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : null;
        }
        catch (YakPay.HttpError ex) when (ex.Code == 404)
        {
            _expireAt = null;
        }
        catch (Exception ex)
        {
            // Other failures keep the previous expiry value.
            Logging.SaveLog("YakView offer", ex);
        }
        UpdateInfoRow();
    }

    private async Task ShowWelcomeAsync(bool checkDevice)
    {
        panelHome.IsVisible = false;
        panelWelcome.IsVisible = true;
        homeHeader.IsVisible = false;
        if (!checkDevice)
        {
            return;
        }

        // Set before the device call, so a 401 or 403 leaves the signed-out state showing.
        SetWelcome(WelcomeState.SignedOut, null);
        try
        {
            var device = await YakPay.DeviceAsync();
            if (device.SubscriptionUrl != null)
            {
                await AddSubscriptionAsync(device.SubscriptionUrl);
                return;
            }
            SetWelcome(device.EmailRequired ? WelcomeState.NeedsEmail : WelcomeState.SignedIn,
                device.TrialAvailable ? device.TrialDays : null);
        }
        catch (YakPay.HttpError ex) when (ex.Code == 401 || ex.Code == 403)
        {
            // Not signed in: keep the signed-out welcome.
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakView device", ex);
        }
    }
}

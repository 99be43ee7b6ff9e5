using Android.Graphics;
using Android.OS;
using Android.Widget;
using FFImageLoading;
using FFImageLoading.Maui;
using FFImageLoading.Views;
using MAUIUtils.Controls;
using Microsoft.Maui.Handlers;

namespace MAUIUtils.Handlers;

public class SizedImageHandler : ImageHandler
{
    // The page hooked on connect.
    private Page hookedPage;

    /// <summary>
    /// Hooks the image to the current page so leaving that page makes it reload at its new size.
    /// </summary>
    protected override void ConnectHandler(ImageView platformView)
    {
        base.ConnectHandler(platformView);

        if (VirtualView is SizedImage sizedImage)
        {
            ////Whenever we navigate to Page, we should make Initiliazed = false
            if (Shell.Current?.CurrentPage != null)
            {
                // Remove before add so a reconnect does not attach the handler twice.
                hookedPage = Shell.Current.CurrentPage;
                hookedPage.Disappearing -= sizedImage.PageDisappearingEvent;
                hookedPage.Disappearing += sizedImage.PageDisappearingEvent;
            }
        }
    }

    protected override void DisconnectHandler(ImageView platformView)
    {
        base.DisconnectHandler(platformView);

        if (VirtualView is SizedImage sizedImage)
        {
            if (hookedPage != null)
            {
                // Detaches from the page hooked on connect, whichever page is current now.
                hookedPage.Disappearing -= sizedImage.PageDisappearingEvent;
                hookedPage = null;
            }
        }
    }
}

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MAUIUtils.Controls;

/// <summary>
/// Image whose source URL carries the size it is laid out at.
/// </summary>
public class SizedImage : Image
{
    /// <summary>
    /// These must match the constants in ImageViewExtension so both build the same URLs.
    /// </summary>
    public const string ImageScaleFit = "c_fit";
    public const string ImageScaleFitHeight = "c_fit::HEIGHT";
    public const string ImageScaleFill = "c_fill";

    public static readonly BindableProperty ImagePathProperty = BindableProperty.Create(
        propertyName: "ImagePath",
        returnType: typeof(string),
        declaringType: typeof(SizedImage),
        defaultValue: string.Empty,
        defaultBindingMode: BindingMode.OneWay,
        propertyChanged: ImagePathPropertyChangeEvent);

    public string ImagePath
    {
        get { return (string)GetValue(ImagePathProperty); }
        set { SetValue(ImagePathProperty, value); }
    }

    public bool Initialized { get; set; }

    /// <summary>
    /// Defaults to fit-to-height, and this class never passes another scale.
    /// </summary>
    private string GetImageURL(string imagePath, int width, int height, string scaleType = ImageScaleFitHeight)
    {


        if (imagePath.Contains("http://") || imagePath.Contains("https://"))
        {
            //External url
            return imagePath;
        }
        var baseUrl = "https://res.cloudinary.com/example-cloud/image/upload/";

        if (string.IsNullOrWhiteSpace(scaleType))
        {
            scaleType = ImageScaleFill;
        }

        if (scaleType == ImageScaleFitHeight)
        {
            return $"{baseUrl}{ImageScaleFit},h_{height}/q_auto,f_auto/{imagePath}";
        }

        return $"{baseUrl}{scaleType},w_{width},h_{height}/q_auto,f_auto/{imagePath}";
    }

    private void SetImageSource(string imagePath, int width, int height)
    {

       // Any path that fails to parse as a Uri throws here.
       var imageUrl = GetImageURL(imagePath, width, height);

        this.Source = ImageSource.FromUri(new Uri(imageUrl));
    }

    //When image path changes we should set image
    static void ImagePathPropertyChangeEvent(BindableObject bindable, object oldValue, object newValue)
    {
        SizedImage sizedImage = bindable as SizedImage;

        string value = (string)newValue;
        if (string.IsNullOrWhiteSpace(value))
        {
            sizedImage.Source = null;
            return;
        }

        // Actual size is used first, then the requested size; either side at zero or below defers
        // loading to ArrangeOverride.
        int width = (int)sizedImage.Width;
        int height = (int)sizedImage.Height;

        if (width <= 0)
        {
            width = (int)sizedImage.WidthRequest;
        }

        if (height <= 0)
        {
            height = (int)sizedImage.HeightRequest;
        }

        if (height <= 0 || width <= 0)
        {
            sizedImage.Source = null;

            //Based on the image properties, it will load on NativeImage Projection, Arrange or Measure. In our case the SizedImage is inside View.
            //However in this particular case it calls Projection() first to map the bounds after the View loads, and Width and Height isn't known at this point.
            //So we need this initialized so after the SizedImage Projection its able to resize correctly 
            sizedImage.Initialized = false;
            return;
        }

        sizedImage.Initialized = true;
        sizedImage.SetImageSource(value, width, height);
    }

    /// <summary>
    /// Marks the image for reload on the next arrange.
    /// </summary>
    public void PageDisappearingEvent(object? sender, EventArgs e)
    {
        //If we are navigating away then we need to reset the image size
        this.Initialized = false;
    }

    /// <summary>
    /// Loads at most once per Initialized reset, using the arranged bounds as the size.
    /// </summary>
    protected override Size ArrangeOverride(Rect bounds)
    {
        if (!this.Initialized && !string.IsNullOrWhiteSpace(ImagePath))
        {
            this.Initialized = true;
            this.SetImageSource(ImagePath, (int)bounds.Width, (int)bounds.Height);
        }

        return base.ArrangeOverride(bounds);
    }
}

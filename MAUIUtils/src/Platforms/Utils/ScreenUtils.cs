using Android.Util;



namespace MAUIUtils.Platforms.Utils
{
    /// <summary>
    /// All values are null until InitializeScreenUtils runs. Before that, the conversions return
    /// NaN and ScreenWidth/ScreenHeight return null.
    /// </summary>
    public static class ScreenUtils
    {
        /// <summary>
        /// Represents the logical density of the display, that is, the mapping from real screen pixel dimensions to scaled pixel dimensions. 
        /// </summary>
        /// <remarks>
        /// This value controls the mapping of physical pixels to virtual dip pixels
        /// </remarks>
        public static double? ScreenDensity { get; private set; }

        /// <summary>
        /// Gets the dpi.
        /// </summary>
        /// <remarks>
        /// nDpi is what android itself uses, especially for font sizes.  This is the resolution that is saying: apply this change on screens that have more or less between this 
        /// mdpi, hdpi, xhdpi
        /// </remarks>
        public static double? ScreenDensityDPI { get; private set; }

        /// <summary>
		/// The full width, in pixels, of the display
		/// </summary>
		public static int? ScreenFullWidth { get; private set; }

        /// <summary>
        /// The full height, in pixels, of the display
        /// </summary>
        public static int? ScreenFullHeight { get; private set; }

        /// <summary>
        /// The logical width, in pixels, of the display
        /// </summary>
        public static int? ScreenWidth => (int?)(ScreenFullWidth / ScreenDensity);

        /// <summary>
        /// The logical height, in pixels, of the display
        /// </summary>
        public static int? ScreenHeight => (int?)(ScreenFullHeight / ScreenDensity);

        /// <summary>
        /// Initializes the screen utilities.
        /// </summary>
        /// <param name="displayMetrics">Display metrics.</param>
        public static void InitializeScreenUtils(DisplayMetrics displayMetrics)
        {
            // ScreenWidth/ScreenHeight divide full pixels by this density and truncate. For
            // example, 1080 px at 2.625 gives 411.
            ScreenDensity = displayMetrics.Density;
            // The DensityDpi enum is stored as its integer dpi, e.g. 480 for xxhdpi.
            ScreenDensityDPI = (int)displayMetrics.DensityDpi;
            ScreenFullWidth = displayMetrics.WidthPixels;
            ScreenFullHeight = displayMetrics.HeightPixels;
        }

        /// <summary>
        /// Return the number of pixels that equate to dps dps.
        /// </summary>
        /// <returns>The pixels.</returns>
        /// <param name="dps">Dps.</param>
        public static double GetPixels(double dps)
        {
            // The ?? binds looser than *, so only an uninitialised density gives NaN. 10 dp at
            // density 2 gives 20 px.
            return dps * ScreenDensity ?? double.NaN;
        }

        /// <summary>
        /// Return the number of dps that equate to pixels pixels. 
        /// </summary>
        /// <returns>The dps.</returns>
        /// <param name="pixels">Pixels.</param>
        public static double GetDps(double pixels)
        {
            // 30 px at density 3 gives 10 dp. The result is NaN until InitializeScreenUtils runs.
            return pixels / ScreenDensity ?? double.NaN;
        }
    }
}

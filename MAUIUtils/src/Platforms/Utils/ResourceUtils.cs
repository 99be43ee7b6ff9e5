/*
 * Resolves a color resource id for the given context by reading its packed ARGB int through
 * ContextCompat and rebuilding an Android Color from its alpha, red, green and blue components.
 */
using Android.Content;
using Android.Graphics;

using AndroidX.Core.Content;

namespace MAUIUtils.Platforms.Utils
{
	public static class ResourceUtils
	{
		public static Color GetColorFromResources(Context context, int resourceId)
		{
			int argbColor = ContextCompat.GetColor(context, resourceId);
			int a = Color.GetAlphaComponent(argbColor);
			int r = Color.GetRedComponent(argbColor);
			int g = Color.GetGreenComponent(argbColor);
			int b = Color.GetBlueComponent(argbColor);

			return Color.Argb(a, r, g, b);
		}
	}
}

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Util;

using Java.Security;
using Java.Util;

using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System;
using Microsoft.Maui.ApplicationModel;
using Plugin.Maui.FormsMigration;

namespace MAUIUtils.Platforms.Utils
{
	public static class DroidUtils
	{
		/// <summary>
		/// SHA-256 of "packageName signatureChars" from the first signer. The first 9 bytes (72
		/// bits) encode to 12 Base64 characters, which are cut to 11. Any failure, including no
		/// signer, returns null.
		/// </summary>
		public static string GetAppHash(Context context)
		{
			try
            {
				Signature sig = context.PackageManager.GetPackageInfo(context.PackageName, PackageInfoFlags.SigningCertificates).SigningInfo.GetApkContentsSigners().FirstOrDefault();
				string appInfo = context.PackageName + " " + sig.ToCharsString();
				MessageDigest messageDigest = MessageDigest.GetInstance("SHA-256");
				messageDigest.Update(Encoding.UTF8.GetBytes(appInfo));
				return Base64.EncodeToString(Arrays.CopyOfRange(messageDigest.Digest(), 0, 9), Base64Flags.NoPadding | Base64Flags.NoWrap).Substring(0, 11);
			}
			catch (Exception)
			{
			}

			return null;
		}

		public static void RedirectToAppStore(Activity activity)
		{
			// Evidently this is something that can happen on Android.  Ensure that it doesn't happen.
			try
            { 
				// Attempt to take the user straight to the Play Store on their device to update the app they have installed
				try
				{
					// The market: scheme opens the store app. Without a handler for it, the https
					// page is opened instead.
					activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + activity.PackageName)));
				}
				catch (ActivityNotFoundException)
				{
					// Open the app page in the web browser since this device doesn't have any apps that can handle our, more specific, app link.
					activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + activity.PackageName)));
				}
				catch (Exception)
				{
					
				}

				// Close this out to prevent others from trying to do the same
				Thread.Sleep(1000);
				// Runs whether or not a store page opened. The one-second sleep blocks the calling
				// thread first.
				activity.Finish();
			}
            catch { }
		}

		public static void OpenEmailComposer(Activity activity, IEnumerable<string> emailRecipients, string subject = null, string body = null)
		{
			try
			{
				// SENDTO with a bare mailto: data limits handlers to e-mail apps. Recipients go in
				// as an array, and null recipients put a null extra. If no app can take the
				// intent, the exception is swallowed.
				Intent emailIntent = new Intent(Intent.ActionSendto)
				 .SetData(Android.Net.Uri.Parse("mailto:"))
				 .PutExtra(Intent.ExtraEmail, emailRecipients?.ToArray()); // Email
				 
				if (!string.IsNullOrWhiteSpace(subject))
                {
					emailIntent.PutExtra(Intent.ExtraSubject, subject); // Subject
				}

				if (!string.IsNullOrWhiteSpace(body))
				{
					emailIntent.PutExtra(Intent.ExtraText, body); // Body text
				}

				activity.StartActivity(emailIntent);
			}
			catch (Exception)
			{
			}
		}
	}
}

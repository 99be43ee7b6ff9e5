
/*
 * Builds and shows Android alert dialogs from a DialogOptions bag. Title, Message and Items each
 * prefer an explicitly set value, fall back to a resource read through the options' Activity, and
 * otherwise yield an empty value, so BuildDialog can test emptiness without null checks.
 * BuildDialog turns the options into an AlertDialog.Builder; ShowDialog creates, wires and shows
 * the dialog on the UI thread and waits in 50 ms steps until it exists before returning it. The
 * loading variant puts an indeterminate progress bar in the dialog's view before delegating to
 * ShowDialog.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;

using System;
using System.Threading.Tasks;
using System.Diagnostics;
using Activity = Android.App.Activity;
using System.Linq;

namespace MAUIUtils.Platforms.Utils
{
	public static class DialogUtils
	{
		public class DialogOptions
		{
			public EventHandler<DialogClickEventArgs> ItemSelected { get; set; }

			public EventHandler Cancel { get; set; }

			public Activity Activity { get; private set; }

			private string _title { get; set; }
			public string Title
			{
				get
				{
					// Whitespace-only text counts as unset, so a resource title still takes over
					// from "   ".
					if (!string.IsNullOrWhiteSpace(_title))
					{
						return _title;
					}
					else
					{
						// A zero id means no resource was given; a failed lookup is logged and
						// falls through to the empty string.
						if (TitleResourceId != 0 && Activity.Resources != null)
						{
							try
							{
								return Activity.Resources.GetString(TitleResourceId);
							}
							catch (Exception ex)
							{
								Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "DialogUtils->Title->get");
							}
						}

						return "";
					}
				}
				set
				{
					_title = value;
				}
			}

			public int TitleResourceId { get; set; }

			private string _message { get; set; }
			public string Message
			{
				get
				{
					if (!string.IsNullOrWhiteSpace(_message))
					{
						return _message;
					}
					else
					{
						if (MessageResourceId != 0 && Activity.Resources != null)
						{
							try
							{
								return Activity.Resources.GetString(MessageResourceId);
							}
							catch(Exception ex)
							{
								Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "DialogUtils->Message->get");
							}
						}

						return "";
					}
				}
				set
				{
					_message = value;
				}
			}

			public int MessageResourceId { get; set; }

			private string[] _items { get; set; }
			public string[] Items
			{
				get
				{
					// An empty array counts as unset just like null, so the resource array is
					// tried next.
					if (_items != null && _items.Length > 0)
					{
						return _items;
					}
					else
					{
						if (ItemsResourceId != 0 && Activity.Resources != null)
						{
							try
							{
								return Activity.Resources.GetStringArray(ItemsResourceId);
							}
							catch (Exception ex)
							{
								Logging.Log.WriteLine(TraceLevel.Error, ex.Message, "DialogUtils->Items->get");
							}
						}

						// An empty array rather than null keeps BuildDialog's Items.Any() call
						// from throwing.
						return new string[0];
					}
				}
				set
				{
					_items = value;
				}
			}

			public int ItemsResourceId { get; set; }

			public View View { get; set; }

			public DialogButton NeutralButton { get; set; }

			public DialogButton NegativeButton { get; set; }

			public DialogButton PositiveButton { get; set; }

			public bool IsCancelable { get; set; }

			public int? StyleID { get; set; }

			public DialogOptions(Activity activity)
			{
				Activity = activity;
			}

			public class DialogButton
			{
				public string Text { get; private set; }

				public EventHandler<DialogClickEventArgs> Action { get; private set; }

				public DialogButton()
				{
				}

				public DialogButton(string text)
				{
					Text = text;
				}

				public DialogButton(string text, EventHandler<DialogClickEventArgs> action)
				{
					Text = text;
					Action = action;
				}
			}
		}

		public static AlertDialog.Builder BuildDialog(DialogOptions dialogOptions)
		{
			AlertDialog.Builder alertDialogBuilder;
			// The two-argument Builder constructor takes a theme resource id; without StyleID the
			// activity's default dialog theme applies.
			if (dialogOptions.StyleID.HasValue)
            {
				alertDialogBuilder = new AlertDialog.Builder(dialogOptions.Activity, dialogOptions.StyleID.Value);

			}
			else
            {
				alertDialogBuilder = new AlertDialog.Builder(dialogOptions.Activity);
			}

			if (!string.IsNullOrWhiteSpace(dialogOptions.Title))
			{
				alertDialogBuilder.SetTitle(dialogOptions.Title);
			}

			if (!string.IsNullOrWhiteSpace(dialogOptions.Message))
            {
				alertDialogBuilder.SetMessage(dialogOptions.Message);
			}

			if (dialogOptions.Items.Any())
			{
				alertDialogBuilder.SetItems(dialogOptions.Items, dialogOptions.ItemSelected);
			}

			if (dialogOptions.View != null)
			{
				alertDialogBuilder.SetView(dialogOptions.View);
			}

			bool hasNeutralButton = (dialogOptions.NeutralButton != null);
			bool hasPositiveButton = (dialogOptions.PositiveButton != null);
			bool hasNegativeButton = (dialogOptions.NegativeButton != null);
			// With no button configured, a neutral "OK" button with no handler is added so the
			// dialog still has a way to be dismissed.
			if (!hasNeutralButton && !hasPositiveButton && !hasNegativeButton)
			{
				alertDialogBuilder.SetNeutralButton("OK", (EventHandler<DialogClickEventArgs>)null);
			}
			else
			{
				if (hasNegativeButton)
				{
					alertDialogBuilder.SetNegativeButton(dialogOptions.NegativeButton.Text, dialogOptions.NegativeButton.Action);
				}

				// A neutral button without text is skipped. ShowLoadingDialog relies on this: its
				// placeholder DialogButton() has null Text, which blocks the default OK while
				// adding no visible button.
				if (hasNeutralButton && dialogOptions.NeutralButton.Text != null)
				{
					alertDialogBuilder.SetNeutralButton(dialogOptions.NeutralButton.Text, dialogOptions.NeutralButton.Action);
				}

				if (hasPositiveButton)
				{
					alertDialogBuilder.SetPositiveButton(dialogOptions.PositiveButton.Text, dialogOptions.PositiveButton.Action);
				}
			}

			return alertDialogBuilder;
		}

		public static AlertDialog ShowDialog(Activity activity, string title, string message)
		{
			return ShowDialog(new DialogOptions(activity)
			{
				Title = title,
				Message = message
			});
		}

		public static AlertDialog ShowDialog(DialogOptions dialogOptions)
		{
			AlertDialog.Builder alertDialogBuilder = BuildDialog(dialogOptions);

			AlertDialog alertDialog = null;
			// Creation, cancel wiring and Show run on the UI thread; alertDialog is captured by
			// the lambda and assigned there.
			dialogOptions.Activity.RunOnUiThread(() =>
			{
				alertDialog = alertDialogBuilder.Create();
				alertDialog.SetCancelable(dialogOptions.IsCancelable);
				
				if (dialogOptions.Cancel != null)
				{
					alertDialog.CancelEvent += dialogOptions.Cancel;
				}

				alertDialog.Show();
			});

			// Blocks the caller, waiting 50 ms per step, until the UI-thread action has created
			// the dialog, so the returned reference is non-null.
			while(alertDialog == null)
			{
				Task.Run(async () =>
				{
					await Task.Delay(50);
				}).Wait();
			}

			return alertDialog;
		}

		public static AlertDialog ShowLoadingDialog(Activity activity, string title, string message)
		{
			return ShowLoadingDialog(new DialogOptions(activity)
			{
				Title = title,
				Message = message
			});
		}

		/// <summary>
		/// Returns null without showing anything when the options or their activity are missing.
		/// </summary>
		public static AlertDialog ShowLoadingDialog(DialogOptions dialogOptions)
		{
			if (dialogOptions == null || dialogOptions.Activity == null)
			{
				return null;
			}

			View infiniteSpinner = new ProgressBar(dialogOptions.Activity, null, Android.Resource.Attribute.ProgressBarStyleHorizontal)
			{
				Activated = true,
				Enabled = true,
				Indeterminate = true
			};

			// Replaces any View the caller had set on the options.
			dialogOptions.View = infiniteSpinner;

			// Non-cancelable loading dialogs get a textless neutral button, so BuildDialog adds no
			// button at all and the dialog stays open until closed in code.
			if(dialogOptions.IsCancelable == false)
            {
				dialogOptions.NeutralButton = new DialogOptions.DialogButton();
			}

			return ShowDialog(dialogOptions);
		}
	}
}

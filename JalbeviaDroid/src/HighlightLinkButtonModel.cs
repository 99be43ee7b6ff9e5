using System;
using System.Linq;
using RestaurantApp;

namespace Jalbevia.Droid
{
	public class HighlightLinkButtonModel
	{
		public BrandL SelectedBrand { get; set; }
		public string LinkOriginal { get; set; }
		public string LinkTextValue { get; set; }
		public string LinkPageValue { get; set; }
		public int LinkCMSGrupoValue { get; set; }
		public string CMSLink
        {
			set
			{
				// Resets both targets so a value without '#' keeps neither of them, though the
				// link and caption texts keep their earlier values.
				LinkPageValue = null;
				LinkCMSGrupoValue = 0;
				int separatorIndex = value?.IndexOf("#") ?? (-1);
				if (separatorIndex >= 0)
				{
					LinkOriginal = value;
					LinkTextValue = value.Substring(0, separatorIndex).ToUpperInvariant();
					// Takes the text between the first and last '#', or the rest of the value when
					// there is only one '#'. For example, "Ver menu#cms12#" and "Ver menu#cms12"
					// both give "cms12".
					int end = value.LastIndexOf("#") > separatorIndex ? value.LastIndexOf("#") : value.Length;
					string text = value.Substring(separatorIndex + 1, end - separatorIndex - 1).ToLower();
					if (text == "plano_nutricional")
					{
						LinkPageValue = text;
					}
					else if (text.Contains("cms"))
					{
						// Any non-numeric leftover parses to 0, which leaves IsCMSgroup false.
						int.TryParse(text.Replace("cms", ""), out var result);
						LinkCMSGrupoValue = result;
					}
				}
			}
		}
		public bool IsNutritionalPlan => LinkPageValue == "plano_nutricional";
		public bool IsCMSgroup => LinkCMSGrupoValue > 0;
	}
}

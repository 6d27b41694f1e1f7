/*
 * Data for a grouped settings list: each `groupSettings` is a titled List of `classSettings` rows
 * with title, subtitle and text colour.
 */
using Xamarin.Forms;
using System.Collections.Generic;

namespace PelroLin
{
	public class classSettings
	{
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public Color txtColor {get;set;}
	}

	public class groupSettings : List<classSettings>
	{
		public string Title { get; set; }
		public string ShortTitile { get; set; }

		public groupSettings(string title, string shortTitle)
		{
			Title = title;
			ShortTitile = shortTitle;
		}
	}
}

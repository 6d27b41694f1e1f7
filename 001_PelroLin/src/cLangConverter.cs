/*
 * Gives XAML bindings a translation lookup: the binding parameter is looked up in
 * `cConstants._lstLang`, and its text is returned when found.
 */
using System;
using Xamarin.Forms;
using PelroLin.Persistence;

namespace PelroLin
{
	public class cLangConverter : IValueConverter
	{									
		public cLangConverter ()
		{
		}
			
		/// <summary>
		/// Ignores the bound value and uses only the parameter; the list is scanned twice (Exists,
		/// then Find), and a missing key returns the parameter itself.
		/// </summary>
		public object Convert(object value, Type targetType, 
							  object parameter, System.Globalization.CultureInfo culture)
		{
			string sLang = parameter as string;
			string sRet = sLang;

			if (cConstants._lstLang.Exists ((cConstants.strucLanguage obj) => 
				{ return obj.lang.Equals (sLang); }))
			{
				sRet = cConstants._lstLang.Find (
					(cConstants.strucLanguage obj) => 
					{ return obj.lang.Equals(sLang);
				}).txt;
			}

			return sRet;
		}

		public object ConvertBack(object value, Type targetType, 
								  object parameter, System.Globalization.CultureInfo culture)
		{
			return value;
		}

		public object Translate (string pIn) 
		{
			return "T" + pIn;
		}
		public string translateString(string sIn)
		{
			return sIn;
		}
	}
}

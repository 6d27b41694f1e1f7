/*
 * Resolves a "vstvbih" folder under the shared Downloads directory and creates it if needed. It
 * returns the folder's path, or cConstants._sErrorNoSDCard when the folder still does not exist
 * afterwards.
 */
using System;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Webkit;
using Java.IO;
using Xamarin.Forms;
using PelroLin;
using PelroLin.Droid;

[assembly: Dependency(typeof(GetDocFolder))]

namespace PelroLin.Droid
{
    public class GetDocFolder :IGetDocFolder
    {

		public string getFolder4Doc()
		{
			var dir = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads), "vstvbih");
			dir.Mkdirs();

			if (!dir.Exists())
				return (cConstants._sErrorNoSDCard);

			return (dir.ToString());
		}
	}
}

/*
 * Opens a document's bytes in an external viewer app. It writes the bytes to the given path, makes
 * a content or file URI for it depending on the Android version, and starts an ACTION_VIEW intent
 * with the MIME type taken from the extension. It returns an empty string when a viewer started,
 * otherwise a translated message naming the missing format.
 */
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Webkit;
using Java.IO;
using Xamarin.Forms;
using PelroLin;
using PelroLin.Droid;

[assembly: Dependency(typeof(cViewCaseDocService))]

namespace PelroLin.Droid
{
    public class cViewCaseDocService :IViewCaseDoc
    {

		string IViewCaseDoc.ShowDoc(byte[] bytes, string Name)
		{

			// The path is lower-cased before writing, so the file is written to the lower-cased
			// path.
			var _Name = Name.ToLower();
			System.IO.File.WriteAllBytes(_Name,bytes);
			var context = Forms.Context;
			
			Android.Net.Uri uriPath = null;
			var intent = new Intent(Intent.ActionView);

			// From Android 7.0 file URIs cannot be passed to other apps, so a FileProvider content
			// URI is used; Name must then contain "/" to split the folder from the file name.
			if (Build.VERSION.SdkInt >= (Android.OS.BuildVersionCodes.N))//-- Android Version 7.0+
			{
				var fileName = _Name.Substring(_Name.LastIndexOf("/") + 1);
				Java.IO.File dir = new Java.IO.File(_Name.Substring(0, _Name.LastIndexOf("/")));
				Java.IO.File newFile = new Java.IO.File(dir, fileName);
				uriPath = Android.Support.V4.Content.FileProvider.GetUriForFile(context, "com.elralix.pelrolin", newFile);
				// The intent has no data or type yet, so every default ACTION_VIEW handler is
				// listed and each one gets read access to the URI.
				var resInfoList = context.PackageManager.QueryIntentActivities(intent, PackageInfoFlags.MatchDefaultOnly);
				for (int i = 0; i < resInfoList.Count; i++)
				{
					var packageName = resInfoList[i].ActivityInfo.PackageName;
					context.GrantUriPermission(packageName, uriPath, ActivityFlags.GrantReadUriPermission) ;
				}
			}
			else
			{
				uriPath = Android.Net.Uri.FromFile(new Java.IO.File(_Name));
			}

			var ext = MimeTypeMap.GetFileExtensionFromUrl(_Name);
			var mime = MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
			if (ext != null)
			{
				mime = MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
			}
			intent.SetDataAndType(uriPath, mime);
			intent.SetFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
			if (intent.ResolveActivity(context.PackageManager)==null)
			{
				// The message names the MIME subtype, so "application/pdf" becomes "pdf".
				// An unknown extension has no MIME type, so the extension itself is named.
				var nSlashIdx = mime?.LastIndexOf("/", StringComparison.OrdinalIgnoreCase) ?? -1;
				var sFormat = mime ?? ext;
				if (nSlashIdx != -1)
				{
					sFormat = (mime.Substring(System.Math.Min(nSlashIdx + 1, mime.Length-1)));
				}
				return string.Format("{0} {1} {2}",translateString("Da biste otvorili ovaj dokument, neophodno je da instalirate preglednik za"), sFormat,translateString("datoteke."));
			}
			else
			{
				context.StartActivity(intent);
				return "";
			}
		}



		/// <summary>
		/// Returns the txt of the _lstLang entry whose lang equals sIn ignoring case, or sIn itself
		/// when no entry matches.
		/// </summary>
		public string translateString(string sIn)
		{
			var strOut = sIn;
			if (cConstants._lstLang.Exists(obj => obj.lang.Equals(sIn, StringComparison.OrdinalIgnoreCase)))
			{
				strOut = cConstants._lstLang.Find(obj => obj.lang.Equals(sIn, StringComparison.OrdinalIgnoreCase)).txt;
			}
			return strOut;
		}
	}
}

/*
 * Holds one walkthrough slide read from JSON, with its title, detail, optional media path, button
 * and action, plus flags for present text and an image loaded lazily from the media path.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ValroVan
{
	public class WalkthroughSlide
	{
		private ImageSource _image;

		public bool HasTitle => !string.IsNullOrEmpty(Title);
		public bool HasDetail => !string.IsNullOrEmpty(Detail);

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("detail")]
		public string Detail { get; set; }

		[JsonProperty("media", NullValueHandling = NullValueHandling.Ignore)]
		public string Media { get; set; }

		public ImageSource Image
		{
			get
			{
				// Caches the first loaded image; without Media this stays null.
				if (_image == null && Media != null)
				{
					// On Android, "intro.png" becomes "/android_asset/intro.png"; other platforms
					// use Media unchanged.
					var path = Device.RuntimePlatform == Device.Android ? System.IO.Path.Combine("/android_asset/", Media) : Media;
					_image = FileManager.ReadLocalImage(path);
				}
				return _image;
			}
		}

		[JsonProperty("button", NullValueHandling = NullValueHandling.Ignore)]
		public string Button { get; set; }

		[JsonProperty("action", NullValueHandling = NullValueHandling.Ignore)]
		public string Action { get; set; }
	}
}

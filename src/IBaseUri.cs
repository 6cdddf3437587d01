namespace ValroVan {
	/// <summary>
	/// Root folders for app files on the device.
	/// </summary>
	public interface IBaseUri {
		string GetAppData();
		string GetAppExternalData();
        string GetHybridWebViewContentsFolder();
	}
}

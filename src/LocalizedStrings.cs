/*
 * Serves user-facing text by key from XML resource files embedded in the assembly. It picks a
 * language table by the current culture and falls back to a default table. Init must run first: it
 * parses the default resource and fifteen language resources into dictionaries held in static
 * state. Each public property passes a string literal matching its own name to GetValue, which
 * tries the table for Culture.Name, then the default table, and finally returns the key itself.
 * Two properties also insert a store name chosen by the running platform into their text with
 * String.Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
namespace ValroVan
{
	/// <summary>
	/// Static class, so Culture and the loaded tables are shared by every caller in the process.
	/// Text is resolved on every property read and never cached, so a change to Culture affects
	/// only reads made after it.
	/// </summary>
	public static class LocalizedStrings
	{
		/// <summary>
		/// Each property of this form looks up the key given by its string literal, not by the
		/// property name itself, so renaming a property without changing the literal keeps the old
		/// key. A key absent from every table comes back as the literal itself: reading AppTitle
		/// with no AppTitle entry anywhere yields the text AppTitle.
		/// </summary>
		public static string AppTitle { get { return GetValue("AppTitle"); } }
		public static string AppCopyright { get { return GetValue("AppCopyright"); } }
		public static string AppDescription { get { return GetValue("AppDescription"); } }
		public static string WelcomeToPubReader { get { return GetValue("WelcomeToPubReader"); } }
		public static string AddToLibraryExplanation { get { return GetValue("AddToLibraryExplanation"); } }
		public static string Import { get { return GetValue("Import"); } }
		public static string ScanQRCode { get { return GetValue("ScanQRCode"); } }
		public static string OpenWithEllipsis { get { return GetValue("OpenWithEllipsis"); } }
		public static string PasteURL { get { return GetValue("PasteURL"); } }
		public static string AddViaWiFiExplanation { get { return GetValue("AddViaWiFiExplanation"); } }
		public static string AddViaOpenWithAndroidExplanation { get { return GetValue("AddViaOpenWithAndroidExplanation"); } }
		public static string AddViaOpenWithIOSExplanation { get { return GetValue("AddViaOpenWithIOSExplanation"); } }
		public static string AddViaURLExplanation { get { return GetValue("AddViaURLExplanation"); } }
		/// <summary>
		/// Properties like this one return the stored text exactly as found, with no String.Format
		/// applied here, unlike PaymentsBlockedForUserOrDevice. Any placeholders in the stored text
		/// stay in the returned string.
		/// </summary>
		public static string PubCommConnectToWiFiToBeSeenAsX { get { return GetValue("PubCommConnectToWiFiToBeSeenAsX"); } }
		public static string PubCommNowVisibleAsXonWiFiNetworkY { get { return GetValue("PubCommNowVisibleAsXonWiFiNetworkY"); } }
		public static string PubCommNowInvisible { get { return GetValue("PubCommNowInvisible"); } }
		public static string PubCommInvalidQRCode { get { return GetValue("PubCommInvalidQRCode"); } }
		public static string DownloadSupportedFromHttpUrlsOnly { get { return GetValue("DownloadSupportedFromHttpUrlsOnly"); } }
		public static string NotADirectDownloadLinkOpenInBrowser { get { return GetValue("NotADirectDownloadLinkOpenInBrowser"); } }
		public static string NotADirectDownloadLinkOpenInBrowserExplanation { get { return GetValue("NotADirectDownloadLinkOpenInBrowserExplanation"); } }
		public static string Login { get { return GetValue("Login"); } }
		public static string Home { get { return GetValue("Home"); } }
		public static string Library { get { return GetValue("Library"); } }
		public static string Link { get { return GetValue("Link"); } }
		public static string About { get { return GetValue("About"); } }
		public static string Settings { get { return GetValue("Settings"); } }
		public static string Logout { get { return GetValue("Logout"); } }
		public static string Close { get { return GetValue("Close"); } }
		public static string Download { get { return GetValue("Download"); } }
		public static string More { get { return GetValue("More"); } }
		public static string Description { get { return GetValue("Description"); } }
		public static string Author { get { return GetValue("Author"); } }
		public static string Publisher { get { return GetValue("Publisher"); } }
		public static string Published { get { return GetValue("Published"); } }
		public static string Size { get { return GetValue("Size"); } }
		public static string Pages { get { return GetValue("Pages"); } }
		public static string Error { get { return GetValue("Error"); } }
		public static string OK { get { return GetValue("OK"); } }
		public static string Retry { get { return GetValue("Retry"); } }
		public static string Continue { get { return GetValue("Continue"); } }
		public static string Cancel { get { return GetValue("Cancel"); } }
		public static string NoInternetConnection { get { return GetValue("NoInternetConnection"); } }
		public static string NoInternetConnectionExplanation { get { return GetValue("NoInternetConnectionExplanation"); } }
		public static string RemoveFromLibrary { get { return GetValue("RemoveFromLibrary"); } }
		public static string Purchase { get { return GetValue("Purchase"); } }
		public static string Read { get { return GetValue("Read"); } }
		public static string Stop { get { return GetValue("Stop"); } }
		public static string ErrorLoadingCatalog { get { return GetValue("ErrorLoadingCatalog"); } }
		public static string Restore { get { return GetValue("Restore"); } }
		public static string ErrorFetchingX { get { return GetValue("ErrorFetchingX"); } }
		/// <summary>
		/// Unlike most properties here, the stored text is used as a composite format string, with
		/// the platform's store name as argument {0}.
		/// </summary>
		public static string PaymentsBlockedForUserOrDevice { get { 
			string appStoreName; 
			// RuntimePlatform is a string, and case labels must be constants, so the Xamarin.Forms
			// values compared here are constant strings matched exactly and case-sensitively.
			switch (Xamarin.Forms.Device.RuntimePlatform) { 
				case  Xamarin.Forms.Device.iOS:
					appStoreName = "App Store";
					break;
				case Xamarin.Forms.Device.Android: 
					appStoreName = "Google Play";
					break;
				case Xamarin.Forms.Device.UWP:
					appStoreName = "Microsoft Store";
					break;
				// Any platform value other than the three listed gets the same store name as the
				// iOS case.
				default:
					appStoreName = "App Store";
					break; 
			} 
			// If the looked-up text has no {0}, the store name is simply dropped. Stored text
			// containing {1} or an unpaired brace makes String.Format throw FormatException out of
			// this getter. When the key is missing from every table, GetValue returns the key,
			// which has no braces, so it comes back unchanged.
			return String.Format(GetValue("PaymentsBlockedForUserOrDevice"), appStoreName);
		} }
		public static string PurchasingEllipsis { get { return GetValue("PurchasingEllipsis"); } }
		public static string PreparingDownloadEllipsis { get { return GetValue("PreparingDownloadEllipsis"); } }
		public static string XofYMB { get { return GetValue("XofYMB"); } }
		public static string InstallingEllipsis { get { return GetValue("InstallingEllipsis"); } }
		public static string SynchronizeCatalog { get { return GetValue("SynchronizeCatalog"); } }
		public static string RemoveFromLibraryExplanation { get { return GetValue("RemoveFromLibraryExplanation"); } }
		public static string DownloadingOnMobileNetwork { get { return GetValue("DownloadingOnMobileNetwork"); } }
		public static string DownloadingOnMobileNetworkExplanation { get { return GetValue("DownloadingOnMobileNetworkExplanation"); } }
		public static string VersionX { get { return GetValue("VersionX"); } }
		public static string AreYouSure { get { return GetValue("AreYouSure"); } }
		public static string AreYouSureToSignOut { get { return GetValue("AreYouSureToSignOut"); } }
		public static string PreviousLoginFailed { get { return GetValue("PreviousLoginFailed"); } }
		public static string LoginWinCreateAccountTitle { get { return GetValue("LoginWinCreateAccountTitle"); } }
		public static string LoginWinCreateAccountButtonCaption { get { return GetValue("LoginWinCreateAccountButtonCaption"); } }
		public static string LoginWinCreateAccountExplanation { get { return GetValue("LoginWinCreateAccountExplanation"); } }
		public static string LoginWinSignInTitle { get { return GetValue("LoginWinSignInTitle"); } }
		public static string LoginWinEmailPlaceholder { get { return GetValue("LoginWinEmailPlaceholder"); } }
		public static string LoginWinPasswordPlaceholder { get { return GetValue("LoginWinPasswordPlaceholder"); } }
		public static string LoginWinForgotPasswordLabel { get { return GetValue("LoginWinForgotPasswordLabel"); } }
		public static string PleaseUseValidEmailAddress { get { return GetValue("PleaseUseValidEmailAddress"); } }
		public static string PleaseEnterPassword { get { return GetValue("PleaseEnterPassword"); } }
		public static string LoggingInEllipsis { get { return GetValue("LoggingInEllipsis"); } }
		public static string LoginIncorrect { get { return GetValue("LoginIncorrect"); } }
		public static string Signup { get { return GetValue("Signup"); } }
		public static string SigningUpEllipsis { get { return GetValue("SigningUpEllipsis"); } }
		public static string SignUpAccountAlreadyExists { get { return GetValue("SignUpAccountAlreadyExists"); } }
		public static string EditPassword { get { return GetValue("EditPassword"); } }
		public static string EnterOldPassword { get { return GetValue("EnterOldPassword"); } }
		public static string EnterNewPassword { get { return GetValue("EnterNewPassword"); } }
		public static string PasswordChangedSuccessfully { get { return GetValue("PasswordChangedSuccessfully"); } }
		public static string EditPasswordError { get { return GetValue("EditPasswordError"); } }
		public static string LibraryIsEmpty { get { return GetValue("LibraryIsEmpty"); } }
		public static string LibraryIsEmptyExplanation { get { return GetValue("LibraryIsEmptyExplanation"); } }
		public static string AreYouSureToStopFetch { get { return GetValue("AreYouSureToStopFetch"); } }
		public static string RestorePurchases { get { return GetValue("RestorePurchases"); } }
		public static string RestorePurchasesNothingToRestore { get { return GetValue("RestorePurchasesNothingToRestore"); } }
		public static string RestorePurchasesCompleted { get { return GetValue("RestorePurchasesCompleted"); } }
		public static string NotificationAlertDialogTitle { get { return GetValue("NotificationAlertDialogTitle"); } }
		/// <summary>
		/// The single and plural wordings are separate keys; this getter and the next only return
		/// text and do not choose between them.
		/// </summary>
		public static string UpdatesAvalableLabel1 { get { return GetValue("UpdatesAvalableLabel1"); } }
		public static string UpdatesAvalableLabelN { get { return GetValue("UpdatesAvalableLabelN"); } }
		public static string Update { get { return GetValue("Update"); } }
		public static string Updates { get { return GetValue("Updates"); } }
		public static string Device { get { return GetValue("Device"); } }
		public static string Cloud { get { return GetValue("Cloud"); } }
		public static string UpdateAll { get { return GetValue("UpdateAll"); } }
		public static string Account { get { return GetValue("Account"); } }
		public static string Notifications { get { return GetValue("Notifications"); } }
		public static string AllowPushNotifications { get { return GetValue("AllowPushNotifications"); } }
		public static string AllowPushNotificationsExplanation { get { return GetValue("AllowPushNotificationsExplanation"); } }
		public static string NoUpdatesAvailable { get { return GetValue("NoUpdatesAvailable"); } }
		public static string SettingsPushNotificationSwitchLabel { get { return GetValue("SettingsPushNotificationSwitchLabel"); } }
		public static string InsufficientSpaceForDownload { get { return GetValue("InsufficientSpaceForDownload"); } }
		public static string InsufficientSpaceForDownloadExplanation { get { return GetValue("InsufficientSpaceForDownloadExplanation"); } }
		public static string InsufficientSpacePleaseMakeRoom { get { return GetValue("InsufficientSpacePleaseMakeRoom"); } }
		public static string DoYouWantToDownloadXItemsNow { get { return GetValue("DoYouWantToDownloadXItemsNow"); } }
		public static string CouponCodeRedeemed { get { return GetValue("CouponCodeRedeemed"); } }
		public static string DoYouWantToDownloadXNow { get { return GetValue("DoYouWantToDownloadXNow"); } }
		public static string EnterCouponCode { get { return GetValue("EnterCouponCode"); } }
		public static string RedeemCouponCode { get { return GetValue("RedeemCouponCode"); } }
		public static string Redeem { get { return GetValue("Redeem"); } }
		public static string InvalidCouponCode { get { return GetValue("InvalidCouponCode"); } }
		public static string InvalidCouponCodeExplanation { get { return GetValue("InvalidCouponCodeExplanation"); } }
		public static string ThisContentIsNotCompatibleWithThisVersionOfX { get { return GetValue("ThisContentIsNotCompatibleWithThisVersionOfX"); } }
		public static string UserXwantsToShareYwithYou { get { return GetValue("UserXwantsToShareYwithYou"); } }
		public static string OpenAutomatically { get { return GetValue("OpenAutomatically"); } }
		public static string DontAskAgain { get { return GetValue("DontAskAgain"); } }
		public static string Decline { get { return GetValue("Decline"); } }
		public static string Accept { get { return GetValue("Accept"); } }
		public static string TryAgain { get { return GetValue("TryAgain"); } }
		public static string Open { get { return GetValue("Open"); } }
		public static string DownloadNow { get { return GetValue("DownloadNow"); } }
		public static string DownloadLater { get { return GetValue("DownloadLater"); } }
		public static string Installed { get { return GetValue("Installed"); } }
		public static string Back { get { return GetValue("Back"); } }
		public static string Search { get { return GetValue("Search"); } }
		public static string CannotVerifySubscriptionRenew { get { return GetValue("CannotVerifySubscriptionRenew"); } }
		public static string YourSubscriptionExpired { get { return GetValue("YourSubscriptionExpired"); } }
		public static string UnlockItem { get { return GetValue("UnlockItem"); } }
		public static string ThisItemIsLocked { get { return GetValue("ThisItemIsLocked"); } }
		public static string SubscriptionRestoredSuccessfully { get { return GetValue("SubscriptionRestoredSuccessfully"); } }
		public static string ItemAlreadyInLibrary { get { return GetValue("ItemAlreadyInLibrary"); } }
		public static string ItemXAlreadyInLibrary { get { return GetValue("ItemXAlreadyInLibrary"); } }
		public static string Privacy3rdConsentCheckLabel { get { return GetValue("Privacy3rdConsentCheckLabel"); } }
		public static string IAgreeToThe { get { return GetValue("IAgreeToThe"); } }
		public static string YouMustAcceptPrivacyPolicy { get { return GetValue("YouMustAcceptPrivacyPolicy"); } }
		public static string PurchaseCompleted { get { return GetValue("PurchaseCompleted"); } }
		public static string PurchaseCompletedSubscriptionExplanation { get { return GetValue("PurchaseCompletedSubscriptionExplanation"); } }
		public static string ManageSubscription { get { return GetValue("ManageSubscription"); } }
		public static string SearchNoResults { get { return GetValue("SearchNoResults"); } }
		public static string SearchNoResultsExplanation { get { return GetValue("SearchNoResultsExplanation"); } }
		public static string GetSample { get { return GetValue("GetSample"); } }
		public static string ReadSample { get { return GetValue("ReadSample"); } }
		public static string Delete { get { return GetValue("Delete"); } }
		public static string TableOfContents { get { return GetValue("TableOfContents"); } }
		public static string Bookmarks { get { return GetValue("Bookmarks"); } }
		public static string Language { get { return GetValue("Language"); } }
		public static string ReadAloud { get { return GetValue("ReadAloud"); } }
		public static string ReadAloudTurnPagesAutomatically { get { return GetValue("ReadAloudTurnPagesAutomatically"); } }
		public static string StartReadAloud { get { return GetValue("StartReadAloud"); } }
		public static string StopReadAloud { get { return GetValue("StopReadAloud"); } }
		public static string Soundtrack { get { return GetValue("Soundtrack"); } }
		public static string StartSoundtrack { get { return GetValue("StartSoundtrack"); } }
		public static string StopSoundtrack { get { return GetValue("StopSoundtrack"); } }
		public static string Everywhere { get { return GetValue("Everywhere"); } }
		public static string All { get { return GetValue("All"); } }
		public static string UnlockScreenTitle { get { return GetValue("UnlockScreenTitle"); } }
		public static string UnlockScreenInAppPurchaseLabel { get { return GetValue("UnlockScreenInAppPurchaseLabel"); } }
		public static string UnlockScreenQuestionsLabel { get { return GetValue("UnlockScreenQuestionsLabel"); } }
		public static string UnlockScreenQuestionsButton { get { return GetValue("UnlockScreenQuestionsButton"); } }
		public static string UnlockScreenCouponLabel { get { return GetValue("UnlockScreenCouponLabel"); } }
		public static string UnlockScreenCouponButton { get { return GetValue("UnlockScreenCouponButton"); } }
		public static string ActivateSubscription { get { return GetValue("ActivateSubscription"); } }
		public static string UnlockScreenSampleLabel { get { return GetValue("UnlockScreenSampleLabel"); } }
		public static string UnlockScreenSubscriptionLabel { get { return GetValue("UnlockScreenSubscriptionLabel"); } }
		public static string Subscribe { get { return GetValue("Subscribe"); } }
		public static string ComingSoon { get { return GetValue("ComingSoon"); } }
		public static string SubscriptionScreenLabelOne { get { return GetValue("SubscriptionScreenLabelOne"); } }
		/// <summary>
		/// Repeats the store-name selection from PaymentsBlockedForUserOrDevice. A change to the
		/// platform-to-name mapping must be made in both getters, or the two texts will name
		/// different stores.
		/// </summary>
		public static string SubscriptionScreenLabelTwo { get { 
			string appStoreName; 
			switch (Xamarin.Forms.Device.RuntimePlatform) { 
				case  Xamarin.Forms.Device.iOS:
					appStoreName = "App Store";
					break;
				case Xamarin.Forms.Device.Android:
					appStoreName = "Google Play";
					break;
				case Xamarin.Forms.Device.UWP:
					appStoreName = "Microsoft Store";
					break;
				default:
					appStoreName = "App Store";
					break; 
			} 
			// Formatted with the store name as {0}, with the same FormatException and missing-key
			// behaviour as the other formatted getter.
			return String.Format(GetValue("SubscriptionScreenLabelTwo"), appStoreName);
		} }
		public static string SubscriptionScreenChecklist { get { return GetValue("SubscriptionScreenChecklist"); } }
		public static string OneWeek { get { return GetValue("OneWeek"); } }
		public static string OneMonth { get { return GetValue("OneMonth"); } }
		public static string XMonths { get { return GetValue("XMonths"); } }
		public static string OneYear { get { return GetValue("OneYear"); } }
		public static string XPerWeek { get { return GetValue("XPerWeek"); } }
		public static string XPerMonth { get { return GetValue("XPerMonth"); } }
		public static string XPerYMonths { get { return GetValue("XPerYMonths"); } }
		public static string XPerYear { get { return GetValue("XPerYear"); } }
		public static string ManageYourSubscription { get { return GetValue("ManageYourSubscription"); } }
		/// <summary>
		/// Platform-specific variants are separate keys. Unlike the two formatted getters, nothing
		/// here checks RuntimePlatform, so the variant read is whichever property is used.
		/// </summary>
		public static string ManageYourSubscriptionExplanationIOS { get { return GetValue("ManageYourSubscriptionExplanationIOS"); } }
		public static string ManageYourSubscriptionExplanationAndroid { get { return GetValue("ManageYourSubscriptionExplanationAndroid"); } }
		public static string SubscriptionConditions { get { return GetValue("SubscriptionConditions"); } }
		public static string SubscriptionConditionsPar1IOS { get { return GetValue("SubscriptionConditionsPar1IOS"); } }
		public static string SubscriptionConditionsPar1Android { get { return GetValue("SubscriptionConditionsPar1Android"); } }
		public static string SubscriptionConditionsPar2 { get { return GetValue("SubscriptionConditionsPar2"); } }
		public static string SubscriptionConditionsPar3 { get { return GetValue("SubscriptionConditionsPar3"); } }
		public static string SubscriptionConditionsPar4IOS { get { return GetValue("SubscriptionConditionsPar4IOS"); } }
		public static string SubscriptionConditionsPar4Android { get { return GetValue("SubscriptionConditionsPar4Android"); } }
		public static string SubscriptionConditionsPar5 { get { return GetValue("SubscriptionConditionsPar5"); } }
		public static string TermsOfService { get { return GetValue("TermsOfService"); } }
		public static string PrivacyPolicy { get { return GetValue("PrivacyPolicy"); } }
		/// <summary>
		/// These addresses are looked up like any other text, so each language table can supply its
		/// own URL. An entry missing from a table falls back to the default table's URL.
		/// </summary>
		public static string AppTermsOfServiceUrl { get { return GetValue("AppTermsOfServiceUrl"); } }
		public static string AppPrivacyPolicyUrl { get { return GetValue("AppPrivacyPolicyUrl"); } }
		public static string Listen { get { return GetValue("Listen"); } }
		public static string ForgotPasswordSuccessfulMessage { get { return GetValue("ForgotPasswordSuccessfulMessage"); } }
		public static string ForgotPasswordUnknownUserMessage { get { return GetValue("ForgotPasswordUnknownUserMessage"); } }
		public static string AnUnexpectedErrorOccurred { get { return GetValue("AnUnexpectedErrorOccurred"); } }
		public static string Skip { get { return GetValue("Skip"); } }
		public static string Next { get { return GetValue("Next"); } }
		public static string Start { get { return GetValue("Start"); } }
		public static string UnlockScreenTitleAudiobook { get { return GetValue("UnlockScreenTitleAudiobook"); } }
		public static string UnlockScreenInAppPurchaseLabelAudiobook { get { return GetValue("UnlockScreenInAppPurchaseLabelAudiobook"); } }
		public static string SlowInternetConnection { get { return GetValue("SlowInternetConnection"); } }
		public static string SlowInternetLibraryAvailable { get { return GetValue("SlowInternetLibraryAvailable"); } }
		public static string GoToLibrary { get { return GetValue("GoToLibrary"); } }
		public static string AFileWithTheSameNameAlreadyExistsDoYouWantToReplaceIt { get { return GetValue("AFileWithTheSameNameAlreadyExistsDoYouWantToReplaceIt"); } }
		public static string Replace { get { return GetValue("Replace"); } }
		public static string SaveACopy { get { return GetValue("SaveACopy"); } }
		public static string ReadAudiobookBundledPdf { get { return GetValue("ReadAudiobookBundledPdf"); } }
		public static string AlternativeLoginsHeader { get { return GetValue("AlternativeLoginsHeader"); } }
		public static string AppReviewPromptMessage { get { return GetValue("AppReviewPromptMessage"); } }
		public static string Yes { get { return GetValue("Yes"); } }
		public static string No { get { return GetValue("No"); } }
		public static string PageLinkTitle { get { return GetValue("PageLinkTitle"); } }
		public static string Name { get { return GetValue("Name"); } }
		public static string Surname { get { return GetValue("Surname"); } }
		public static string RetypePassword { get { return GetValue("RetypePassword"); } }
		public static string PleaseCompleteAllRequiredFields { get { return GetValue("PleaseCompleteAllRequiredFields"); } }
		public static string PasswordsDoNotMatch { get { return GetValue("PasswordsDoNotMatch"); } }
		public static string PleaseAcceptAllMandatoryConditions { get { return GetValue("PleaseAcceptAllMandatoryConditions"); } }
		public static string InvalidSignupData { get { return GetValue("InvalidSignupData"); } }
		public static string ShareApp { get { return GetValue("ShareApp"); } }
		/// <summary>
		/// Per-store text variants are separate keys; selecting one is not tied to the platform
		/// switch used in the formatted getters.
		/// </summary>
		public static string ShareAppTextAppStore { get { return GetValue("ShareAppTextAppStore"); } }
		public static string ShareAppTextGooglePlay { get { return GetValue("ShareAppTextGooglePlay"); } }
		public static string Kind { get { return GetValue("Kind"); } }
		public static string PleaseLoginToViewSamples { get { return GetValue("PleaseLoginToViewSamples"); } }
		public static string AppUpdateAvailable { get { return GetValue("AppUpdateAvailable"); } }
		public static string AppUpdateAvailableExplanation { get { return GetValue("AppUpdateAvailableExplanation"); } }
		public static string NotNow { get { return GetValue("NotNow"); } }
		public static string Untitled { get { return GetValue("Untitled"); } }
		public static string EnterBookmarkName { get { return GetValue("EnterBookmarkName"); } }
		public static string Edit { get { return GetValue("Edit"); } }
		public static string FontSize { get { return GetValue("FontSize"); } }
		public static string Theme { get { return GetValue("Theme"); } }
		public static string DeleteMyAccount { get { return GetValue("DeleteMyAccount"); } }
		public static string DeleteMyAccountConfirmation { get { return GetValue("DeleteMyAccountConfirmation"); } }
		public static string DeleteMyAccountExplanation { get { return GetValue("DeleteMyAccountExplanation"); } }
		public static string DeleteMyAccountSuccessful { get { return GetValue("DeleteMyAccountSuccessful"); } }
		public static string DeleteMyAccountContinueToWebsite { get { return GetValue("DeleteMyAccountContinueToWebsite"); } }
		public static string Review { get { return GetValue("Review"); } }
		public static string ReviewDownloads { get { return GetValue("ReviewDownloads"); } }
		public static string ConnectToAccessAssessmentsData { get { return GetValue("ConnectToAccessAssessmentsData"); } }
		public static string DownloadsAreInProgressPleaseReviewThemBeforeQuitting { get { return GetValue("DownloadsAreInProgressPleaseReviewThemBeforeQuitting"); } }
		public static string LoginToAccessAssessmentsData { get { return GetValue("LoginToAccessAssessmentsData"); } }
		public static string NoAssessmentsDataForThisBook { get { return GetValue("NoAssessmentsDataForThisBook"); } }
		public static string PleaseLoginToAccessStatistics { get { return GetValue("PleaseLoginToAccessStatistics"); } }
		public static string PleaseLoginToAccessData { get { return GetValue("PleaseLoginToAccessData"); } }
		public static string MyStatistics { get { return GetValue("MyStatistics"); } }
		public static string MyClasses { get { return GetValue("MyClasses"); } }
		public static string JoinClassInvalidCode { get { return GetValue("JoinClassInvalidCode"); } }
		public static string InsertTheCodeProvidedToJoinYourClass { get { return GetValue("InsertTheCodeProvidedToJoinYourClass"); } }
		public static string JoinClass { get { return GetValue("JoinClass"); } }
		public static string Join { get { return GetValue("Join"); } }
		public static string ClassActions { get { return GetValue("ClassActions"); } }
		public static string ClassLeaveClass { get { return GetValue("ClassLeaveClass"); } }
		public static string ClassLeave { get { return GetValue("ClassLeave"); } }
		public static string DoYouReallyWantToLeaveThisClass { get { return GetValue("DoYouReallyWantToLeaveThisClass"); } }
		public static string ClassSeeStatistics { get { return GetValue("ClassSeeStatistics"); } }
		public static string ClassContactTeacher { get { return GetValue("ClassContactTeacher"); } }
		public static string TimeSpentX { get { return GetValue("TimeSpentX"); } }
		public static string PagesOpenedXofX { get { return GetValue("PagesOpenedXofX"); } }
		public static string AssessmentsCompletedXofX { get { return GetValue("AssessmentsCompletedXofX"); } }
		public static string CorrectAnswersXofX { get { return GetValue("CorrectAnswersXofX"); } }
		public static string VideosPlayedX { get { return GetValue("VideosPlayedX"); } }
		public static string BookDetailAssessmentsStatsViewSeeAll { get { return GetValue("BookDetailAssessmentsStatsViewSeeAll"); } }
		public static string BookDetailAssessmentsStatsViewUpdate { get { return GetValue("BookDetailAssessmentsStatsViewUpdate"); } }
		public static string AppMandatoryUpdateAvailable { get { return GetValue("AppMandatoryUpdateAvailable"); } }
		public static string AppMandatoryUpdateAvailableExplanation { get { return GetValue("AppMandatoryUpdateAvailableExplanation"); } }
		public static string ExternalLoginRequired { get { return GetValue("ExternalLoginRequired"); } }
		public static string EvdariaAccessToPublicationIsReservedForEvdariaMembers { get { return GetValue("EvdariaAccessToPublicationIsReservedForEvdariaMembers"); } }
		public static string EvdariaAddCard { get { return GetValue("EvdariaAddCard"); } }
		public static string EvdariaAlreadyAMember { get { return GetValue("EvdariaAlreadyAMember"); } }
		public static string EvdariaBecomeMember { get { return GetValue("EvdariaBecomeMember"); } }
		public static string EvdariaCard { get { return GetValue("EvdariaCard"); } }
		public static string EvdariaDiscountedPricingForEvdariaMembers { get { return GetValue("EvdariaDiscountedPricingForEvdariaMembers"); } }
		public static string EvdariaToAccessDiscountedPricingBecomeAEvdariaMember { get { return GetValue("EvdariaToAccessDiscountedPricingBecomeAEvdariaMember"); } }
		public static string TciInsertYourCardCin { get { return GetValue("TciInsertYourCardCin"); } }
		public static string TciInsertYourCardNumber { get { return GetValue("TciInsertYourCardNumber"); } }
		public static string TciInvalidCardData { get { return GetValue("TciInvalidCardData"); } }
		public static string TciInvalidCardDataExplanation { get { return GetValue("TciInvalidCardDataExplanation"); } }

		/// <summary>
		/// Selects the language table by its Name. A null Culture skips straight to the default
		/// table. Only a culture whose Name exactly equals one of the keys added in Init gets a
		/// translation. A culture named it matches, but a culture named it-IT has that full string
		/// as its Name, finds no table, and gets default text.
		/// </summary>
		public static CultureInfo Culture { get { return _culture; } set { _culture = value; } }
		/// <summary>
		/// Starts null, so until a caller assigns Culture every lookup uses the default table.
		/// </summary>
		private static CultureInfo _culture;

		/// <summary>
		/// Maps each key to its text from the default resource. It is null until Init runs; in that
		/// case the indexer access in GetValue throws, and the catch there turns the exception into
		/// returning the key.
		/// </summary>
		private static Dictionary<string, string> DefaultValues { get; set; }
		/// <summary>
		/// Maps each two-letter code to a key-to-text table. It is null until Init runs. GetValue
		/// with a non-null Culture would then throw NullReferenceException from TryGetValue,
		/// because that call is outside the try block.
		/// </summary>
		private static Dictionary<string, Dictionary<string, string>> Localizations { get; set; }

		/// <summary>
		/// Must be called before text is read while Culture is set. All tables are loaded eagerly,
		/// so any unreadable resource makes Init throw the wrapped exception from LoadResx. Calling
		/// Init again reloads and replaces the tables.
		/// </summary>
		public static void Init()
		{
			// Assigned before the language tables are built. If one of those later fails to load,
			// DefaultValues has already been replaced while Localizations keeps its previous
			// value, which is null on a first call.
			DefaultValues = LoadResx("LocalizedStrings.default");
			// The collection initializer runs all fifteen loads before the assignment, so
			// Localizations is replaced as a whole or not at all. The keys are what Culture.Name
			// is compared against. Adding a language needs both an embedded resource with the
			// matching name and an entry here. Initializer entries go through Add, so a repeated
			// code would throw ArgumentException.
			Localizations = new Dictionary<string, Dictionary<string, string>> {
				{"it" , LoadResx("LocalizedStrings.it") },
				{"de" , LoadResx("LocalizedStrings.de") },
				{"fr" , LoadResx("LocalizedStrings.fr") },
				{"es" , LoadResx("LocalizedStrings.es") },
				{"ko" , LoadResx("LocalizedStrings.ko") },
				{"zh" , LoadResx("LocalizedStrings.zh") },
				{"ro" , LoadResx("LocalizedStrings.ro") },
				{"ar" , LoadResx("LocalizedStrings.ar") },
				{"el" , LoadResx("LocalizedStrings.el") },
				{"pt" , LoadResx("LocalizedStrings.pt") },
				{"bn" , LoadResx("LocalizedStrings.bn") },
				{"ja" , LoadResx("LocalizedStrings.ja") },
				{"hi" , LoadResx("LocalizedStrings.hi") },
				{"sw" , LoadResx("LocalizedStrings.sw") },
				{"id" , LoadResx("LocalizedStrings.id") },
			};
		}

		/// <summary>
		/// Parses one embedded XML resource into a dictionary from each data element's name to its
		/// first value text. Every failure, including a missing resource, is rethrown as a plain
		/// Exception whose message names the resource, with the original as InnerException.
		/// </summary>
		private static Dictionary<string, string> LoadResx(string resxName)
		{
			// Resources are read from the assembly that defines this class, so the resource files
			// must be embedded in that same assembly.
			var assembly = typeof(LocalizedStrings).GetTypeInfo().Assembly; 
			try {
				var names = assembly.GetManifestResourceNames();
				// The name must match the manifest resource name exactly. For an unknown name this
				// returns null, and XDocument.Load then throws ArgumentNullException, which the
				// catch wraps.
				var resxStream = assembly.GetManifestResourceStream(resxName);
				var xDoc = XDocument.Load(resxStream);
				// Safe to release once loaded, because XDocument.Load has read the whole document
				// into memory.
				resxStream.Dispose();
				// Only direct children of the root named data are read; other root children of a
				// resx document, such as resheader entries, are skipped.
				var allValuesNodes = xDoc.Root.Elements("data");
				var translations = new Dictionary<string, string>();

				// Element order matters only for duplicates; an empty root yields an empty table,
				// and every key then falls through to the next step in GetValue.
				foreach (var elem in allValuesNodes) {
					// The name attribute is the key and the first value element below the data
					// element is the text. The indexer overwrites, so when a name appears twice
					// the later entry wins. A data element without a name attribute gives
					// NullReferenceException, and one without a value gives
					// InvalidOperationException from First; the catch wraps both.
					translations [elem.Attribute ("name").Value] = elem.Descendants ("value").First ().Value;
				}
				return translations;
			} catch (Exception ex) {
				// The resource name in the message tells which of the sixteen loads in Init
				// failed, since Init itself adds no context.
				throw new Exception ("Error loading localization " + resxName, ex);
			}
		}

		/// <summary>
		/// Resolves a key in three steps: the current culture's table, then the default table, then
		/// the key itself. For example, with Culture named de and a key present only in the default
		/// table, the de lookup misses and the default text is returned. A key found in neither
		/// table is returned as given.
		/// </summary>
		public static string GetValue(string key)
		{
			// Stays null when Culture is null or its Name has no table, which sends the lookup
			// straight to the default table.
			Dictionary<string, string> currentLocalization = null;

			if (Culture != null) {
				// The bool result is not checked; on a miss TryGetValue sets the out value to
				// null, and the next condition relies on that.
				Localizations.TryGetValue (Culture.Name, out currentLocalization);
			}
			string retVal;
			// A language table may omit keys. Each omitted key falls through to the default table
			// on its own, so a partial translation shows translated and default text side by side.
			if ((currentLocalization != null) && (currentLocalization.TryGetValue (key, out retVal))) {
				return retVal;
			}

			// Only this default lookup is guarded; exceptions from the culture lookup above
			// propagate to the caller.
			try {
				// The indexer throws KeyNotFoundException for an absent key and
				// NullReferenceException if Init has not run; the catch handles both.
				return DefaultValues[key];
			} catch (Exception) {
				// Returning the key instead of throwing means no property here yields null because
				// of missing data; a missing entry instead appears as its identifier in the
				// returned text.
				return key;
			}
		}
	}
}

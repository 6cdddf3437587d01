using System;
using Xamarin.Essentials;
using System.Threading.Tasks;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using FFImageLoading;
using FFImageLoading.Forms;
using static Acr.UserDialogs.UserDialogs;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Plugin.PushNotification;
using Plugin.CurrentActivity;
using Android.OS;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Xamarin.Forms.Internals;

namespace ValroVan
{
    /// <summary>
    /// <para>Object with static methods that handles tags of items persistently.</para>
    /// </summary>
    public static class PreferencesManager
    {
        /// <summary>
        /// Saves a string with a key for the current user
        /// </summary>
        /// <param name="key">The PreferencesManager key</param>
        /// <param name="value">The string value</param>
        public static void SetString (string key, string value)
        {
            // An empty key throws NullReferenceException rather than ArgumentException; callers
            // catching by type must expect that.
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            Preferences.Set(key, value);
        }

        /// <summary>
        /// Get a string property
        /// </summary>
        /// <param name="key">The PreferencesManager key</param>
        /// <param name="defaultValue">If the key does not exist, this value is returned (default: null)</param>
        /// <returns></returns>
        public static string GetString (string key, string defaultValue = null)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            return Preferences.Get(key, defaultValue);
        }

        /// <summary>
        /// Saves a boolean with a key for the current user
        /// </summary>
        /// <param name="key">The PreferencesManager boolean key</param>
        /// <param name="value">The boolean value</param>
        public static void SetBoolean (string key, bool value)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            Preferences.Set(key, value);
        }

        /// <summary>
        /// Get a boolean property
        /// </summary>
        /// <param name="key">The PreferencesManager key</param>
        /// <param name="defaultValue">If the key does not exist, this value is returned (default: false)</param>
        /// <returns></returns>
        public static bool GetBoolean (string key, bool defaultValue = false)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            return Preferences.Get(key, defaultValue);
        }

        /// <summary>
        /// Saves an integer with a key for the current user
        /// </summary>
        /// <param name="key">The PreferencesManager integer key</param>
        /// <param name="value">The integer value</param>
        public static void SetInteger (string key, int value)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            Preferences.Set(key, value);
        }

        /// <summary>
        /// Get an int property
        /// </summary>
        /// <param name="key">The PreferencesManager key</param>
        /// <param name="defaultValue">If the key does not exist, this value is returned (default: 0)</param>
        /// <returns></returns>
        public static int GetInteger (string key, int defaultValue = 0)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            return Preferences.Get(key, defaultValue);
        }

        /// <summary>
        /// Remove a PreferencesManager key
        /// </summary>
        /// <param name="key">The PreferencesManager key to remove</param>
        public static void RemoveKey (string key)
        {
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            // The key is removed, so later reads return the default value.
            Preferences.Remove(key);
        }

        /// <summary>
        /// Saves an encrypted string with a key for the current user
        /// </summary>
        /// <param name="key">The PreferencesManager string key</param>
        /// <param name="value">The string value</param>
        public static async Task SetSecureString (string key, string value)
        {
            // Null is stored as an empty string, since secure storage values are strings.
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            if (value == null)
                value = "";
            try
            {
                // On UWP an empty value removes the key instead of storing it.
                if (string.IsNullOrEmpty(value) && Device.RuntimePlatform == Device.UWP)
                {
                    SecureStorage.Remove(key);
                }
                else
                    await SecureStorage.SetAsync(key, value);
                
            }
            catch(Exception e)
            {
                Analytics.Current.TrackError(e);
            }
            
        }

        /// <summary>
        /// Get an encrypted string
        /// </summary>
        /// <param name="key">The PreferencesManager key</param>
        /// <returns></returns>
        public static async Task<string> GetSecureString (string key)
        {
            // Returns null both when the key is absent and when reading fails; the failure is only
            // tracked.
            if (string.IsNullOrEmpty(key)) throw new NullReferenceException("key cannot be null or empty");
            try
            {
                return await SecureStorage.GetAsync(key);
            }
            catch (Exception e)
            {
                Analytics.Current.TrackError(e);
                return null;
            }
        }

    }
}

/*
 * Plain user record with identity fields, free-form string metadata and a comma-separated tag
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Web;
using System.ComponentModel;
using System.Linq.Expressions;
using Xamarin.Essentials;
using Newtonsoft.Json;


namespace ValroVan
{
    public class UserProfile
    {
        public string UserId { get; set; }
        public string Tag { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public Dictionary<string, string> Metadata = new Dictionary<string, string>();

        public UserProfile()
        { }

        public bool HasTag(string aTag)
        {
            // Each comma-separated entry must match exactly: Tag "a,b" has "b", but "a, b" does
            // not, because the entry is " b". A null Tag yields false.
            return Tag?.Split(",")?.Contains(aTag) == true;
        }
    }
}

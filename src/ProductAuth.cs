/*
 * Holds a product authorization: a SKU and an optional expiration, written out as a JSON receipt
 * carrying a SHA-1 fingerprint. The fingerprint hashes the SKU, the expiration, a key built from
 * an embedded string and the device id. GetReceipt writes a freshly computed fingerprint, the
 * receipt constructor reads one back, and IsValid recomputes it and compares. A receipt therefore
 * passes only on a device whose DeviceId gives the same hash, and only while any expiration is
 * still later than the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ValroVan
{
    public class ProductAuth
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }
        [JsonProperty("expiration")]
        public string Expiration { get; set; }
        [JsonProperty("fingerprint")]
        public string Fingerprint { get; set; }

        public ProductAuth() { }

        public ProductAuth(string sku, DateTime? expiration = null)
        {
            this.Sku = sku;            
            // The expiration is stored as a string formatted by ToSqlDateTime; null means the
            // authorization never expires.
            this.Expiration = (expiration != null) ? StringUtils.ToSqlDateTime((DateTime)expiration) : null;            
        }

        public ProductAuth(string sku, string receipt)
        {
            // Any exception, whether from invalid or null JSON, a missing "sku", "expiration" or
            // "fingerprint" key, or a SKU mismatch, lands in the catch. The catch leaves an object
            // with an empty Expiration and a null Fingerprint, which IsValid always rejects.
            try
            {                
                var receiptDict = JsonConvert.DeserializeObject<Dictionary<string,string>>(receipt);
                if (sku != receiptDict["sku"])
                    throw new InvalidOperationException("product sku is different from receipt sku");
                this.Sku = receiptDict["sku"];
                this.Expiration = receiptDict["expiration"];
                this.Fingerprint = receiptDict["fingerprint"];
            }
            catch (Exception)
            {
                this.Sku = sku;
                this.Expiration = "";
                this.Fingerprint = null;
            }
        }

        public string GetReceipt()
        {
            // The receipt carries a fingerprint computed now rather than the Fingerprint property,
            // and the "vers" entry is written but never read by the receipt constructor.
            return JsonConvert.SerializeObject(new Dictionary<string,string>() {
                {"vers", "1.0" },
                {"sku", Sku ?? "" },
                {"expiration", Expiration ?? "" },
                {"fingerprint", GenerateFingerprint() },
            });            
        }

        public bool IsValid()
        {
            if (String.IsNullOrEmpty(Fingerprint))
                return false;
            if (Fingerprint != GenerateFingerprint())
                return false;
            // An empty expiration means no expiry. Otherwise the stored string is compared with
            // the current UTC time formatted the same way, and an expiration equal to or before
            // that fails.
            if(!String.IsNullOrEmpty(Expiration))
            {
                if (string.Compare(Expiration, StringUtils.ToSqlDateTime(DateTime.UtcNow)) <= 0)
                    return false;
            }
            return true;
        }

        /**
         * obfuscated method (do not reuse algorithm for security purpose)
         */
        private string GenerateFingerprint()
        {
            string sku = Sku ?? "";            
            string exp = Expiration ?? "";
            var salt = "FINGERPRINT_KEY_PLACEHOLDER";
            // The key is built by picking single characters from salt at fixed positions and is
            // then Base64-decoded. Position 26 is read, so salt must be at least 27 characters
            // long or Substring throws.
            var k = new StringBuilder();            
            k.Append(salt.Substring(0,1));
            k.Append(salt.Substring(18,1));
            k.Append(salt.Substring(23,1));
            k.Append(salt.Substring(16,1));
            k.Append(salt.Substring(12,1));
            k.Append(salt.Substring(22,1));
            k.Append(salt.Substring(10,1));
            k.Append(salt.Substring(18,1));
            k.Append(salt.Substring(24,1));
            k.Append(salt.Substring(13,1));
            k.Append(salt.Substring(8,1));
            k.Append(salt.Substring(17,1));
            k.Append(salt.Substring(25,1));
            k.Append(salt.Substring(21,1));
            k.Append(salt.Substring(6,1));
            k.Append(salt.Substring(16,1));
            k.Append(salt.Substring(24,1));
            k.Append(salt.Substring(3,1));
            k.Append(salt.Substring(0,1));
            k.Append(salt.Substring(22,1));
            k.Append(salt.Substring(11,1));
            k.Append(salt.Substring(2,1));
            k.Append(salt.Substring(19,1));
            k.Append(salt.Substring(16,1));
            k.Append(salt.Substring(14,1));
            k.Append(salt.Substring(26,1));
            k.Append(salt.Substring(20,1));
            k.Append(salt.Substring(18,1));
            k.Append(salt.Substring(1,1));
            k.Append(salt.Substring(7,1));
            k.Append(salt.Substring(4,1));
            k.Append(salt.Substring(5,1));
            k.Append(salt.Substring(0,1));
            k.Append(salt.Substring(9,1));
            k.Append(salt.Substring(15,1));
            k.Append(salt.Substring(15,1));
            var key = k.ToString();
            key = StringUtils.Base64Decode(key);
            // The SKU, expiration and device id are lowercased, so case changes in them give the
            // same fingerprint. Including DeviceId means a receipt copied to another device fails
            // IsValid.
            var inputstr = sku.ToLowerInvariant() + " " + key + " " + exp.ToLowerInvariant() + " " + DeviceManager.DeviceId.ToLowerInvariant();
            // The SHA-1 digest of the UTF-8 bytes is returned as the string produced by
            // ToHexString.
            return StringUtils.ToHexString(SHA1.Create().ComputeHash(UTF8Encoding.UTF8.GetBytes(inputstr)));            
        }
    }
}

/*
 * Defines the settings and pin-store models, and converts certificate validation mode names to and
 * from an enum. FromString maps "tofu", "strict" and "accept-all" to enum values. Null or unknown
 * names fall back to TrustOnFirstUse. ToString maps back, and any enum value it does not list
 * becomes "accept-all".
 */
using System.Collections.Generic;
using System.Text.Json;

namespace DradaNo.Models
{
    public enum CertValidationMode
    {
        TrustOnFirstUse = 0,
        Strict = 1,
        AcceptAll = 2
    }

    public class SecuritySettings
    {
        /// <summary>
        /// Lookups use the default comparer, which is case-sensitive, so "Strict" is not found and
        /// resolves to TrustOnFirstUse.
        /// </summary>
        public static Dictionary<string, CertValidationMode> StringToEnum = new Dictionary<string, CertValidationMode> {
			{ "tofu", CertValidationMode.TrustOnFirstUse },
			{ "strict", CertValidationMode.Strict },
			{ "accept-all", CertValidationMode.AcceptAll }
		};

        public string CertificateValidation { get; set; } = "tofu"; // strict | tofu | accept-all
        public bool RestrictAlgorithms { get; set; } = true;

        public static CertValidationMode FromString(string val)
        {
            // Null is replaced before the lookup because a Dictionary throws on a null key.
            return StringToEnum.GetValueOrDefault(val ?? "tofu", CertValidationMode.TrustOnFirstUse);
        }

        public static string ToString(CertValidationMode mode)
        {
            return mode switch
            {
                CertValidationMode.TrustOnFirstUse => "tofu",
                CertValidationMode.Strict => "strict",
                _ => "accept-all",
            };
        }
    }

    public class LoggingSettings
    {
        public string Level { get; set; } = "debug";
    }

    public class CertificatePinStore
    {
        public Dictionary<string, string> Pins { get; set; } = new Dictionary<string, string>();
    }
}

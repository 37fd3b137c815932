/*
 * Maps the app_config settings document onto properties through the Firestore attributes; every
 * string starts empty and the banner list starts as an empty list, so a field absent from the
 * document leaves that default in place.
 */
using System.Collections.Generic;
using Google.Cloud.Firestore;

namespace SyveRio.Models
{
    /// <summary>
    /// The single settings/app_config document edited on the admin settings page.
    /// </summary>
    [FirestoreData]
    public class AppSettingsModel
    {
        /// <summary>
        /// Each attribute gives the stored field name, so renaming a property does not change which
        /// field it reads.
        /// </summary>
        [FirestoreProperty("introVideoUrl")] public string IntroVideoUrl { get; set; } = string.Empty;
        [FirestoreProperty("introText")] public string IntroText { get; set; } = string.Empty;
        [FirestoreProperty("secondBannerText")] public string SecondBannerText { get; set; } = string.Empty;
        [FirestoreProperty("whatsappNumber")] public string WhatsappNumber { get; set; } = string.Empty;
        [FirestoreProperty("privacyPolicyUrl")] public string PrivacyPolicyUrl { get; set; } = string.Empty;
        [FirestoreProperty("refundPolicyUrl")] public string RefundPolicyUrl { get; set; } = string.Empty;
        [FirestoreProperty("bannerImages")] public List<string> BannerImages { get; set; } = new List<string>();
    }
}

using System;
using System.Collections.Generic;
using Google.Cloud.Firestore;

namespace SyveRio.Models
{
    /// <summary>
    /// The Firestore users/{uid} document: a student or an admin account.
    /// </summary>
    [FirestoreData]
    public class UserModel
    {
        [FirestoreProperty("uid")] public string Uid { get; set; } = string.Empty;
        [FirestoreProperty("name")] public string Name { get; set; } = string.Empty;
        [FirestoreProperty("email")] public string Email { get; set; } = string.Empty;
        [FirestoreProperty("phone")] public string Phone { get; set; } = string.Empty;
        /// <summary>
        /// "student", "admin", or "deleted" once an admin removed the account.
        /// </summary>
        [FirestoreProperty("role")] public string Role { get; set; } = string.Empty;
        [FirestoreProperty("deviceId")] public string DeviceId { get; set; } = string.Empty;
        [FirestoreProperty("isSubscribed")] public bool IsSubscribed { get; set; }
        [FirestoreProperty("subscribedCategories")] public List<string> SubscribedCategories { get; set; } = new List<string>();
        [FirestoreProperty("createdAt")] public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Position in the admin grid; set by the students page, never stored.
        /// </summary>
        public int RowNumber { get; set; }
    }
}

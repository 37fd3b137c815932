/*
 * Maps a PDF entry through the Firestore attributes: its title, category key, driveUrl link, order
 * and active flag, with strings starting empty.
 */
using System;
using Google.Cloud.Firestore;

namespace SyveRio.Models
{
    [FirestoreData]
    public class PdfFileModel
    {
        [FirestoreProperty("id")] public string Id { get; set; } = string.Empty;
        [FirestoreProperty("title")] public string Title { get; set; } = string.Empty;
        [FirestoreProperty("categoryId")] public string CategoryId { get; set; } = string.Empty;
        [FirestoreProperty("driveUrl")] public string DriveUrl { get; set; } = string.Empty;
        [FirestoreProperty("order")] public int Order { get; set; }
        [FirestoreProperty("isActive")] public bool IsActive { get; set; }
        /// <summary>
        /// Nullable, so a missing createdAt loads as null.
        /// </summary>
        [FirestoreProperty("createdAt")] public DateTime? CreatedAt { get; set; }
    }
}

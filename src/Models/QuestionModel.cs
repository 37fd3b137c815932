/*
 * Maps an exam document through the Firestore attributes; string fields start empty, so any that
 * the document lacks stay empty rather than null.
 */
using System;
using Google.Cloud.Firestore;

namespace SyveRio.Models
{
    /// <summary>
    /// An exam: a link to an online form, listed by category.
    /// </summary>
    [FirestoreData]
    public class QuestionModel
    {
        [FirestoreProperty("id")] public string Id { get; set; } = string.Empty;
        [FirestoreProperty("title")] public string Title { get; set; } = string.Empty;
        [FirestoreProperty("categoryId")] public string CategoryId { get; set; } = string.Empty;
        /// <summary>
        /// The form link itself; the model stores it as given and checks nothing about it.
        /// </summary>
        [FirestoreProperty("formUrl")] public string FormUrl { get; set; } = string.Empty;
        [FirestoreProperty("order")] public int Order { get; set; }
        [FirestoreProperty("isActive")] public bool IsActive { get; set; }
        [FirestoreProperty("createdAt")] public DateTime? CreatedAt { get; set; }
    }
}

/*
 * Maps a courses document and its nested list of quality versions through the Firestore
 * attributes, and filters that list down to the versions that have a link to play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Cloud.Firestore;

namespace SyveRio.Models
{
    /// <summary>
    /// A lesson of the courses collection, with its optional quality versions.
    /// </summary>
    [FirestoreData]
    public class CourseModel
    {
        [FirestoreProperty("id")] public string Id { get; set; } = string.Empty;
        [FirestoreProperty("title")] public string Title { get; set; } = string.Empty;
        [FirestoreProperty("description")] public string Description { get; set; } = string.Empty;
        [FirestoreProperty("categoryId")] public string CategoryId { get; set; } = string.Empty;
        [FirestoreProperty("hlsUrl")] public string HlsUrl { get; set; } = string.Empty;
        [FirestoreProperty("mp4Url")] public string Mp4Url { get; set; } = string.Empty;
        [FirestoreProperty("thumbnailUrl")] public string ThumbnailUrl { get; set; } = string.Empty;
        [FirestoreProperty("isFree")] public bool IsFree { get; set; }
        [FirestoreProperty("canDownload")] public bool CanDownload { get; set; }
        [FirestoreProperty("order")] public int Order { get; set; }
        [FirestoreProperty("isActive")] public bool IsActive { get; set; }
        /// <summary>
        /// Firestore fills this from an array of maps, each read as a VideoQuality.
        /// </summary>
        [FirestoreProperty("qualities")] public List<VideoQuality> Qualities { get; set; } = new List<VideoQuality>();
        /// <summary>
        /// Nullable, so a document without this timestamp loads as null rather than a default date.
        /// </summary>
        [FirestoreProperty("createdAt")] public DateTime? CreatedAt { get; set; }
        [FirestoreProperty("updatedAt")] public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Only the versions that carry a link; empty when none does, and the callers then fall
        /// back to the course's own links.
        /// </summary>
        public List<VideoQuality> GetEffectiveQualities()
        {
            // A null list becomes empty, then null entries and entries with neither link are
            // dropped; for example, entries with an HLS link only, with no links, and null give
            // one entry, the first.
            return (Qualities ?? new List<VideoQuality>())
                .Where(q => q != null && (!string.IsNullOrEmpty(q.HlsUrl) || !string.IsNullOrEmpty(q.Mp4Url)))
                .ToList();
        }
    }

    /// <summary>
    /// One item of the qualities array; either link may be empty, and with both empty
    /// GetEffectiveQualities leaves it out.
    /// </summary>
    [FirestoreData]
    public class VideoQuality
    {
        [FirestoreProperty("qualityName")] public string QualityName { get; set; } = string.Empty;
        [FirestoreProperty("hlsUrl")] public string HlsUrl { get; set; } = string.Empty;
        [FirestoreProperty("mp4Url")] public string Mp4Url { get; set; } = string.Empty;
    }
}

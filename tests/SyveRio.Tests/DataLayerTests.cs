using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyveRio.Models;
using SyveRio.Services;
using Xunit;

namespace SyveRio.Tests
{
    [Collection("App")]
    public class DataLayerTests
    {
        private static FirebaseService Db => FirebaseService.Instance;

        [Fact]
        public async Task LessonsAdmin_SaveListEditDelete()
        {
            string category = "cat_" + Guid.NewGuid().ToString("N");
            // Of these four, only first (Order 1) and second (Order 2) should be listed: hidden is
            // inactive and other is in another category. The expected list is first then second,
            // though second is saved first.
            var second = new CourseModel { Title = "B", CategoryId = category, Order = 2, IsActive = true,
                Qualities = new List<VideoQuality> { new VideoQuality { QualityName = "720p", HlsUrl = "http://x/720.m3u8" } } };
            // A title that looks like a date stays the text it was.
            var first = new CourseModel { Title = "2026-03-01T09:00:00", CategoryId = category, Order = 1, IsActive = true };
            var hidden = new CourseModel { Title = "hidden", CategoryId = category, Order = 0, IsActive = false };
            var other = new CourseModel { Title = "other", CategoryId = category + "_x", Order = 0, IsActive = true };
            foreach (var c in new[] { second, first, hidden, other }) Assert.True(await Db.SaveCourse(c));
            // Saving a new course gives the model its generated Id, and the same object is used
            // later to edit and find it.
            Assert.False(string.IsNullOrEmpty(second.Id));

            var listed = await Db.GetCoursesByCategory(category);
            Assert.Equal(new[] { "2026-03-01T09:00:00", "B" }, listed.Select(c => c.Title));
            Assert.Equal(second.Id, listed[1].Id);
            Assert.Equal((second.CreatedAt, DateTimeKind.Utc), (listed[1].CreatedAt, listed[1].CreatedAt!.Value.Kind));
            Assert.Equal("720p", listed[1].GetEffectiveQualities().Single().QualityName);

            // Saving again under the same Id edits in place, so the list stays two long with the
            // new title.
            second.Title = "B2";
            Assert.True(await Db.SaveCourse(second));
            listed = await Db.GetCoursesByCategory(category);
            Assert.Equal(new[] { "2026-03-01T09:00:00", "B2" }, listed.Select(c => c.Title));

            // Deleting by Id removes only that course, leaving second.
            Assert.True(await Db.DeleteCourse(first.Id));
            Assert.Equal(new[] { second.Id }, (await Db.GetCoursesByCategory(category)).Select(c => c.Id));
        }

        [Fact]
        public async Task FilesAndExamsAdmin_SaveListEditDelete()
        {
            string category = "cat_" + Guid.NewGuid().ToString("N");
            var pdfB = new PdfFileModel { Title = "B", CategoryId = category, Order = 2, IsActive = true, DriveUrl = "https://d/b" };
            var pdfA = new PdfFileModel { Title = "A", CategoryId = category, Order = 1, IsActive = true };
            var pdfOff = new PdfFileModel { Title = "off", CategoryId = category, Order = 3, IsActive = false };
            foreach (var p in new[] { pdfB, pdfA, pdfOff }) Assert.True(await Db.SavePdfFile(p));
            // pdfA (Order 1) comes before pdfB (Order 2), and the inactive pdfOff is left out.
            Assert.Equal(new[] { "A", "B" }, (await Db.GetPdfFilesByCategory(category)).Select(p => p.Title));
            pdfA.Title = "A2";
            Assert.True(await Db.SavePdfFile(pdfA));
            Assert.True(await Db.DeletePdfFile(pdfB.Id));
            var pdfs = await Db.GetPdfFilesByCategory(category);
            Assert.Equal(pdfA.Id, pdfs.Single().Id);
            Assert.Equal("A2", pdfs.Single().Title);

            var examB = new QuestionModel { Title = "B", CategoryId = category, Order = 2, IsActive = true, FormUrl = "https://f/b" };
            var examA = new QuestionModel { Title = "A", CategoryId = category, Order = 1, IsActive = true };
            var examOther = new QuestionModel { Title = "other", CategoryId = "elsewhere", Order = 0, IsActive = true };
            // examOther is in another category, so only A and B are listed, in Order.
            foreach (var q in new[] { examB, examA, examOther }) Assert.True(await Db.SaveQuestion(q));
            Assert.Equal(new[] { "A", "B" }, (await Db.GetQuestionsByCategory(category)).Select(q => q.Title));
            examB.FormUrl = "https://f/b2";
            Assert.True(await Db.SaveQuestion(examB));
            Assert.True(await Db.DeleteQuestion(examA.Id));
            var exams = await Db.GetQuestionsByCategory(category);
            // Only examB remains, carrying its edited form link.
            Assert.Equal("https://f/b2", exams.Single().FormUrl);
        }

        [Fact]
        public async Task SettingsAdmin_SavedSettingsAreReadBack()
        {
            var settings = new AppSettingsModel
            {
                IntroVideoUrl = "https://youtu.be/abc", IntroText = "مرحباً", SecondBannerText = "نص",
                WhatsappNumber = "+970500000001", PrivacyPolicyUrl = "https://p", RefundPolicyUrl = "https://r",
                BannerImages = new List<string> { "https://b/1.jpg", "https://b/2.jpg" }
            };
            Assert.True(await Db.SaveAppSettings(settings));
            var loaded = await Db.GetAppSettings();
            Assert.NotNull(loaded);
            // Comparing the JSON of both objects checks that every property survives the round
            // trip, including the order of BannerImages, without naming each one.
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(settings), Newtonsoft.Json.JsonConvert.SerializeObject(loaded));
        }

        [Fact]
        public async Task StudentsAdmin_EditsShowInListsAndLookups()
        {
            string uid = "u_" + Guid.NewGuid().ToString("N");
            // Users are created under chosen uids; the admin is made alongside to show that
            // GetAllStudents filters by role.
            await Db.CreateUserDocument(new UserModel { Uid = uid, Name = "Sara", Email = "s@x.com", Role = "student", DeviceId = "dev1", CreatedAt = DateTime.UtcNow });
            string admin = "a_" + Guid.NewGuid().ToString("N");
            await Db.CreateUserDocument(new UserModel { Uid = admin, Name = "Admin", Role = "admin" });

            var students = await Db.GetAllStudents();
            Assert.Contains(students, s => s.Uid == uid);
            Assert.DoesNotContain(students, s => s.Uid == admin);

            await Db.UpdateUserSubscription(uid, true, new List<string> { "scientific_1", "literary_2" });
            var user = await Db.GetUserByUid(uid);
            Assert.True(user!.IsSubscribed);
            // The subscribed categories come back in the order they were given.
            Assert.Equal(new[] { "scientific_1", "literary_2" }, user.SubscribedCategories);

            await Db.ResetUserDeviceId(uid);
            await Db.UpdateUserField(uid, "name", "Sara N");
            Assert.True(await Db.UpdateUserProfile(uid, "Sara M", "0599"));
            var listed = (await Db.GetAllStudents()).Single(s => s.Uid == uid);
            // The reset left an empty device id, and UpdateUserProfile, which ran after
            // UpdateUserField, decides the name.
            Assert.Equal(("", "Sara M", "0599"), (listed.DeviceId, listed.Name, listed.Phone));

            // Deleting a user keeps the document and sets its role to deleted, which is enough to
            // drop it from the student list.
            await Db.DeleteUser(uid);
            Assert.Equal("deleted", (await Db.GetUserByUid(uid))!.Role);
            Assert.DoesNotContain(await Db.GetAllStudents(), s => s.Uid == uid);
            // Updating a document that was never written fails, as Firestore does.
            await Assert.ThrowsAnyAsync<Exception>(() => Db.UpdateUserField("missing_" + uid, "name", "x"));
        }
    }
}

/*
 * Wraps Firestore and the Firebase Admin SDK for the app's users, courses, PDF files, questions
 * and one settings document. A single lazily created instance finds a service-account JSON file,
 * sets up the default FirebaseApp (used for password changes) and a FirestoreDb, and every method
 * then works through those. Reads log errors and return null or an empty list. CreateUserDocument,
 * UpdateUserField, UpdateUserSubscription and DeleteUser log and rethrow, while the other writes
 * log and return false. Category queries filter on categoryId, sort by "order" and drop inactive
 * items on the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Google.Apis.Auth.OAuth2;
using FirebaseAdmin;
using SyveRio.Models;

namespace SyveRio.Services
{
    public class FirebaseService
    {
        /// <summary>
        /// Set on first access to Instance; if the constructor throws, it stays null and the next
        /// access tries again.
        /// </summary>
        private static FirebaseService? _instance;
        /// <summary>
        /// Built once in the constructor and shared by all Firestore calls below.
        /// </summary>
        private readonly FirestoreDb _db;

        // Custom project config
        private const string ProjectId = "your-firebase-project-id";
        /// <summary>
        /// Looked up first in the application base directory, then three directory levels above it.
        /// </summary>
        private const string ServiceAccountFileName = "firebase-service-account.json";

        public static FirebaseService Instance
        {
            get
            {
                // Plain null-coalescing assignment with no lock, so the first caller pays for
                // reading credentials and building the clients.
                _instance ??= new FirebaseService();
                return _instance;
            }
        }

        private FirebaseService()
        {
            // Resolve Path to credentials file
            string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServiceAccountFileName);

            // Fallback to Development environment path
            if (!File.Exists(jsonPath))
            {
                // Climbs from the base directory with GetParent and two Parent steps; if any step
                // is null, the empty string makes Path.Combine return just the file name, which
                // File.Exists then resolves against the current directory.
                jsonPath = Path.Combine(Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.Parent?.Parent?.FullName ?? "", ServiceAccountFileName);
            }

            if (!File.Exists(jsonPath))
            {
                // Thrown out of the constructor, so it surfaces to whoever first reads Instance.
                throw new FileNotFoundException($"Firebase service account credentials file not found at: {jsonPath}");
            }

            // Initialize Firebase Admin SDK for server operations (changing passwords)
            if (FirebaseApp.DefaultInstance == null)
            {
                // Only one default FirebaseApp may exist per process, so it is created only when
                // none exists yet. FirebaseAuth.DefaultInstance in UpdateUserPassword depends on
                // this app.
                FirebaseApp.Create(new AppOptions()
                {
                    Credential = GoogleCredential.FromFile(jsonPath)
                });
            }

            // Initialize FirestoreDb using builder to support explicit authentication
            FirestoreDbBuilder builder = new FirestoreDbBuilder
            {
                ProjectId = ProjectId,
                Credential = GoogleCredential.FromFile(jsonPath)
            };

            // Reads the same credentials file a second time, so Firestore and Admin Auth
            // authenticate with one service account.
            _db = builder.Build();
        }

        // --- USERS (STUDENTS & ADMINS) ---

        public async Task<UserModel?> GetUserByUid(string uid)
        {
            try
            {
                // The uid is used directly as the document ID in "users".
                DocumentSnapshot doc = await _db.Collection("users").Document(uid).GetSnapshotAsync();
                if (doc.Exists)
                {
                    return doc.ConvertTo<UserModel>();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error fetching user: {ex.Message}");
            }
            // Null both when the document does not exist and when the fetch failed, so callers
            // cannot tell the two apart.
            return null;
        }

        public async Task CreateUserDocument(UserModel user)
        {
            try
            {
                // SetAsync replaces any existing document with this ID in full; user.Uid must be
                // set before the call.
                await _db.Collection("users").Document(user.Uid).SetAsync(user);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error creating user: {ex.Message}");
                throw;
            }
        }

        public async Task UpdateUserField(string uid, string field, object value)
        {
            try
            {
                DocumentReference docRef = _db.Collection("users").Document(uid);
                // If field is "updatedAt", the collection initializer adds a duplicate key and
                // throws ArgumentException, which is logged and rethrown.
                Dictionary<string, object> updates = new Dictionary<string, object>
                {
                    { field, value },
                    { "updatedAt", FieldValue.ServerTimestamp }
                };
                // Firestore updates fail when the document does not exist, so this never creates a
                // user document; the exception is logged and rethrown.
                await docRef.UpdateAsync(updates);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error updating user field: {ex.Message}");
                throw;
            }
        }

        public async Task UpdateUserSubscription(string uid, bool isSubscribed, List<string> subscribedCategories)
        {
            try
            {
                DocumentReference docRef = _db.Collection("users").Document(uid);
                // The stored category list is replaced as a whole, not merged with the existing
                // list.
                Dictionary<string, object> updates = new Dictionary<string, object>
                {
                    { "isSubscribed", isSubscribed },
                    { "subscribedCategories", subscribedCategories },
                    { "updatedAt", FieldValue.ServerTimestamp }
                };
                await docRef.UpdateAsync(updates);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error updating user subscription: {ex.Message}");
                throw;
            }
        }

        public async Task<List<UserModel>> GetAllStudents()
        {
            List<UserModel> students = new List<UserModel>();
            try
            {
                // Users whose role is "deleted" (see DeleteUser) or anything other than "student"
                // are not returned.
                QuerySnapshot snapshot = await _db.Collection("users").WhereEqualTo("role", "student").GetSnapshotAsync();
                foreach (DocumentSnapshot doc in snapshot.Documents)
                {
                    if (doc.Exists)
                    {
                        students.Add(doc.ConvertTo<UserModel>());
                    }
                }
            }
            catch (Exception ex)
            {
                // A query failure yields an empty list. A conversion failure part-way through the
                // loop returns the students added so far.
                System.Console.WriteLine($"Error fetching all students: {ex.Message}");
            }
            return students;
        }

        public async Task ResetUserDeviceId(string uid)
        {
            // Writes an empty string rather than removing the field, and throws like
            // UpdateUserField if the user document is missing.
            await UpdateUserField(uid, "deviceId", "");
        }

        public async Task DeleteUser(string uid)
        {
            try
            {
                // Soft delete: the document stays and only its role and deviceId change, which
                // drops it from GetAllStudents. The Firebase Auth account is not touched here.
                DocumentReference docRef = _db.Collection("users").Document(uid);
                Dictionary<string, object> updates = new Dictionary<string, object>
                {
                    { "role", "deleted" },
                    { "deviceId", "" },
                    { "updatedAt", FieldValue.ServerTimestamp }
                };
                await docRef.UpdateAsync(updates);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error deleting user: {ex.Message}");
                throw;
            }
        }

        // --- COURSES ---

        public async Task<List<CourseModel>> GetCoursesByCategory(string categoryId)
        {
            List<CourseModel> courses = new List<CourseModel>();
            try
            {
                // An equality filter combined with OrderBy on another field needs a Firestore
                // composite index; without it the query throws and the catch returns an empty
                // list. Documents that lack an "order" field are left out by the OrderBy.
                QuerySnapshot snapshot = await _db.Collection("courses")
                    .WhereEqualTo("categoryId", categoryId)
                    .OrderBy("order")
                    .GetSnapshotAsync();

                foreach (DocumentSnapshot doc in snapshot.Documents)
                {
                    if (doc.Exists)
                    {
                        CourseModel course = doc.ConvertTo<CourseModel>();
                        // Inactive courses are fetched but filtered here rather than in the query.
                        if (course.IsActive)
                        {
                            courses.Add(course);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error fetching courses: {ex.Message}");
            }
            return courses;
        }

        /// <summary>
        /// Mutates the passed course: new ones receive their ID and CreatedAt, all receive
        /// UpdatedAt. Returns false instead of throwing on failure.
        /// </summary>
        public async Task<bool> SaveCourse(CourseModel course)
        {
            try
            {
                DocumentReference docRef;
                if (string.IsNullOrEmpty(course.Id))
                {
                    // Add New
                    docRef = _db.Collection("courses").Document();
                    // Assigned before the write, so if SetAsync fails the course already has an ID
                    // and a retry takes the update branch and keeps this ID.
                    course.Id = docRef.Id;
                    course.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    // Update Existing
                    docRef = _db.Collection("courses").Document(course.Id);
                }

                course.UpdatedAt = DateTime.UtcNow;
                // SetAsync overwrites the whole document, so fields missing from the model are
                // removed from the stored document.
                await docRef.SetAsync(course);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving course: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DeleteCourse(string courseId)
        {
            try
            {
                // Firestore delete succeeds even when the document does not exist, so true does
                // not mean that something was removed.
                await _db.Collection("courses").Document(courseId).DeleteAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error deleting course: {ex.Message}");
                return false;
            }
        }

        // --- PDF FILES ---

        public async Task<List<PdfFileModel>> GetPdfFilesByCategory(string categoryId)
        {
            List<PdfFileModel> pdfs = new List<PdfFileModel>();
            try
            {
                // Same query shape as the course lookup, with the same index and "order" field
                // requirements.
                QuerySnapshot snapshot = await _db.Collection("pdf_files")
                    .WhereEqualTo("categoryId", categoryId)
                    .OrderBy("order")
                    .GetSnapshotAsync();

                foreach (DocumentSnapshot doc in snapshot.Documents)
                {
                    if (doc.Exists)
                    {
                        PdfFileModel pdf = doc.ConvertTo<PdfFileModel>();
                        if (pdf.IsActive)
                        {
                            pdfs.Add(pdf);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error fetching pdf files: {ex.Message}");
            }
            return pdfs;
        }

        // --- QUESTIONS ---

        public async Task<List<QuestionModel>> GetQuestionsByCategory(string categoryId)
        {
            List<QuestionModel> questions = new List<QuestionModel>();
            try
            {
                // Same query shape as the course lookup, with the same index and "order" field
                // requirements.
                QuerySnapshot snapshot = await _db.Collection("questions")
                    .WhereEqualTo("categoryId", categoryId)
                    .OrderBy("order")
                    .GetSnapshotAsync();

                foreach (DocumentSnapshot doc in snapshot.Documents)
                {
                    if (doc.Exists)
                    {
                        QuestionModel q = doc.ConvertTo<QuestionModel>();
                        if (q.IsActive)
                        {
                            questions.Add(q);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error fetching questions: {ex.Message}");
            }
            return questions;
        }

        /// <summary>
        /// Same add-or-overwrite flow as SaveCourse, except that only CreatedAt is stamped, and
        /// only on new files.
        /// </summary>
        public async Task<bool> SavePdfFile(PdfFileModel pdf)
        {
            try
            {
                DocumentReference docRef;
                if (string.IsNullOrEmpty(pdf.Id))
                {
                    docRef = _db.Collection("pdf_files").Document();
                    pdf.Id = docRef.Id;
                    pdf.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    docRef = _db.Collection("pdf_files").Document(pdf.Id);
                }

                await docRef.SetAsync(pdf);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving pdf file: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DeletePdfFile(string pdfId)
        {
            try
            {
                await _db.Collection("pdf_files").Document(pdfId).DeleteAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error deleting pdf: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same add-or-overwrite flow as SaveCourse, stamping only CreatedAt on new questions.
        /// </summary>
        public async Task<bool> SaveQuestion(QuestionModel question)
        {
            try
            {
                DocumentReference docRef;
                if (string.IsNullOrEmpty(question.Id))
                {
                    docRef = _db.Collection("questions").Document();
                    question.Id = docRef.Id;
                    question.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    docRef = _db.Collection("questions").Document(question.Id);
                }

                await docRef.SetAsync(question);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving question: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> DeleteQuestion(string questionId)
        {
            try
            {
                await _db.Collection("questions").Document(questionId).DeleteAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error deleting question: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Changes the password in Firebase Authentication, not in Firestore, through the default
        /// app created in the constructor.
        /// </summary>
        public async Task<bool> UpdateUserPassword(string uid, string newPassword)
        {
            try
            {
                FirebaseAdmin.Auth.UserRecordArgs args = new FirebaseAdmin.Auth.UserRecordArgs()
                {
                    Uid = uid,
                    Password = newPassword
                };
                await FirebaseAdmin.Auth.FirebaseAuth.DefaultInstance.UpdateUserAsync(args);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error updating password in Admin SDK: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Unlike UpdateUserField, failures here return false instead of propagating; a missing
        /// user document also returns false.
        /// </summary>
        public async Task<bool> UpdateUserProfile(string uid, string name, string phone)
        {
            try
            {
                DocumentReference docRef = _db.Collection("users").Document(uid);
                Dictionary<string, object> updates = new Dictionary<string, object>
                {
                    { "name", name },
                    { "phone", phone },
                    { "updatedAt", FieldValue.ServerTimestamp }
                };
                await docRef.UpdateAsync(updates);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error updating user profile in Firestore: {ex.Message}");
                return false;
            }
        }

        // --- APP SETTINGS ---

        public async Task<AppSettingsModel?> GetAppSettings()
        {
            try
            {
                // All settings live in one fixed document, "app_config", in the "settings"
                // collection.
                DocumentSnapshot doc = await _db.Collection("settings").Document("app_config").GetSnapshotAsync();
                if (doc.Exists)
                {
                    return doc.ConvertTo<AppSettingsModel>();
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error fetching app settings: {ex.Message}");
            }
            return null;
        }

        public async Task<bool> SaveAppSettings(AppSettingsModel settings)
        {
            try
            {
                // Overwrites the whole settings document, creating it if it is absent.
                await _db.Collection("settings").Document("app_config").SetAsync(settings);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error saving app settings: {ex.Message}");
                return false;
            }
        }
    }
}

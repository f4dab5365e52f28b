using System;
using System.IO;
using System.Linq;
using EvtaTec.RecorderPlayer.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DesktopCallRecorder.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so no two of them touch the shared
    /// database and settings files at once.
    /// </summary>
    [Collection("Shared files")]
    public class RecordingLibraryTests
    {
        /// <summary>A fresh back2.db, made as the program makes it at start.</summary>
        private static DbContextOptions<NotificationDbContext> NewDatabase()
        {
            // Pooled connections can keep back2.db open. Clearing the pools first lets the delete
            // go through and keeps a reused connection away from the removed file.
            SqliteConnection.ClearAllPools();
            // File.Delete does nothing when the file is absent, so this also works on the first
            // run.
            File.Delete(RecorderPaths.DatabasePath);
            return RecordingDatabase.EnsureCreated();
        }

        /// <summary>A library started on the folder, once its first scan is done.</summary>
        private static RecordingLibrary Start(DbContextOptions<NotificationDbContext> options, string folder)
        {
            var settings = new RecorderSettingsService();
            settings.Change(s => s.Folder = folder);
            var library = new RecordingLibrary(settings, options);
            // The tests act only after the first scan, so its result cannot arrive later and mix
            // with what they check.
            TestEnvironment.StartAfterFirstScan(library);
            return library;
        }

        [Fact]
        public void AnMp3PutInTheFolderGetsTheRowThePlayerReads()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            var library = Start(options, folder);
            // The tags are written in another folder and the finished file is moved in whole. This
            // way the library never sees the file before its tags are in place.
            string tagged = TestEnvironment.CopyCall(TestEnvironment.NewFolder(), "ann.mp3");
            using (var file = TagLib.File.Create(tagged))
            {
                file.Tag.Title = "Ann | Skype recording";
                file.Tag.Album = "mic|Skype";
                file.Tag.DateTagged = new DateTime(2026, 1, 2, 10, 0, 0);
                file.Save();
            }
            string path = Path.Combine(folder, "ann.mp3");

            File.Move(tagged, path);

            TestEnvironment.WaitFor(() => library.Recordings.Lookup(path).HasValue);
            var row = RecorderDatabase.LoadRecordings().Single();
            Assert.Equal((path, "Ann | Skype recording", "mic|Skype", new DateTime(2026, 1, 2, 10, 0, 0)),
                (row.Path, row.Title, row.App, row.DateTimeOfCall));
            // Length comes from the audio itself. The range allows for encoder padding around the
            // three-second call.
            Assert.InRange(row.Length.Value.TotalSeconds, 2.9, 3.2);
        }

        [Fact]
        public void DeletingTheFileMarksItsRowDeleted()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            string path = TestEnvironment.CopyCall(folder, "ann.mp3");
            var library = Start(options, folder);

            File.Delete(path);

            // Once the file is gone the library drops it, but the row stays with IsDeleted set.
            // LoadRecordings leaves it out, while the table still holds it.
            TestEnvironment.WaitFor(() => !library.Recordings.Lookup(path).HasValue);
            Assert.Empty(RecorderDatabase.LoadRecordings());
            using var db = new NotificationDbContext(options);
            Assert.True(db.Recordings.Single().IsDeleted);
        }

        [Fact]
        public void ACommentSavedThroughTheLibraryIsInTheRowThePlayerReads()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            TestEnvironment.CopyCall(folder, "ann.mp3");
            var library = Start(options, folder);

            // saveComment has written the row by the time it returns, since the assert below reads
            // the database with no wait.
            library.Recordings.Items.Single().saveComment("call back on Monday");

            Assert.Equal("call back on Monday", RecorderDatabase.LoadRecordings().Single().Comment);
            Assert.Equal("call back on Monday", library.Recordings.Items.Single().Comment);
        }

        [Fact]
        public void TheScanSkipsKnownFilesAndOtherTypesAndMarksRowsOfMissingFilesDeleted()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            string known = TestEnvironment.CopyCall(folder, "ann.mp3");
            // An m4a file is not one of the types the scan adds, so it gets no row.
            TestEnvironment.CopyCall(folder, "old.m4a");
            // The known file already has a row. The scan must keep that row's title and comment
            // rather than read its tags again.
            RecorderDatabase.SaveComment(new RecordingInfo { Path = known, Title = "Ann", Comment = "keep" });
            // This row has no file, so the scan marks it deleted. The table then holds two rows
            // while LoadRecordings gives one.
            RecorderDatabase.SaveComment(new RecordingInfo { Path = Path.Combine(folder, "gone.mp3"), Title = "Gone" });

            var library = Start(options, folder);

            Assert.Equal(new[] { known }, library.Recordings.Keys);
            var row = RecorderDatabase.LoadRecordings().Single();
            Assert.Equal((known, "Ann", "keep"), (row.Path, row.Title, row.Comment));
            using var db = new NotificationDbContext(options);
            Assert.Equal(2, db.Recordings.Count());
        }

        [Fact]
        public void ARenamedOrArrivingFileIsListedUnderItsPathWithItsStoredRow()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            string ann = TestEnvironment.CopyCall(folder, "ann.mp3"), bob = Path.Combine(folder, "bob.mp3"), cid = Path.Combine(folder, "cid.mp3");
            var library = Start(options, folder);

            File.Move(ann, bob);
            // Both conditions are needed: the new path listed and the old one gone.
            TestEnvironment.WaitFor(() => library.Recordings.Lookup(bob).HasValue && !library.Recordings.Lookup(ann).HasValue);

            // The row exists before its file arrives. The arriving file must take this row's Id
            // and comment, not a new row.
            RecorderDatabase.SaveComment(new RecordingInfo { Path = cid, Title = "Cid", Comment = "keep" });
            File.Move(TestEnvironment.CopyCall(TestEnvironment.NewFolder(), "cid.mp3"), cid);
            TestEnvironment.WaitFor(() => library.Recordings.Lookup(cid).HasValue);
            using var db = new NotificationDbContext(options);
            Assert.Equal((db.Recordings.Single(r => r.Path == cid).Id, "keep"), (library.Recordings.Lookup(cid).Value.id, library.Recordings.Lookup(cid).Value.Comment));
            Assert.Equal(db.Recordings.Single(r => r.Path == bob).Id, library.Recordings.Lookup(bob).Value.id);
        }

        [Fact]
        public void AFileTheScanCannotAddLeavesTheOthersToBeAdded()
        {
            var options = NewDatabase();
            string folder = TestEnvironment.NewFolder();
            // A deleted recording's file put back: its track tag holds its row's Id, so its insert fails.
            string restored = TestEnvironment.CopyCall(folder, "ann.mp3");
            using (var file = TagLib.File.Create(restored))
            {
                // The track tag matches the Id of the deleted row added below.
                file.Tag.Track = 42;
                file.Save();
            }
            using (var db = new NotificationDbContext(options))
            {
                // The Id is set explicitly so it equals the file's track tag.
                db.Recordings.Add(new EvtaTec.Data.Model.Recording { Id = 42, Path = restored, IsDeleted = true });
                db.SaveChanges();
            }
            string[] others = new[] { "bob.mp3", "cid.mp3", "dan.mp3" }.Select(name => TestEnvironment.CopyCall(folder, name)).ToArray();

            var library = Start(options, folder);

            // One failed insert must not stop the scan from adding the remaining three.
            Assert.Equal(others.OrderBy(p => p), library.Recordings.Keys.OrderBy(p => p));
        }
    }
}

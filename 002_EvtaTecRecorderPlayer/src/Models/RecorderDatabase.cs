using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace EvtaTec.RecorderPlayer.Models
{
    // -----------------------------------------------------------------------
    //  DecaRecorder's back2.db access. Table Recordings (Path, Title, App,
    //  DateTimeOfCall, Length, Comment, IsDeleted). DateTimeOfCall is stored
    //  "yyyy-MM-dd HH:mm:ss"; Length is .NET "c" format (e.g.
    //  00:04:20.6620000) and may be NULL. Reading opens the database
    //  read-only (Mode=ReadOnly); only comment and rename writes open it
    //  read-write.
    // -----------------------------------------------------------------------
    public static class RecorderDatabase
    {
        private static string ConnectionString(bool readOnly) =>
            "Data Source=" + RecorderPaths.DatabasePath + ";Mode=" + (readOnly ? "ReadOnly" : "ReadWrite");

        // Every recording the recorder itself knows about (soft-deleted
        // ones are left out).
        public static List<DbRecording> LoadRecordings()
        {
            var result = new List<DbRecording>();
            // A missing database is not an error; an empty list lets the scanner build the view
            // from the folder's MP3 files alone.
            if (!File.Exists(RecorderPaths.DatabasePath))
                return result;

            try
            {
                using (var connection = new SqliteConnection(ConnectionString(true)))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // IsDeleted = 0 as a hard filter - deleted recordings
                        // must never appear in the list.
                        command.CommandText = "SELECT Path, Title, App, DateTimeOfCall, Length, Comment"
                            + " FROM Recordings WHERE IsDeleted = 0";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Rows without a path cannot be matched to a file or written back
                                // by path, so they are skipped rather than shown.
                                var path = reader.IsDBNull(0) ? null : reader.GetString(0);
                                if (string.IsNullOrEmpty(path))
                                    continue;

                                var rec = new DbRecording
                                {
                                    Path = path,
                                    Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                                    App = reader.IsDBNull(2) ? null : reader.GetString(2),
                                    Comment = reader.IsDBNull(5) ? null : reader.GetString(5)
                                };

                                // An unparsable or NULL call time leaves DateTimeOfCall unset, and
                                // the scanner then falls back to the file's creation time.
                                if (!reader.IsDBNull(3) &&
                                    DateTime.TryParse(reader.GetString(3), CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var call))
                                    rec.DateTimeOfCall = call;

                                // A NULL or malformed Length stays unset; "00:04:20.6620000"
                                // parses to 4 min 20.662 s.
                                if (!reader.IsDBNull(4) &&
                                    TimeSpan.TryParse(reader.GetString(4), CultureInfo.InvariantCulture, out var length))
                                    rec.Length = length;

                                result.Add(rec);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Unreadable/locked database - caller falls back to file scan.
            }
            // Rows read before a failure are kept, so a mid-read error can return a partial list
            // rather than an empty one.
            return result;
        }

        // Writes the edited comment back to back2.db. Path is never touched.
        // If the recording has no database row yet, one is INSERTed with
        // exactly the path. Throws on real failure (e.g. locked database) -
        // caller must show that, never pretend it worked.
        public static void SaveComment(RecordingInfo info)
        {
            if (!File.Exists(RecorderPaths.DatabasePath))
                throw new InvalidOperationException("Recorder database not found (back2.db) - start the recorder once first.");

            // Opened read-write without Mode=ReadWriteCreate, so a database deleted after the
            // existence check fails on Open instead of being recreated empty.
            using (var connection = new SqliteConnection(ConnectionString(false)))
            {
                connection.Open();

                // Normal case: row exists at this path - only the comment
                // changes, nothing else is touched. Locking errors from
                // Sqlite propagate as exceptions to the caller (never
                // swallowed - a silent "saved" when nothing was written
                // would be the worst possible outcome).
                using (var command = connection.CreateCommand())
                {
                    // The IsDeleted filter means a soft-deleted row at the same path is not
                    // revived; a fresh row is inserted beside it instead.
                    command.CommandText = "UPDATE Recordings SET Comment = $comment WHERE Path = $path AND IsDeleted = 0";
                    command.Parameters.AddWithValue("$comment", (object)info.Comment ?? DBNull.Value);
                    command.Parameters.AddWithValue("$path", info.Path);
                    // Zero affected rows is the only signal that no live row exists; more than one
                    // means duplicate live rows at this path, all updated.
                    if (command.ExecuteNonQuery() > 0)
                        return;
                }

                // Fallback: no row yet - INSERT a new row carrying exactly
                // this path.
                InsertRow(connection, info);
            }
        }

        // Rename: db row title/path. If the recorder has no row for the
        // file yet, a row is INSERTed with the new path (same fallback as
        // SaveComment).
        public static void SaveRename(RecordingInfo info, string oldPath)
        {
            if (!File.Exists(RecorderPaths.DatabasePath))
                throw new InvalidOperationException("Recorder database not found (back2.db) - start the recorder once first.");

            using (var connection = new SqliteConnection(ConnectionString(false)))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Title and Path move together in one statement, so a row never carries the
                    // new title under the old path.
                    command.CommandText = "UPDATE Recordings SET Title = $title, Path = $newPath WHERE Path = $oldPath AND IsDeleted = 0";
                    command.Parameters.AddWithValue("$title", (object)info.Title ?? DBNull.Value);
                    command.Parameters.AddWithValue("$newPath", info.Path);
                    command.Parameters.AddWithValue("$oldPath", oldPath);
                    if (command.ExecuteNonQuery() > 0)
                        return;
                }

                // No row at the old path: an existing row at the new path gets
                // its title; otherwise INSERT (fallback as with SaveComment).
                using (var command = connection.CreateCommand())
                {
                    // This covers a row that already points at the new path, so the rename does
                    // not add a second row for the same file.
                    command.CommandText = "UPDATE Recordings SET Title = $title WHERE Path = $newPath AND IsDeleted = 0";
                    command.Parameters.AddWithValue("$title", (object)info.Title ?? DBNull.Value);
                    command.Parameters.AddWithValue("$newPath", info.Path);
                    if (command.ExecuteNonQuery() > 0)
                        return;
                }

                // Reached only when neither the old nor the new path has a live row.
                InsertRow(connection, info);
            }
        }

        private static void InsertRow(SqliteConnection connection, RecordingInfo info)
        {
            // Fallback: no row yet - INSERT a new row carrying exactly this
            // path.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO Recordings (Title, App, Path, DateTimeOfCall, Length, Comment, IsDeleted)"
                    + " VALUES ($title, $app, $path, $date, $length, $comment, 0)";
                command.Parameters.AddWithValue("$title", (object)info.Title ?? DBNull.Value);
                command.Parameters.AddWithValue("$app", (object)info.App ?? DBNull.Value);
                command.Parameters.AddWithValue("$path", info.Path);
                // Written in the same format LoadRecordings parses, so the row round-trips; a
                // default DateTime would be stored as 0001-01-01 00:00:00.
                command.Parameters.AddWithValue("$date", info.DateTimeOfCall.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // Length in the recorder's own "c" format.
                command.Parameters.AddWithValue("$length", info.Length.ToString("c", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("$comment", (object)info.Comment ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }
    }
}

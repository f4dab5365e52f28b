/*
 * Keeps an observable cache of MP3 recordings in step with a watched folder and a database table
 * of recording rows. Nothing happens until Start subscribes to the settings source; each new
 * folder value then disposes the old watcher, makes a new one and runs a full Sync. Sync rebuilds
 * the cache from the stored rows and imports any folder files that have no row yet, then raises
 * the scan-completed event. After that, the watcher handlers keep rows and cache in step one file
 * at a time. Each step opens its own short-lived NotificationDbContext from the shared options.
 */
using System;
using System.Linq;
using DynamicData;
using Microsoft.EntityFrameworkCore;

internal sealed partial class RecordingLibrary : IRecordingLibrary {
    private IValueObservable pathSource;
    private string folder;
    private System.IO.FileSystemWatcher watcher;
    private Microsoft.EntityFrameworkCore.DbContextOptions<NotificationDbContext> options;
    private bool showDeleted;
    /// <summary>
    /// Items are replaced by key through AddOrUpdate, so adding the same recording twice updates
    /// its entry rather than duplicating it; the rename and delete handlers remove entries by path.
    /// </summary>
    private readonly DynamicData.SourceCache<RecordingItem, string> cache;
    private event System.EventHandler scanCompleted;
    /// <summary>
    /// Only stores its inputs; no watcher exists and no scan runs until Start is called.
    /// </summary>
    public RecordingLibrary(IValueObservable settings, Microsoft.EntityFrameworkCore.DbContextOptions<NotificationDbContext> options) {
        this.pathSource = settings;
        // Starting empty means the first settings value with a non-empty folder differs from it
        // and starts watching.
        this.folder = string.Empty;
        this.cache = new DynamicData.SourceCache<RecordingItem, string>(RecordingLibrary.Selectors.keySelector ?? (RecordingLibrary.Selectors.keySelector = RecordingLibrary.Selectors.instance.GetPath));
        this.options = options;
    }
    /// <summary>
    /// Callers get a read-only view, so only this class can add or remove items.
    /// </summary>
    public DynamicData.IObservableCache<RecordingItem, string> Items() {
        return this.cache.AsObservableCache();
    }
    public void Subscribe(System.EventHandler handler) {
        this.scanCompleted += handler;
    }
    public void Unsubscribe(System.EventHandler handler) {
        this.scanCompleted -= handler;
    }
    protected void OnScanCompleted() {
        // The handler is copied to a local first, so an Unsubscribe between the null check and the
        // call cannot leave a null delegate to invoke.
        System.EventHandler eventHandler = this.scanCompleted;
        if (eventHandler != null)
        {
            eventHandler(this, System.EventArgs.Empty);
        }
    }
    public void Start() {
        // Every settings value is routed to OnPathChanged, which only acts when the folder differs
        // from the current one.
        this.pathSource.Subscribe(this.OnPathChanged);
    }
    private async System.Threading.Tasks.Task WatchFolder(string path) {
        DiagnosticLog.LogFormat(StringLookup.ape(-666968247), new object[]
        {
            path
        });
        this.folder = path;
        if (this.watcher != null)
        {
            // The old watcher is disposed before it is replaced, so events from the previous
            // folder stop.
            this.watcher.Dispose();
        }
        // The recorder makes the folder with its first recording; it is watched from the start.
        System.IO.Directory.CreateDirectory(path);
        this.watcher = new System.IO.FileSystemWatcher(path);
        this.watcher.Filter = "*.mp3";
        // Events are enabled before Sync runs, so files that appear during the scan still reach
        // the handlers; a file seen by both lands on the same cache key.
        this.watcher.EnableRaisingEvents = true;
        this.watcher.Created += this.OnFileCreated;
        this.watcher.Deleted += this.OnFileDeleted;
        this.watcher.Renamed += this.OnFileRenamed;
        this.watcher.Changed += this.OnFileChanged;
        await this.Sync();
    }
    private async System.Threading.Tasks.Task Sync() {
        DiagnosticLog.LogFormat(StringLookup.ape(-666968290), System.Array.Empty<object>());
        // The cache is emptied first, so items from a previous folder do not survive the rebuild.
        this.cache.Clear();
        try {
            using (NotificationDbContext db = new NotificationDbContext(this.options)) {
                // The list holds only rows not yet marked deleted; it is kept after the loop so
                // the file scan can match files against it.
                System.Collections.Generic.List<EvtaTec.Data.Model.Recording> recordings = await db.Recordings.Where(x => !x.IsDeleted).ToListAsync();
                foreach (EvtaTec.Data.Model.Recording recording in recordings)
                {
                    // A row whose file is gone is soft-deleted and saved at once, one save per
                    // missing file.
                    if (!System.IO.File.Exists(recording.Path))
                    {
                        recording.IsDeleted = true;
                        await db.SaveChangesAsync();
                    }
                    if (this.showDeleted || !recording.IsDeleted)
                    {
                        this.cache.AddOrUpdate(this.ToItem(recording));
                    }
                }
                System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(this.folder);
                // The filter delegate is built once and cached in Selectors, then reused on later
                // scans.
                System.Collections.Generic.IEnumerable<System.IO.FileInfo> files = directory.GetFiles().Where(RecordingLibrary.Selectors.fileFilter ?? (RecordingLibrary.Selectors.fileFilter = RecordingLibrary.Selectors.instance.IsRecordingFile));
                foreach (System.IO.FileInfo file in files)
                {
                    RecordingLibrary.FileState state = new RecordingLibrary.FileState();
                    state.file = file;
                    // A file is skipped when some loaded row matches it through
                    // FileState.IsOfFile, so only files without such a row are imported.
                    if (recordings.FirstOrDefault(state.IsOfFile) != null)
                    {
                        continue;
                    }
                    try {
                        EvtaTec.Data.Model.Recording recording = RecordingLibrary.ReadRecording(state.file.FullName);
                        db.Recordings.Add(recording);
                        await db.SaveChangesAsync();
                        this.cache.AddOrUpdate(this.ToItem(recording));
                    }
                    catch (System.Exception ex) {
                        // The failed row is let go, so the saves of the files after it do not retry it.
                        db.ChangeTracker.Clear();
                        DiagnosticLog.LogWarning(StringLookup.ape(-666968213), new object[]
                        {
                            ex.Message
                        });
                    }
                }
                // Raised only when the whole scan gets through; a failure before this point goes
                // to the outer catch and the event is not raised.
                this.OnScanCompleted();
            }
        }
        catch (System.Exception ex) {
            // Any failure of the scan, such as the database or the folder being unreachable, is
            // logged, and the cache keeps whatever was added before it.
            DiagnosticLog.LogWarning(ex.Message, System.Array.Empty<object>());
        }
    }
    /// <summary>
    /// Writes the row's Id into the file's track tag only when the tag is unset (0), so
    /// ReadRecording can later take that Id back from the file; every error is swallowed.
    /// </summary>
    private void WriteTrackNumber(EvtaTec.Data.Model.Recording recording) {
        try {
            TagLib.File file = TagLib.File.Create(recording.Path);
            if (file.Tag.Track == 0u)
            {
                // For example, a row with Id 42 gets track 42, and a later ReadRecording of that
                // file sets Id to 42.
                file.Tag.Track = (uint)recording.Id;
                file.Save();
            }
        }
        catch {
        }
    }
    private static EvtaTec.Data.Model.Recording ReadRecording(string path) {
        System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
        // Opening the file through TagLib throws on unreadable or locked files, and callers rely
        // on that to log or retry.
        TagLib.File file = TagLib.File.Create(fileInfo.FullName);
        EvtaTec.Data.Model.Recording recording = new EvtaTec.Data.Model.Recording
        {
            Title = file.Tag.Title,
            App = file.Tag.Album,
            Path = fileInfo.FullName,
            DateTimeOfCall = ((file.Tag.DateTagged != null) ? file.Tag.DateTagged.Value : fileInfo.CreationTime),
            Length = file.Properties.Duration
        };
        // A non-zero track number becomes the Id; with track 0 the Id keeps whatever value the new
        // Recording already holds.
        recording.Id = ((file.Tag.Track != 0u) ? ((int)file.Tag.Track) : recording.Id);
        return recording;
    }
    private RecordingItem ToItem(EvtaTec.Data.Model.Recording recording) {
        // ItemState keeps the row and this library together, so the item's two delegates act on
        // that exact row.
        RecordingLibrary.ItemState state = new RecordingLibrary.ItemState();
        state.recording = recording;
        state.owner = this;
        RecordingItem item = new RecordingItem();
        item.id = state.recording.Id;
        item.title = state.recording.Title;
        item.app = state.recording.App;
        item.path = state.recording.Path;
        item.dateTimeOfCall = state.recording.DateTimeOfCall;
        // The "D" specifier gives the long date pattern of the current culture, and no time part.
        item.dateStr = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:D}", state.recording.DateTimeOfCall);
        item.length = state.recording.Length;
        item.comment = state.recording.Comment;
        item.writeTrackNumber = state.WriteTrackNumber;
        item.saveComment = state.SaveComment;
        return item;
    }
    private void OnFileChanged(object source, System.IO.FileSystemEventArgs e) {
        DiagnosticLog.LogFormat("DBUpdater.OnCreated, File Created {name}", new object[]
        {
            e.Name
        });
        // The comparison ignores case, as the watcher filter does, so ".MP3" is handled too.
        if (string.Equals(System.IO.Path.GetExtension(e.FullPath), ".mp3", System.StringComparison.OrdinalIgnoreCase))
        {
            try {
                EvtaTec.Data.Model.Recording fromFile = RecordingLibrary.ReadRecording(e.FullPath);
                using (NotificationDbContext db = new NotificationDbContext(this.options)) {
                    // The row is looked up by exact full path; when found, only album, title and
                    // length are refreshed, so its Id, date and comment stay.
                    EvtaTec.Data.Model.Recording existing = db.Recordings.FirstOrDefault(x => x.Path == e.FullPath);
                    if (existing == null)
                    {
                        db.Add(fromFile);
                    }
                    else
                    {
                        existing.App = fromFile.App;
                        existing.Title = fromFile.Title;
                        existing.Length = fromFile.Length;
                        db.Update(existing);
                    }
                    db.SaveChanges();
                    // The cache gets the stored row when there was one, otherwise the newly added
                    // one.
                    this.cache.AddOrUpdate(this.ToItem(existing ?? fromFile));
                }
            }
            catch (System.Exception ex) {
                DiagnosticLog.LogWarning("DBUpdater.OnCreated, Exception {e}", new object[]
                {
                    ex.Message
                });
            }
        }
    }
    private void OnFileRenamed(object source, System.IO.RenamedEventArgs e) {
        DiagnosticLog.LogFormat("DBUpdater.OnRenamed, File renamed {name}", new object[]
        {
            e.Name
        });
        if (string.Equals(System.IO.Path.GetExtension(e.FullPath), ".mp3", System.StringComparison.OrdinalIgnoreCase))
        {
            try {
                using (NotificationDbContext db = new NotificationDbContext(this.options)) {
                    // The row is found by its old path, so a rename keeps the same row with its Id
                    // and comment.
                    EvtaTec.Data.Model.Recording recording = db.Recordings.FirstOrDefault(x => x.Path == e.OldFullPath);
                    if (recording == null)
                    {
                        // When no row had the old path, the file is imported under its new name
                        // unless a row for that path already exists; in that case recording stays
                        // null and the cache is left unchanged.
                        if (!db.Recordings.Any(x => x.Path == e.FullPath))
                        {
                            db.Add(recording = RecordingLibrary.ReadRecording(e.FullPath));
                        }
                    }
                    else
                    {
                        recording.Path = e.FullPath;
                        db.Update(recording);
                    }
                    db.SaveChanges();
                    // The list drops the old path and shows the row under the new one.
                    if (recording != null)
                    {
                        this.cache.RemoveKey(e.OldFullPath);
                        this.cache.AddOrUpdate(this.ToItem(recording));
                    }
                }
            }
            catch (System.Exception ex) {
                DiagnosticLog.LogWarning("DBUpdater.OnRenamed, Exception {e}", new object[]
                {
                    ex.Message
                });
            }
        }
    }
    private void OnFileDeleted(object source, System.IO.FileSystemEventArgs e) {
        DiagnosticLog.LogFormat("DBUpdater.OnDeleted, File deleted {name}", new object[]
        {
            e.Name
        });
        if (string.Equals(System.IO.Path.GetExtension(e.FullPath), ".mp3", System.StringComparison.OrdinalIgnoreCase))
        {
            try {
                using (NotificationDbContext db = new NotificationDbContext(this.options)) {
                    // Deletion is soft: the row stays in the table with IsDeleted set, and only
                    // the cache item goes away.
                    EvtaTec.Data.Model.Recording recording = db.Recordings.FirstOrDefault(x => x.Path == e.FullPath);
                    if (recording != null)
                    {
                        recording.IsDeleted = true;
                        db.Update(recording);
                        db.SaveChanges();
                        // Nothing happens when no row has the deleted path.
                        this.cache.RemoveKey(recording.Path);
                    }
                }
            }
            catch (System.Exception ex) {
                DiagnosticLog.LogWarning("DBUpdater.OnDeleted, Exception {e}", new object[]
                {
                    ex.Message
                });
            }
        }
    }
    private void OnFileCreated(object source, System.IO.FileSystemEventArgs e) {
        DiagnosticLog.LogFormat("DBUpdater.OnCreated, FileSystemEventArgs name {name}", new object[]
        {
            e.Name
        });
        if (string.Equals(System.IO.Path.GetExtension(e.FullPath), ".mp3", System.StringComparison.OrdinalIgnoreCase))
        {
            // Runs on the watcher's thread, so the retries below hold up that thread while they
            // wait.
            this.ImportFile(e);
        }
    }
    private void ImportFile(System.IO.FileSystemEventArgs e) {
        // A new file may still be held open by the program writing it, so reading is tried up to
        // five times.
        int attempts = 5;
        while (attempts > 0)
        {
            try {
                EvtaTec.Data.Model.Recording recording = RecordingLibrary.ReadRecording(e.FullPath);
                using (NotificationDbContext db = new NotificationDbContext(this.options)) {
                    EvtaTec.Data.Model.Recording existing = db.Recordings.FirstOrDefault(x => x.Path == e.FullPath);
                    if (existing == null)
                    {
                        db.Add(recording);
                    }
                    else
                    {
                        existing.App = recording.App;
                        existing.Title = recording.Title;
                        existing.Length = recording.Length;
                        db.Update(existing);
                    }
                    db.SaveChanges();
                    // The item is built from the stored row when there is one, so it keeps the row's
                    // Id and comment.
                    this.cache.AddOrUpdate(this.ToItem(existing ?? recording));
                }
            }
            catch (System.Exception ex) {
                DiagnosticLog.LogWarning("DBUpdater.OnCreateExt, Exception {#count} {e}", new object[]
                {
                    6 - attempts,
                    ex.Message
                });
                attempts--;
                if (attempts > 0)
                {
                    // Waits 500 ms only between attempts, not after the last, so a file that never
                    // opens costs at most four waits, 2 seconds in all.
                    System.Threading.Tasks.Task.Delay(500).Wait();
                }
                continue;
            }
            // Reached only after a successful save, which ends the loop.
            return;
        }
        // Reached only when all five attempts failed.
        DiagnosticLog.LogWarning("DBUpdater.OnCreateExt, Exception - finally give up {name}", new object[]
        {
            e.FullPath
        });
    }
    /// <summary>
    /// An unknown id does nothing: no row is changed and the cache stays as it was.
    /// </summary>
    public void SetComment(int id, string comment) {
        using (NotificationDbContext db = new NotificationDbContext(this.options)) {
            EvtaTec.Data.Model.Recording recording = db.Recordings.FirstOrDefault(x => x.Id == id);
            if (recording != null)
            {
                recording.Comment = comment;
                db.SaveChanges();
                // The cache item is rebuilt from the saved row, so observers see the new comment.
                this.cache.AddOrUpdate(this.ToItem(recording));
            }
        }
    }
    private void OnPathChanged(AppSettings settings) {
        if (settings.Folder != this.folder)
        {
            // The watch and scan run on the thread pool, so the settings callback returns at once
            // and is not held up by the database.
            System.Threading.Tasks.Task.Run(async () => {
                try {
                    await this.WatchFolder(settings.Folder);
                }
                catch (System.Exception ex) {
                    // A folder that cannot be watched is tried again with the next settings value.
                    this.folder = string.Empty;
                    DiagnosticLog.LogWarning(ex.Message, System.Array.Empty<object>());
                }
            });
        }
    }

    [System.Serializable]
    private sealed partial class Selectors {
        [ArrayData(new byte[] { 0, 0, 1 })]
        public static System.Func<RecordingItem, string> keySelector;
        public static System.Func<System.IO.FileInfo, bool> fileFilter;
        public static readonly RecordingLibrary.Selectors instance = new RecordingLibrary.Selectors();
    }
    private sealed partial class FileState
    {
        public System.IO.FileInfo file;
    }
    private sealed partial class ItemState
    {
        /// <summary>
        /// The row and the library a RecordingItem's delegates work with, captured in ToItem.
        /// </summary>
        public EvtaTec.Data.Model.Recording recording;
        public RecordingLibrary owner;
    }
}

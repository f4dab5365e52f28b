using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using AddColumn = Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>;

namespace EvtaTec.Data.Model
{
    /// <summary>One recorded call: a row of the Recordings table, which the player reads too.</summary>
    public class Recording
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string App { get; set; }
        public string Path { get; set; }
        public DateTime DateTimeOfCall { get; set; }
        public TimeSpan Length { get; set; }
        public string Comment { get; set; }
        public bool IsDeleted { get; set; }
    }
}

/// <summary>The recordings database; the set's name is the table's name.</summary>
public class NotificationDbContext : DbContext
{
    public NotificationDbContext(DbContextOptions<NotificationDbContext> options) : base(options)
    {
    }

    public DbSet<EvtaTec.Data.Model.Recording> Recordings { get; set; }
}

/// <summary>The database file the player reads (AppSettings.DatabasePath()).</summary>
public static class RecordingDatabase
{
    /// <summary>
    /// Called once at start: makes the file and its tables from the context's model when they are missing, and
    /// gives the options the library and the fair-usage count open it with.
    /// </summary>
    public static DbContextOptions<NotificationDbContext> EnsureCreated()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.DatabasePath()));
        DbContextOptions<NotificationDbContext> options = new DbContextOptionsBuilder<NotificationDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = AppSettings.DatabasePath() }.ToString()).Options;
        using (NotificationDbContext db = new NotificationDbContext(options))
        {
            db.Database.EnsureCreated();
        }
        return options;
    }
}

/// <summary>The migration's two-column table, in the shape of the compiler's anonymous type (its use is unknown).</summary>
public sealed class Pair<T1, T2>
{
    public Pair(T1 id, T2 value)
    {
        Id = id;
        Value = value;
    }

    public T1 Id { get; }
    public T2 Value { get; }
}

/// <summary>The migration's recordings table, in the shape of the compiler's anonymous type.</summary>
public sealed class HistoryEntry<T1, T2, T3, T4, T5, T6, T7, T8>
{
    public HistoryEntry(T1 id, T2 title, T3 app, T4 path, T5 dateTimeOfCall, T6 length, T7 comment, T8 isDeleted)
    {
        Id = id;
        Title = title;
        App = app;
        Path = path;
        DateTimeOfCall = dateTimeOfCall;
        Length = length;
        Comment = comment;
        IsDeleted = isDeleted;
    }

    public T1 Id { get; }
    public T2 Title { get; }
    public T3 App { get; }
    public T4 Path { get; }
    public T5 DateTimeOfCall { get; }
    public T6 Length { get; }
    public T7 Comment { get; }
    public T8 IsDeleted { get; }
}

public sealed partial class InitialRecordingMigration
{
    private sealed partial class MigrationCache
    {
        public Pair<AddColumn, AddColumn> Build(ColumnsBuilder table) => new Pair<AddColumn, AddColumn>(
            table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            table.Column<string>(type: "TEXT", nullable: true));

        public void Build(CreateTableBuilder<Pair<AddColumn, AddColumn>> table) =>
            table.PrimaryKey("PK_" + StringLookup.GetString(-666977205), x => x.Id);

        public HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn> BuildLarge(ColumnsBuilder table) =>
            new HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn>(
                table.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                table.Column<string>(type: "TEXT", nullable: true),
                table.Column<string>(type: "TEXT", nullable: true),
                table.Column<string>(type: "TEXT", nullable: true),
                table.Column<DateTime>(type: "TEXT", nullable: false),
                table.Column<TimeSpan>(type: "TEXT", nullable: false),
                table.Column<string>(type: "TEXT", nullable: true),
                table.Column<bool>(type: "INTEGER", nullable: false));

        public void Build(CreateTableBuilder<HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn>> table) =>
            table.PrimaryKey("PK_" + StringLookup.GetString(-666976449), x => x.Id);

        public void Build(EntityTypeBuilder entity)
        {
            entity.Property<int>("Id").ValueGeneratedOnAdd();
            entity.Property<string>("Value");
            entity.HasKey("Id");
            entity.ToTable(StringLookup.GetString(-666977205));
        }

        public void BuildSecond(EntityTypeBuilder entity)
        {
            entity.Property<int>("Id").ValueGeneratedOnAdd();
            entity.Property<string>("App");
            entity.Property<string>("Comment");
            entity.Property<DateTime>("DateTimeOfCall");
            entity.Property<bool>("IsDeleted");
            entity.Property<TimeSpan>("Length");
            entity.Property<string>("Path");
            entity.Property<string>("Title");
            entity.HasKey("Id");
            entity.ToTable(StringLookup.GetString(-666976449));
        }
    }
}

public sealed partial class AppDbContextFactory
{
    private sealed partial class SqliteConfigCache
    {
        /// <summary>The SQLite provider's own settings are kept as they are.</summary>
        public void Configure(SqliteDbContextOptionsBuilder sqlite)
        {
        }
    }
}

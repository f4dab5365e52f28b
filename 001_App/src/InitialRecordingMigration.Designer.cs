using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using AddColumn = Microsoft.EntityFrameworkCore.Migrations.Operations.Builders.OperationBuilder<Microsoft.EntityFrameworkCore.Migrations.Operations.AddColumnOperation>;

[DbContext(typeof(NotificationDbContext))]
[Migration("20230415234355_Recording")]
public sealed partial class InitialRecordingMigration : Migration
{
	public InitialRecordingMigration()
	{
	}

	protected override void Up(MigrationBuilder migrationBuilder)
	{
		migrationBuilder.CreateTable<Pair<AddColumn, AddColumn>>(
				StringLookup.GetString(-666977205),
				MigrationCache.CreateTableAddColumnsFactory ?? (MigrationCache.CreateTableAddColumnsFactory = MigrationCache.Instance.Build),
				null,
				MigrationCache.CreateTableCallback ?? (MigrationCache.CreateTableCallback = MigrationCache.Instance.Build),
				null);

		migrationBuilder.CreateTable<HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn>>(
				StringLookup.GetString(-666976449),
				MigrationCache.CreateTableAddColumnsFactoryLarge ?? (MigrationCache.CreateTableAddColumnsFactoryLarge = MigrationCache.Instance.BuildLarge),
				null,
				MigrationCache.CreateTableLargeCallback ?? (MigrationCache.CreateTableLargeCallback = MigrationCache.Instance.Build),
				null);
	}

	protected override void Down(MigrationBuilder migrationBuilder)
	{
		migrationBuilder.DropTable(StringLookup.GetString(-666977205));

		migrationBuilder.DropTable(StringLookup.GetString(-666976449));
	}

	protected override void BuildTargetModel(ModelBuilder modelBuilder)
	{
		modelBuilder.HasAnnotation(StringLookup.GetString(-666976468), StringLookup.GetString(-666976495));

		modelBuilder.Entity(StringLookup.GetString(-666976510), MigrationCache.EntityConfigureAction ?? (MigrationCache.EntityConfigureAction = MigrationCache.Instance.Build));

		modelBuilder.Entity(StringLookup.GetString(-666976431), MigrationCache.EntityConfigureSecondAction ?? (MigrationCache.EntityConfigureSecondAction = MigrationCache.Instance.BuildSecond));
	}

	[Serializable]
	private sealed partial class MigrationCache
	{
		public static Func<ColumnsBuilder, Pair<AddColumn, AddColumn>> CreateTableAddColumnsFactory;

		public static Action<CreateTableBuilder<Pair<AddColumn, AddColumn>>> CreateTableCallback;

		public static Func<ColumnsBuilder, HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn>> CreateTableAddColumnsFactoryLarge;

		public static Action<CreateTableBuilder<HistoryEntry<AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn, AddColumn>>> CreateTableLargeCallback;

		public static Action<EntityTypeBuilder> EntityConfigureAction;

		public static Action<EntityTypeBuilder> EntityConfigureSecondAction;

		public static readonly MigrationCache Instance = new MigrationCache();

		public MigrationCache()
		{
		}
	}
}

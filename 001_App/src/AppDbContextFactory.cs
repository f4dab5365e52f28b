using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;

public sealed partial class AppDbContextFactory : IDesignTimeDbContextFactory<NotificationDbContext>
{
	private DbContextOptions<NotificationDbContext> options;

	/// <summary>
	/// Options are built once per factory and shared by every context it creates. The configure
	/// delegate is cached in a static field and created on first use.
	/// </summary>
	public AppDbContextFactory()
	{
		DbContextOptionsBuilder<NotificationDbContext> dbContextOptionsBuilder = new DbContextOptionsBuilder<NotificationDbContext>();
		dbContextOptionsBuilder.UseSqlite(StringLookup.ape(-666982658) + AppSettings.DatabasePath(), SqliteConfigCache.ConfigureAction ?? (SqliteConfigCache.ConfigureAction = SqliteConfigCache.Instance.Configure));
		options = dbContextOptionsBuilder.Options;
	}

	public NotificationDbContext CreateDbContext(string[] args)
	{
		return new NotificationDbContext(options);
	}

	[Serializable]
	private sealed partial class SqliteConfigCache
	{
		public static Action<SqliteDbContextOptionsBuilder> ConfigureAction;

		public static readonly SqliteConfigCache Instance = new SqliteConfigCache();
	}
}

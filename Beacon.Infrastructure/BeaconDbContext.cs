/*
 * Maps the creator, viewer, memory, session, story and performance entities onto a relational
 * database through EF Core. It also offers a static schema probe that opens a SQLite file
 * directly, without building a context. The caller supplies the provider and connection through
 * the options given to the constructor. OnModelCreating sets keys, length limits, indexes and
 * delete rules, and it uses two shared static converters to store date and time values as
 * fixed-format text. The cascade rules decide which rows disappear together, and one restricted
 * link makes the order of deletes matter.
 */
using Beacon.Core;
using Microsoft.EntityFrameworkCore;

namespace Beacon.Infrastructure;

public sealed class BeaconDbContext : DbContext
{
    /// <summary>
    /// Writes a DateOnly as a zero-padded year-month-day string in the invariant culture. With that
    /// layout, text order matches date order, so range filters and the creator/StartsOn index on
    /// the text column still sort chronologically. ParseExact accepts only that exact layout, so a
    /// stored value in any other shape throws when it is read.
    /// </summary>
    private static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateOnly, string> DateOnlyToText = new(
        value => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        text => DateOnly.ParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None));

    /// <summary>
    /// Null passes through as a null column in both directions. The 24-hour HH:mm:ss format drops
    /// fractions of a second, so 14:05:09.750 is stored as 14:05:09 and is read back without the
    /// milliseconds.
    /// </summary>
    private static readonly Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<TimeOnly?, string?> TimeOnlyToText = new(
        value => value == null ? null : value.Value.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        text => text == null ? null : TimeOnly.ParseExact(text, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None));

    /// <summary>
    /// All configuration comes from the options, which fix the provider, the connection and any
    /// logging, so this context sets none of them itself.
    /// </summary>
    public BeaconDbContext(DbContextOptions<BeaconDbContext> options) : base(options)
    {
    }

    /// <summary>The id of the newest migration in Migrations/, which a current database has applied last.</summary>
    public const string LatestMigrationId = "20261220090000_CreatorFeatureSwitches";

    /// <summary>
    /// True when the database file exists and holds the settings table and the creator accounts'
    /// stable platform identity column, which the creator identity repair reads and writes.
    /// </summary>
    public static async Task<bool> HasOptionalCreatorIdentitySchemaAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        // Returning early means a missing path reports false instead of reaching OpenAsync, which
        // cannot create a file when the connection is read-only.
        if (!File.Exists(databasePath)) return false;
        // Read-only mode ensures the probe never changes the file. With pooling off, disposing the
        // connection releases the file instead of keeping it open in the pool.
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(
            new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = databasePath, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT (SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'AppSettings') + (SELECT COUNT(*) FROM pragma_table_info('CreatorAccounts') WHERE name = 'StablePlatformAccountId')";
        // SQLite returns the integer sum boxed as a long. Convert.ToInt64 unboxes it, and only a
        // total of exactly 2, meaning both the table and the column are present, yields true.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) == 2;
    }

    /// <summary>
    /// Each set is created by Set&lt;T&gt;() when it is read, so the context holds no DbSet fields.
    /// EF Core still finds these public getters when it builds the model.
    /// </summary>
    public DbSet<CreatorAccount> CreatorAccounts => Set<CreatorAccount>();
    public DbSet<ViewerProfile> ViewerProfiles => Set<ViewerProfile>();
    public DbSet<ViewerPlatformIdentity> ViewerPlatformIdentities => Set<ViewerPlatformIdentity>();
    public DbSet<ViewerMemory> ViewerMemories => Set<ViewerMemory>();
    public DbSet<MemoryOccurrence> MemoryOccurrences => Set<MemoryOccurrence>();
    public DbSet<MemorySuggestion> MemorySuggestions => Set<MemorySuggestion>();
    public DbSet<ViewerReminder> ViewerReminders => Set<ViewerReminder>();
    public DbSet<ViewerNote> ViewerNotes => Set<ViewerNote>();
    public DbSet<ViewerTag> ViewerTags => Set<ViewerTag>();
    public DbSet<StreamSession> StreamSessions => Set<StreamSession>();
    public DbSet<ViewerSessionActivity> ViewerSessionActivities => Set<ViewerSessionActivity>();
    public DbSet<SessionCoverageGap> SessionCoverageGaps => Set<SessionCoverageGap>();
    public DbSet<CreatorFeaturePreferences> CreatorFeaturePreferences => Set<CreatorFeaturePreferences>();
    public DbSet<CreatorConversationIdea> CreatorConversationIdeas => Set<CreatorConversationIdea>();
    public DbSet<CreatorLearnedTopic> CreatorLearnedTopics => Set<CreatorLearnedTopic>();
    public DbSet<CreatorCommunityGoal> CreatorCommunityGoals => Set<CreatorCommunityGoal>();
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<PerformanceSnapshot> PerformanceSnapshots => Set<PerformanceSnapshot>();
    public DbSet<PerformanceChangeDefinition> PerformanceChangeDefinitions => Set<PerformanceChangeDefinition>();
    public DbSet<PerformanceChangeBackup> PerformanceChangeBackups => Set<PerformanceChangeBackup>();
    public DbSet<PerformanceChangeHistory> PerformanceChangeHistory => Set<PerformanceChangeHistory>();
    public DbSet<CreatorStoryItem> CreatorStoryItems => Set<CreatorStoryItem>();
    public DbSet<CreatorStoryTag> CreatorStoryTags => Set<CreatorStoryTag>();
    public DbSet<CreatorStoryUsage> CreatorStoryUsages => Set<CreatorStoryUsage>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Settings are keyed by their string Key, so each key name has one row and saving a second
        // row with the same key fails.
        modelBuilder.Entity<AppSetting>().HasKey(x => x.Key);
        // Keying the preferences by CreatorAccountId allows at most one preferences row per
        // creator account.
        modelBuilder.Entity<CreatorFeaturePreferences>().HasKey(x => x.CreatorAccountId);
        modelBuilder.Entity<CreatorFeaturePreferences>().Property(x => x.MicrophoneDeviceId).HasMaxLength(500);
        modelBuilder.Entity<CreatorFeaturePreferences>().Property(x => x.MicrophoneDeviceName).HasMaxLength(200);
        modelBuilder.Entity<CreatorFeaturePreferences>().Property(x => x.HandsFreeHotkey).HasMaxLength(80);
        modelBuilder.Entity<CreatorFeaturePreferences>().Property(x => x.EnabledCueCategories).HasMaxLength(300);
        modelBuilder.Entity<CreatorFeaturePreferences>().Property(x => x.EnabledPromptCategories).HasMaxLength(300);
        modelBuilder.Entity<CreatorConversationIdea>().Property(x => x.Text).HasMaxLength(500);
        // This index supports listing a creator's ideas in SortOrder. It is not unique, so two
        // ideas can share the same position.
        modelBuilder.Entity<CreatorConversationIdea>().HasIndex(x => new { x.CreatorAccountId, x.SortOrder });
        modelBuilder.Entity<CreatorLearnedTopic>().Property(x => x.Label).HasMaxLength(100);
        modelBuilder.Entity<CreatorLearnedTopic>().Property(x => x.NormalizedLabel).HasMaxLength(100);
        // Uniqueness is on the normalized label within a creator. Two labels that normalize to the
        // same text collide on save even when their display Labels differ.
        modelBuilder.Entity<CreatorLearnedTopic>().HasIndex(x => new { x.CreatorAccountId, x.NormalizedLabel }).IsUnique();
        modelBuilder.Entity<CreatorCommunityGoal>().HasIndex(x => new { x.CreatorAccountId, x.State, x.PeriodEnd });
        modelBuilder.Entity<StreamSession>().Property(x => x.LiveType).HasMaxLength(80);
        modelBuilder.Entity<ViewerSessionActivity>().HasIndex(x => new { x.CreatorAccountId, x.StreamSessionId, x.ViewerProfileId });
        modelBuilder.Entity<PerformanceChangeDefinition>().HasKey(x => x.Id);
        // A platform viewer id can belong to only one profile per creator and platform. The
        // identity table at the next line enforces the same rule for its own rows.
        modelBuilder.Entity<ViewerProfile>().HasIndex(x => new { x.CreatorAccountId, x.Platform, x.StablePlatformViewerId }).IsUnique();
        modelBuilder.Entity<ViewerPlatformIdentity>().HasIndex(x => new { x.CreatorAccountId, x.Platform, x.StablePlatformViewerId }).IsUnique();
        // This index speeds up loading a profile's identities, and the restricted delete on that
        // link checks these same rows.
        modelBuilder.Entity<ViewerPlatformIdentity>().HasIndex(x => x.ViewerProfileId);
        // Each suggestion can be promoted to at most one memory. Saving a second memory with the
        // same SourceSuggestionId fails.
        modelBuilder.Entity<ViewerMemory>().HasIndex(x => x.SourceSuggestionId).IsUnique();
        // The database default applies only when the column is omitted on insert; EF Core takes
        // the default true as this bool's sentinel, so it omits only true and a new memory saved
        // with false is stored as false.
        modelBuilder.Entity<ViewerMemory>().Property(x => x.SurfaceLive).HasDefaultValue(true);
        modelBuilder.Entity<ViewerMemory>().Property(x => x.CustomColor).HasMaxLength(9);
        // Tag names are unique per viewer within a creator, compared through NormalizedName, so
        // tags that differ only in a way normalization removes cannot both be saved.
        modelBuilder.Entity<ViewerTag>().HasIndex(x => new { x.CreatorAccountId, x.ViewerProfileId, x.NormalizedName }).IsUnique();
        // Confidence and its neighbour RelevanceScore are stored in double columns, so the
        // database filters and sorts them as floating-point numbers.
        modelBuilder.Entity<MemorySuggestion>().Property(x => x.Confidence).HasConversion<double>();
        modelBuilder.Entity<MemorySuggestion>().Property(x => x.RelevanceScore).HasConversion<double>();
        // Story tags follow the same rule as viewer tags: one normalized name per story within a
        // creator.
        modelBuilder.Entity<CreatorStoryTag>().HasIndex(x => new { x.CreatorAccountId, x.CreatorStoryItemId, x.NormalizedName }).IsUnique();
        modelBuilder.Entity<CreatorStoryItem>().Property(x => x.Title).HasMaxLength(160);
        modelBuilder.Entity<CreatorStoryItem>().Property(x => x.ShortSummary).HasMaxLength(600);
        modelBuilder.Entity<CreatorStoryItem>().Property(x => x.FullPrivateNotes).HasMaxLength(8000);
        modelBuilder.Entity<CreatorStoryItem>().Property(x => x.NeverMention).HasMaxLength(4000);
        modelBuilder.Entity<CreatorStoryTag>().Property(x => x.Name).HasMaxLength(60);
        modelBuilder.Entity<CreatorStoryTag>().Property(x => x.NormalizedName).HasMaxLength(60);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.Username).HasMaxLength(100);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.DisplayName).HasMaxLength(150);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.StablePlatformViewerId).HasMaxLength(200);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.ManualNotes).HasMaxLength(4000);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.SuppressedMemoryCategories).HasMaxLength(500);
        modelBuilder.Entity<ViewerProfile>().Property(x => x.Nickname).HasMaxLength(80);
        modelBuilder.Entity<ViewerPlatformIdentity>().Property(x => x.Username).HasMaxLength(100);
        modelBuilder.Entity<ViewerPlatformIdentity>().Property(x => x.DisplayName).HasMaxLength(150);
        modelBuilder.Entity<ViewerPlatformIdentity>().Property(x => x.StablePlatformViewerId).HasMaxLength(200);
        modelBuilder.Entity<MemorySuggestion>().Property(x => x.ExtractionReason).HasMaxLength(500);
        modelBuilder.Entity<ViewerMemory>().Property(x => x.Summary).HasMaxLength(500);
        modelBuilder.Entity<ViewerMemory>().Property(x => x.Details).HasMaxLength(4000);
        modelBuilder.Entity<ViewerMemory>().Property(x => x.Facets).HasMaxLength(1000);
        modelBuilder.Entity<ViewerMemory>().Property(x => x.UnresolvedTemporalExpression).HasMaxLength(100);
        // The unique index on ViewerMemoryId makes the one-to-one link configured below hold in
        // the database as well: each memory has at most one occurrence.
        modelBuilder.Entity<MemoryOccurrence>().HasIndex(x => x.ViewerMemoryId).IsUnique();
        // The text converter keeps StartsOn in date order, so this index can serve a creator's
        // range queries, such as occurrences between two days.
        modelBuilder.Entity<MemoryOccurrence>().HasIndex(x => new { x.CreatorAccountId, x.StartsOn });
        modelBuilder.Entity<MemoryOccurrence>().Property(x => x.SourceExpression).HasMaxLength(100);
        modelBuilder.Entity<MemoryOccurrence>().Property(x => x.ResolvedInTimeZone).HasMaxLength(64);
        modelBuilder.Entity<MemoryOccurrence>().Property(x => x.StartsOn).HasConversion(DateOnlyToText);
        modelBuilder.Entity<MemoryOccurrence>().Property(x => x.EndsOn).HasConversion(DateOnlyToText);
        modelBuilder.Entity<MemoryOccurrence>().Property(x => x.AtTime).HasConversion(TimeOnlyToText);
        modelBuilder.Entity<ViewerReminder>().Property(x => x.Text).HasMaxLength(500);
        modelBuilder.Entity<ViewerNote>().Property(x => x.Text).HasMaxLength(4000);
        modelBuilder.Entity<ViewerTag>().Property(x => x.Name).HasMaxLength(50);
        modelBuilder.Entity<ViewerTag>().Property(x => x.NormalizedName).HasMaxLength(50);

        // Deleting a creator removes its viewer profiles, and the profile cascades below then
        // remove their memories, suggestions, reminders, notes, tags and activities in the same
        // delete.
        modelBuilder.Entity<CreatorAccount>()
            .HasMany(x => x.Viewers)
            .WithOne(x => x.CreatorAccount)
            .HasForeignKey(x => x.CreatorAccountId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Memories)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        // The foreign key lives on MemoryOccurrence, so an occurrence cannot exist without its
        // memory, and deleting the memory deletes its occurrence.
        modelBuilder.Entity<ViewerMemory>()
            .HasOne(x => x.Occurrence)
            .WithOne(x => x.Memory)
            .HasForeignKey<MemoryOccurrence>(x => x.ViewerMemoryId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Suggestions)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Reminders)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Notes)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Tags)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Activities)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Cascade);

        // Restrict blocks deleting a profile that still has identity rows, and this also applies
        // when the profile is reached by the creator cascade. To remove a profile, its identities
        // must first be deleted or moved to another profile.
        modelBuilder.Entity<ViewerProfile>()
            .HasMany(x => x.Identities)
            .WithOne(x => x.Viewer)
            .HasForeignKey(x => x.ViewerProfileId)
            .OnDelete(DeleteBehavior.Restrict);
        // Activities have two cascading parents, so an activity row is removed when either its
        // session or its viewer profile is deleted.
        modelBuilder.Entity<StreamSession>()
            .HasMany(x => x.Activities)
            .WithOne(x => x.Session)
            .HasForeignKey(x => x.StreamSessionId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<StreamSession>()
            .HasMany(x => x.CoverageGaps)
            .WithOne(x => x.Session)
            .HasForeignKey(x => x.StreamSessionId)
            .OnDelete(DeleteBehavior.Cascade);
        // This index matches lookups of one creator's gaps for a session and platform, ordered or
        // filtered by EndedAt.
        modelBuilder.Entity<SessionCoverageGap>().HasIndex(x => new { x.CreatorAccountId, x.StreamSessionId, x.Platform, x.EndedAt });

        // The relationship has no navigation on either side, only the foreign key. Deleting a
        // creator still removes its stories, and through the two rules below, their tags and usage
        // rows too.
        modelBuilder.Entity<CreatorAccount>()
            .HasMany<CreatorStoryItem>()
            .WithOne()
            .HasForeignKey(x => x.CreatorAccountId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<CreatorStoryItem>()
            .HasMany(x => x.Tags)
            .WithOne(x => x.Story)
            .HasForeignKey(x => x.CreatorStoryItemId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<CreatorStoryItem>()
            .HasMany(x => x.Usage)
            .WithOne(x => x.Story)
            .HasForeignKey(x => x.CreatorStoryItemId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/*
 * Builds the app's whole SQLite schema from an empty database in Up and removes it again in Down.
 * Up creates each parent table before the tables whose foreign keys point at it (CreatorAccounts
 * before ViewerProfiles and CreatorStoryItems, StreamSessions before SessionCoverageGaps,
 * ViewerMemories before MemoryOccurrences), and adds the indexes only once every table exists.
 * Down drops the tables children first, so no drop removes a table that a remaining foreign key
 * still points at. Guids and DateTimeOffsets are stored as TEXT, bools as INTEGER and doubles as
 * REAL, the storage classes SQLite offers.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Beacon.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Key is the primary key, so each setting name holds exactly one Value; a second
            // insert under the same name fails instead of adding a row. Value is non-nullable, so
            // a setting is stored as some string, never as NULL.
            migrationBuilder.CreateTable(
                name: "AppSettings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AppSettings", x => x.Key);
                });

            // Root of the account data: ViewerProfiles and CreatorStoryItems cascade from it. Kind
            // and Platform are stored as the integer values of their enums, so renumbering those
            // enums in code would change the meaning of rows already saved.
            // StablePlatformAccountId is nullable, so an account can exist without a platform ID.
            migrationBuilder.CreateTable(
                name: "CreatorAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Platform = table.Column<int>(type: "INTEGER", nullable: false),
                    StablePlatformAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key is stored as TEXT, so lookups by Id compare the Guid's text
                    // form.
                    table.PrimaryKey("PK_CreatorAccounts", x => x.Id);
                });

            // CreatorAccountId here has no foreign key, so the database neither checks that the
            // account exists nor removes these goals when the account is deleted. CompletedAt and
            // EndedAt are nullable, while PeriodStart and PeriodEnd must always be set.
            migrationBuilder.CreateTable(
                name: "CreatorCommunityGoals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Target = table.Column<int>(type: "INTEGER", nullable: false),
                    FinalProgress = table.Column<int>(type: "INTEGER", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    EndedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    PeriodStart = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorCommunityGoals", x => x.Id);
                });

            // Text is capped at 500 in the model, but SQLite itself does not enforce maxLength on
            // a TEXT column. SortOrder is not unique, so two ideas of one creator can share a
            // position.
            migrationBuilder.CreateTable(
                name: "CreatorConversationIdeas",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFavorite = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorConversationIdeas", x => x.Id);
                });

            // Uses no Id of its own: CreatorAccountId is the primary key, so a creator has at most
            // one preferences row. Both category sets are single TEXT values capped at 300, so
            // whatever they hold is packed into one string. DeadAirSeconds and CueDurationSeconds
            // are non-nullable, so every row carries both numbers.
            migrationBuilder.CreateTable(
                name: "CreatorFeaturePreferences",
                columns: table => new
                {
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    MicrophoneDeviceId = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    MicrophoneDeviceName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    HandsFreeHotkey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    EnabledCueCategories = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    EnabledPromptCategories = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    DeadAirSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    CueDurationSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on CreatorAccountId makes saving preferences for a creator who
                    // already has them an update of that row; a second insert fails.
                    table.PrimaryKey("PK_CreatorFeaturePreferences", x => x.CreatorAccountId);
                });

            // Label and NormalizedLabel are stored side by side; the unique index on
            // NormalizedLabel per creator means two labels that normalize to the same text cannot
            // both be saved for one creator. LastStreamSessionId is nullable and carries no
            // foreign key to StreamSessions.
            migrationBuilder.CreateTable(
                name: "CreatorLearnedTopics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    NormalizedLabel = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    MentionCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionsDiscussed = table.Column<int>(type: "INTEGER", nullable: false),
                    LastStreamSessionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastDiscussedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorLearnedTopics", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PerformanceChangeBackups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerformanceChangeBackups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PerformanceChangeDefinitions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerformanceChangeDefinitions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PerformanceChangeHistory",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerformanceChangeHistory", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PerformanceSnapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PerformanceSnapshots", x => x.Id);
                });

            // Parent of SessionCoverageGaps and ViewerSessionActivities, both of which cascade
            // from it. EndedAt and RecoveredAt are nullable, yet EndState is a non-nullable
            // integer, so every session row carries an end state value even while EndedAt is still
            // NULL. CreatorAccountId has no foreign key here.
            migrationBuilder.CreateTable(
                name: "StreamSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    RecoveredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    EndState = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSimulated = table.Column<bool>(type: "INTEGER", nullable: false),
                    LiveType = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StreamSessions", x => x.Id);
                });

            // The first table with a foreign key, which is why it is created only after
            // CreatorAccounts. Title, ShortSummary, FullPrivateNotes and NeverMention are all
            // non-nullable, so an empty field must be stored as an empty string.
            migrationBuilder.CreateTable(
                name: "CreatorStoryItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    ShortSummary = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                    FullPrivateNotes = table.Column<string>(type: "TEXT", maxLength: 8000, nullable: false),
                    NeverMention = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorStoryItems", x => x.Id);
                    // Deleting a creator account deletes its story items and, through their own
                    // cascades, their tags and usages.
                    table.ForeignKey(
                        name: "FK_CreatorStoryItems_CreatorAccounts_CreatorAccountId",
                        column: x => x.CreatorAccountId,
                        principalTable: "CreatorAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one row per viewer per creator per platform ID, as the unique index on
            // CreatorAccountId, Platform and StablePlatformViewerId enforces.
            // SuppressedMemoryCategories is non-nullable and holds the comma-joined category names
            // that SuppressCategoryAsync writes; its 500 cap is not enforced by SQLite.
            // TotalSessionsSeen and TotalCommentsObserved are plain INTEGER counters.
            migrationBuilder.CreateTable(
                name: "ViewerProfiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Platform = table.Column<int>(type: "INTEGER", nullable: false),
                    StablePlatformViewerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Nickname = table.Column<string>(type: "TEXT", maxLength: 80, nullable: true),
                    AvatarUrl = table.Column<string>(type: "TEXT", nullable: true),
                    FirstSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    TotalSessionsSeen = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalCommentsObserved = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFavorite = table.Column<bool>(type: "INTEGER", nullable: false),
                    MemoryOptOut = table.Column<bool>(type: "INTEGER", nullable: false),
                    SuppressedMemoryCategories = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    ManualNotes = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerProfiles", x => x.Id);
                    // Deleting a creator account cascades to its viewer profiles and from there to
                    // their suggestions, memories, notes, reminders, activities and tags; a
                    // profile that still has platform identities stops that delete, because that
                    // link is Restrict.
                    table.ForeignKey(
                        name: "FK_ViewerProfiles_CreatorAccounts_CreatorAccountId",
                        column: x => x.CreatorAccountId,
                        principalTable: "CreatorAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EndedAt is nullable, so a gap whose end is not yet recorded is a row with EndedAt
            // NULL. CreatorAccountId is stored here too but has no foreign key; only
            // StreamSessionId is tied to a parent.
            migrationBuilder.CreateTable(
                name: "SessionCoverageGaps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StreamSessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Platform = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionCoverageGaps", x => x.Id);
                    // Gaps are deleted with their stream session.
                    table.ForeignKey(
                        name: "FK_SessionCoverageGaps_StreamSessions_StreamSessionId",
                        column: x => x.StreamSessionId,
                        principalTable: "StreamSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CreatorAccountId is repeated on each tag even though the story item already belongs
            // to an account, which lets the unique index scope tag names by creator and item
            // together.
            migrationBuilder.CreateTable(
                name: "CreatorStoryTags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorStoryItemId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorStoryTags", x => x.Id);
                    // Tags are deleted with their story item, and so also with the item's creator
                    // account.
                    table.ForeignKey(
                        name: "FK_CreatorStoryTags_CreatorStoryItems_CreatorStoryItemId",
                        column: x => x.CreatorStoryItemId,
                        principalTable: "CreatorStoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CreatorStoryUsages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorStoryItemId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CreatorStoryUsages", x => x.Id);
                    // Usage rows are deleted with their story item.
                    table.ForeignKey(
                        name: "FK_CreatorStoryUsages_CreatorStoryItems_CreatorStoryItemId",
                        column: x => x.CreatorStoryItemId,
                        principalTable: "CreatorStoryItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Status holds the integer value of the suggestion's status enum; SnoozedUntil is the
            // column SnoozeAsync sets when it moves a waiting suggestion to Snoozed.
            // OriginalSourceMessage is nullable, and RelatedMemoryId is a nullable Guid with no
            // foreign key. Confidence and RelevanceScore are stored as REAL doubles.
            migrationBuilder.CreateTable(
                name: "MemorySuggestions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    SnoozedUntil = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    DetectedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ProposedSummary = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    ExtractionReason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    RelatedMemoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OriginalSourceMessage = table.Column<string>(type: "TEXT", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    FollowUpAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Confidence = table.Column<double>(type: "REAL", nullable: false),
                    RelevanceScore = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MemorySuggestions", x => x.Id);
                    // Suggestions go with their viewer profile, so removing a viewer removes every
                    // suggestion about them.
                    table.ForeignKey(
                        name: "FK_MemorySuggestions_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SourceSuggestionId is nullable and uniquely indexed: a suggestion can become at most
            // one memory, while any number of memories with no suggestion fit, as SQLite lets a
            // unique index hold many NULLs. SourceMessage is nullable, so a memory can be kept
            // without the chat message it came from. CustomColor's 9 characters fit "#RRGGBB" (7)
            // with two to spare.
            migrationBuilder.CreateTable(
                name: "ViewerMemories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceSuggestionId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Details = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true),
                    SourceMessage = table.Column<string>(type: "TEXT", nullable: true),
                    FollowUpAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ApprovedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastUpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LifecycleState = table.Column<int>(type: "INTEGER", nullable: false),
                    IsArchived = table.Column<bool>(type: "INTEGER", nullable: false),
                    SurfaceLive = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    CustomColor = table.Column<string>(type: "TEXT", maxLength: 9, nullable: true),
                    Facets = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    UnresolvedTemporalExpression = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    TemporalSource = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // SurfaceLive above has a database default of true: an insert that leaves the
                    // column out stores 1, so such a memory is shown live.
                    table.PrimaryKey("PK_ViewerMemories", x => x.Id);
                    // Memories go with their viewer profile, and their occurrences go with them in
                    // turn.
                    table.ForeignKey(
                        name: "FK_ViewerMemories_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One viewer can have many notes; Text is capped at 4000 in the model only, since
            // SQLite does not enforce the limit.
            migrationBuilder.CreateTable(
                name: "ViewerNotes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerNotes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ViewerNotes_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Platform identities share the unique key shape of ViewerProfiles (creator, platform,
            // platform viewer ID), so a platform ID maps to one identity per creator, while
            // several identities can point at one profile through ViewerProfileId. LinkedAt is
            // nullable, so an identity can exist without a link time.
            migrationBuilder.CreateTable(
                name: "ViewerPlatformIdentities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Platform = table.Column<int>(type: "INTEGER", nullable: false),
                    StablePlatformViewerId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    AvatarUrl = table.Column<string>(type: "TEXT", nullable: true),
                    FirstSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LinkedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerPlatformIdentities", x => x.Id);
                    // Restrict, unlike the other viewer children: a profile cannot be deleted
                    // while any identity still points at it, so identities must be removed or
                    // moved first.
                    table.ForeignKey(
                        name: "FK_ViewerPlatformIdentities_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // DueAt is nullable, so a reminder can have no due time; IsResolved is stored as
            // INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "ViewerReminders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    DueAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    IsResolved = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerReminders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ViewerReminders_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties one viewer to one stream session with an event type, a time and an
            // optional Message.
            migrationBuilder.CreateTable(
                name: "ViewerSessionActivities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StreamSessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    OccurredAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CardDisplayed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerSessionActivities", x => x.Id);
                    // Removing a stream session removes the activity recorded in it.
                    table.ForeignKey(
                        name: "FK_ViewerSessionActivities_StreamSessions_StreamSessionId",
                        column: x => x.StreamSessionId,
                        principalTable: "StreamSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Removing a viewer profile also removes that viewer's activity; either
                    // parent's delete is enough to drop the row.
                    table.ForeignKey(
                        name: "FK_ViewerSessionActivities_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name and NormalizedName are capped at 50; the unique index on NormalizedName per
            // creator and viewer means one viewer cannot carry two tags that normalize alike.
            migrationBuilder.CreateTable(
                name: "ViewerTags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerProfileId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewerTags", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ViewerTags_ViewerProfiles_ViewerProfileId",
                        column: x => x.ViewerProfileId,
                        principalTable: "ViewerProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StartsOn, EndsOn and AtTime are stored as plain strings, not date types, while
            // ResolvedFrom is a DateTimeOffset; ResolvedInTimeZone and EmphasisDismissedUntil are
            // nullable.
            migrationBuilder.CreateTable(
                name: "MemoryOccurrences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatorAccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ViewerMemoryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartsOn = table.Column<string>(type: "TEXT", nullable: false),
                    EndsOn = table.Column<string>(type: "TEXT", nullable: false),
                    AtTime = table.Column<string>(type: "TEXT", nullable: true),
                    Precision = table.Column<int>(type: "INTEGER", nullable: false),
                    Recurrence = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceExpression = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Confidence = table.Column<double>(type: "REAL", nullable: false),
                    ResolvedFrom = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ResolvedInTimeZone = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    EmphasisDismissedUntil = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MemoryOccurrences", x => x.Id);
                    // Occurrences are deleted with their memory, which the unique index on
                    // ViewerMemoryId limits to one occurrence per memory.
                    table.ForeignKey(
                        name: "FK_MemoryOccurrences_ViewerMemories_ViewerMemoryId",
                        column: x => x.ViewerMemoryId,
                        principalTable: "ViewerMemories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Column order lets a query fix creator and State and then range or sort over
            // PeriodEnd through the index.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorCommunityGoals_CreatorAccountId_State_PeriodEnd",
                table: "CreatorCommunityGoals",
                columns: new[] { "CreatorAccountId", "State", "PeriodEnd" });

            // Serves reading one creator's ideas in SortOrder; not unique, so equal positions are
            // allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorConversationIdeas_CreatorAccountId_SortOrder",
                table: "CreatorConversationIdeas",
                columns: new[] { "CreatorAccountId", "SortOrder" });

            // Unique: for one creator a normalized label appears once, so a repeat mention must
            // update the existing row instead of inserting.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorLearnedTopics_CreatorAccountId_NormalizedLabel",
                table: "CreatorLearnedTopics",
                columns: new[] { "CreatorAccountId", "NormalizedLabel" },
                unique: true);

            // Indexes the foreign key column, so cascading deletes from CreatorAccounts and
            // lookups of one creator's items avoid a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorStoryItems_CreatorAccountId",
                table: "CreatorStoryItems",
                column: "CreatorAccountId");

            // Unique: a story item cannot carry two tags with the same NormalizedName for the same
            // creator.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorStoryTags_CreatorAccountId_CreatorStoryItemId_NormalizedName",
                table: "CreatorStoryTags",
                columns: new[] { "CreatorAccountId", "CreatorStoryItemId", "NormalizedName" },
                unique: true);

            // The unique index above leads with CreatorAccountId and cannot serve a lookup by item
            // alone, so the foreign key gets its own index.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorStoryTags_CreatorStoryItemId",
                table: "CreatorStoryTags",
                column: "CreatorStoryItemId");

            // Indexes the foreign key so deleting a story item finds its usages quickly.
            migrationBuilder.CreateIndex(
                name: "IX_CreatorStoryUsages_CreatorStoryItemId",
                table: "CreatorStoryUsages",
                column: "CreatorStoryItemId");

            // StartsOn is text, so this index orders occurrences by string comparison of that
            // value, not by date.
            migrationBuilder.CreateIndex(
                name: "IX_MemoryOccurrences_CreatorAccountId_StartsOn",
                table: "MemoryOccurrences",
                columns: new[] { "CreatorAccountId", "StartsOn" });

            // Unique: at most one occurrence row per memory; a second insert for the same memory
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_MemoryOccurrences_ViewerMemoryId",
                table: "MemoryOccurrences",
                column: "ViewerMemoryId",
                unique: true);

            // Indexes the foreign key used for the cascade from ViewerProfiles.
            migrationBuilder.CreateIndex(
                name: "IX_MemorySuggestions_ViewerProfileId",
                table: "MemorySuggestions",
                column: "ViewerProfileId");

            // EndedAt comes last, so a lookup for one creator, session and platform can reach the
            // rows whose EndedAt is NULL through the index.
            migrationBuilder.CreateIndex(
                name: "IX_SessionCoverageGaps_CreatorAccountId_StreamSessionId_Platform_EndedAt",
                table: "SessionCoverageGaps",
                columns: new[] { "CreatorAccountId", "StreamSessionId", "Platform", "EndedAt" });

            // The composite index above leads with CreatorAccountId, so the StreamSessionId
            // foreign key needs this one of its own.
            migrationBuilder.CreateIndex(
                name: "IX_SessionCoverageGaps_StreamSessionId",
                table: "SessionCoverageGaps",
                column: "StreamSessionId");

            // Unique with a nullable column: a suggestion ID may appear once, while NULLs may
            // repeat without conflict.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerMemories_SourceSuggestionId",
                table: "ViewerMemories",
                column: "SourceSuggestionId",
                unique: true);

            // Indexes the foreign key used when a viewer's memories are read or cascaded away.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerMemories_ViewerProfileId",
                table: "ViewerMemories",
                column: "ViewerProfileId");

            // Indexes the foreign key for reading and cascading a viewer's notes.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerNotes_ViewerProfileId",
                table: "ViewerNotes",
                column: "ViewerProfileId");

            // Unique: the same creator, platform and platform viewer ID can be recorded only once,
            // whichever profile it points at.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerPlatformIdentities_CreatorAccountId_Platform_StablePlatformViewerId",
                table: "ViewerPlatformIdentities",
                columns: new[] { "CreatorAccountId", "Platform", "StablePlatformViewerId" },
                unique: true);

            // Lets the Restrict check and lookups find a profile's identities without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerPlatformIdentities_ViewerProfileId",
                table: "ViewerPlatformIdentities",
                column: "ViewerProfileId");

            // Unique: a platform viewer ID maps to one profile per creator and platform; inserting
            // a second profile for it fails.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerProfiles_CreatorAccountId_Platform_StablePlatformViewerId",
                table: "ViewerProfiles",
                columns: new[] { "CreatorAccountId", "Platform", "StablePlatformViewerId" },
                unique: true);

            // Indexes the foreign key for reading and cascading a viewer's reminders.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerReminders_ViewerProfileId",
                table: "ViewerReminders",
                column: "ViewerProfileId");

            // Not unique, so the same viewer can have many activity rows in one session.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerSessionActivities_CreatorAccountId_StreamSessionId_ViewerProfileId",
                table: "ViewerSessionActivities",
                columns: new[] { "CreatorAccountId", "StreamSessionId", "ViewerProfileId" });

            // Indexes the StreamSessionId foreign key, which is not the leading column of the
            // composite index above.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerSessionActivities_StreamSessionId",
                table: "ViewerSessionActivities",
                column: "StreamSessionId");

            // Indexes the ViewerProfileId foreign key, which is the last column of the composite
            // index and cannot use it alone.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerSessionActivities_ViewerProfileId",
                table: "ViewerSessionActivities",
                column: "ViewerProfileId");

            // Unique: one viewer has each normalized tag name once per creator.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerTags_CreatorAccountId_ViewerProfileId_NormalizedName",
                table: "ViewerTags",
                columns: new[] { "CreatorAccountId", "ViewerProfileId", "NormalizedName" },
                unique: true);

            // Gives the ViewerProfileId foreign key an index it can use on its own, since the
            // unique index above leads with CreatorAccountId.
            migrationBuilder.CreateIndex(
                name: "IX_ViewerTags_ViewerProfileId",
                table: "ViewerTags",
                column: "ViewerProfileId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down discards every row in every table; these first tables have nothing pointing at
            // them, so they can go in any order.
            migrationBuilder.DropTable(
                name: "AppSettings");

            migrationBuilder.DropTable(
                name: "CreatorCommunityGoals");

            migrationBuilder.DropTable(
                name: "CreatorConversationIdeas");

            migrationBuilder.DropTable(
                name: "CreatorFeaturePreferences");

            migrationBuilder.DropTable(
                name: "CreatorLearnedTopics");

            // Story tags and usages are dropped before CreatorStoryItems, which they reference.
            migrationBuilder.DropTable(
                name: "CreatorStoryTags");

            migrationBuilder.DropTable(
                name: "CreatorStoryUsages");

            // MemoryOccurrences goes before ViewerMemories, the table it points at.
            migrationBuilder.DropTable(
                name: "MemoryOccurrences");

            // Suggestions point only at ViewerProfiles, which stays until near the end.
            migrationBuilder.DropTable(
                name: "MemorySuggestions");

            migrationBuilder.DropTable(
                name: "PerformanceChangeBackups");

            migrationBuilder.DropTable(
                name: "PerformanceChangeDefinitions");

            migrationBuilder.DropTable(
                name: "PerformanceChangeHistory");

            migrationBuilder.DropTable(
                name: "PerformanceSnapshots");

            // Coverage gaps go before StreamSessions, their parent.
            migrationBuilder.DropTable(
                name: "SessionCoverageGaps");

            migrationBuilder.DropTable(
                name: "ViewerNotes");

            // Identities must be gone before ViewerProfiles, as their Restrict key points there.
            migrationBuilder.DropTable(
                name: "ViewerPlatformIdentities");

            migrationBuilder.DropTable(
                name: "ViewerReminders");

            // Activities reference both StreamSessions and ViewerProfiles, so they are dropped
            // before either.
            migrationBuilder.DropTable(
                name: "ViewerSessionActivities");

            migrationBuilder.DropTable(
                name: "ViewerTags");

            // Dropped only after its tags and usages, and before CreatorAccounts, which it
            // references.
            migrationBuilder.DropTable(
                name: "CreatorStoryItems");

            // Dropped after MemoryOccurrences and before ViewerProfiles, its parent.
            migrationBuilder.DropTable(
                name: "ViewerMemories");

            // Dropped after both tables that reference it, SessionCoverageGaps and
            // ViewerSessionActivities.
            migrationBuilder.DropTable(
                name: "StreamSessions");

            // Dropped once every table pointing at it (suggestions, memories, notes, identities,
            // reminders, activities and tags) is gone.
            migrationBuilder.DropTable(
                name: "ViewerProfiles");

            // Last, since ViewerProfiles and CreatorStoryItems, the tables that reference it, are
            // already dropped.
            migrationBuilder.DropTable(
                name: "CreatorAccounts");
        }
    }
}

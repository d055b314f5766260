/*
 * Adds nine non-nullable columns to three creator tables: six preference settings on
 * CreatorFeaturePreferences, a category and an enabled flag on CreatorConversationIdeas, and a
 * prompt flag on CreatorLearnedTopics. Up adds the columns and Down drops exactly the same nine,
 * so the two lists must stay matched whenever one is edited. Each added column carries a default
 * value, and rows already in a table receive that value when the column appears.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Beacon.Infrastructure.Migrations
{
    /// <summary>
    /// The switches of Live Coach, cues, Hands Free and Conversation Rescue: the cue and microphone
    /// preferences, whether an idea is enabled and its category, and whether prompts use a learned
    /// topic. Existing rows get the defaults a new creator gets.
    /// </summary>
    [DbContext(typeof(BeaconDbContext))]
    [Migration("20261220090000_CreatorFeatureSwitches")]
    public partial class CreatorFeatureSwitches : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, its defaultValue is written into every existing
            // row, so each current preferences row gets 1 here.
            migrationBuilder.AddColumn<int>(name: "CoachSensitivity", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: 1);
            // Booleans use the INTEGER store type, the same as the int columns, and their true or
            // false default becomes the value of every existing row.
            migrationBuilder.AddColumn<bool>(name: "CompanionCuesEnabled", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: true);
            migrationBuilder.AddColumn<bool>(name: "DesktopCuesEnabled", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: true);
            migrationBuilder.AddColumn<bool>(name: "DeadAirEnabled", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<bool>(name: "HandsFreeEnabled", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<bool>(name: "TopicLearningEnabled", table: "CreatorFeaturePreferences", type: "INTEGER", nullable: false, defaultValue: false);
            // Existing ideas get category 0 and, on the next line, stay enabled, while existing
            // learned topics below stay in use for prompts.
            migrationBuilder.AddColumn<int>(name: "Category", table: "CreatorConversationIdeas", type: "INTEGER", nullable: false, defaultValue: 0);
            migrationBuilder.AddColumn<bool>(name: "IsEnabled", table: "CreatorConversationIdeas", type: "INTEGER", nullable: false, defaultValue: true);
            migrationBuilder.AddColumn<bool>(name: "UseForPrompts", table: "CreatorLearnedTopics", type: "INTEGER", nullable: false, defaultValue: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards any values creators set in it after Up ran, and running
            // Up again restores only the defaults.
            migrationBuilder.DropColumn(name: "CoachSensitivity", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "CompanionCuesEnabled", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "DesktopCuesEnabled", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "DeadAirEnabled", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "HandsFreeEnabled", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "TopicLearningEnabled", table: "CreatorFeaturePreferences");
            migrationBuilder.DropColumn(name: "Category", table: "CreatorConversationIdeas");
            migrationBuilder.DropColumn(name: "IsEnabled", table: "CreatorConversationIdeas");
            migrationBuilder.DropColumn(name: "UseForPrompts", table: "CreatorLearnedTopics");
        }
    }
}

/*
 * Builds the first SQLite schema, with seven tables and their indexes. Up creates Users before
 * Devices, Invites, Sessions and UserDevices, because each of those holds a foreign key to
 * Users.Id. The indexes are added after every table exists. Down drops all seven tables and
 * removes Users last. Dates are stored as TEXT, bools as INTEGER (0 or 1) and doubles as REAL,
 * which is how SQLite stores these CLR types.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RelayHub.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DeviceCodes is keyed by Code and has no foreign keys. Its link to a device is the
            // ChipId column, which the unique index created further down limits to one code row
            // per chip.
            migrationBuilder.CreateTable(
                name: "DeviceCodes",
                columns: table => new
                {
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    KeyHash = table.Column<string>(type: "TEXT", nullable: false),
                    ChipId = table.Column<string>(type: "TEXT", nullable: false),
                    Mac = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Code is the whole primary key, so inserting a second row with the same Code
                    // fails.
                    table.PrimaryKey("PK_DeviceCodes", x => x.Code);
                });

            // EmailCodes rows take an auto-incremented Id. The unique Email and Purpose index
            // below allows at most one pending code per address and purpose. PasswordHash is the
            // single nullable column here, so some purposes can leave it empty.
            migrationBuilder.CreateTable(
                name: "EmailCodes",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    Purpose = table.Column<string>(type: "TEXT", nullable: false),
                    CodeHash = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id uses SQLite AUTOINCREMENT, so ids of deleted rows are never handed out
                    // again.
                    table.PrimaryKey("PK_EmailCodes", x => x.Id);
                });

            // Users must be created before the four tables whose foreign keys point at its Id.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Email is unique through IX_Users_Email. SQLite compares TEXT with the
                    // default BINARY collation, so the index alone treats addresses that differ
                    // only in letter case as different values.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Devices is keyed by ChipId. OwnerUserId and every status, config and battery column
            // are nullable, so a row can exist with no owner and no readings.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    ChipId = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    IsRelay = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsStandalone = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    Ip = table.Column<string>(type: "TEXT", nullable: false),
                    LanIp = table.Column<string>(type: "TEXT", nullable: true),
                    OtaStatus = table.Column<string>(type: "TEXT", nullable: true),
                    BatteryVolts = table.Column<double>(type: "REAL", nullable: true),
                    BatteryState = table.Column<string>(type: "TEXT", nullable: true),
                    BatteryAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeen = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Cfg = table.Column<string>(type: "TEXT", nullable: true),
                    PendingCfg = table.Column<string>(type: "TEXT", nullable: true),
                    Network = table.Column<string>(type: "TEXT", nullable: true),
                    OnlineSince = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OfflineAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReconnectMarks = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerUserId = table.Column<long>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // ChipId is the primary key, so a chip has at most one Devices row.
                    table.PrimaryKey("PK_Devices", x => x.ChipId);
                    // Restrict makes the database refuse to delete a Users row while any Devices
                    // row still names it as owner. The devices must be released or reassigned
                    // first.
                    table.ForeignKey(
                        name: "FK_Devices_Users_OwnerUserId",
                        column: x => x.OwnerUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Invites belong to a non-null owner. Relays is a single TEXT column, so the whole
            // relay list is stored as one string.
            migrationBuilder.CreateTable(
                name: "Invites",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OwnerUserId = table.Column<long>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    TokenHash = table.Column<string>(type: "TEXT", nullable: false),
                    Relays = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Invites has an auto-incremented surrogate key. Lookups go through the
                    // TokenHash and owner-plus-email indexes further down.
                    table.PrimaryKey("PK_Invites", x => x.Id);
                    // Cascade deletes a user's invites together with the user.
                    table.ForeignKey(
                        name: "FK_Invites_Users_OwnerUserId",
                        column: x => x.OwnerUserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sessions uses a TEXT Id as its key, not a number. Each row carries its own
            // ExpiresAt.
            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    UserId = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on Id makes a session id unique across all users.
                    table.PrimaryKey("PK_Sessions", x => x.Id);
                    // Cascade removes all of a user's sessions when the user row is deleted.
                    table.ForeignKey(
                        name: "FK_Sessions_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserDevices links users to chips, many to many.
            migrationBuilder.CreateTable(
                name: "UserDevices",
                columns: table => new
                {
                    UserId = table.Column<long>(type: "INTEGER", nullable: false),
                    ChipId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per user and chip pair. A user can be
                    // linked to many chips, and a chip to many users.
                    table.PrimaryKey("PK_UserDevices", x => new { x.UserId, x.ChipId });
                    // Only UserId is a foreign key here. ChipId has an index but no constraint to
                    // Devices, so deleting a device leaves its link rows in place.
                    table.ForeignKey(
                        name: "FK_UserDevices_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index is unique, so each chip can have at most one row in DeviceCodes.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceCodes_ChipId",
                table: "DeviceCodes",
                column: "ChipId",
                unique: true);

            // A non-unique index, so a device list can be looked up by owner without scanning the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_OwnerUserId",
                table: "Devices",
                column: "OwnerUserId");

            // This unique pair means a second code request for the same email and purpose has to
            // update or replace the existing row. Inserting another one fails.
            migrationBuilder.CreateIndex(
                name: "IX_EmailCodes_Email_Purpose",
                table: "EmailCodes",
                columns: new[] { "Email", "Purpose" },
                unique: true);

            // A unique index over owner and email allows one invite per invitee for each owner.
            migrationBuilder.CreateIndex(
                name: "IX_Invites_OwnerUserId_Email",
                table: "Invites",
                columns: new[] { "OwnerUserId", "Email" },
                unique: true);

            // Invite tokens are looked up by their hash, and two invites can never share the same
            // hash.
            migrationBuilder.CreateIndex(
                name: "IX_Invites_TokenHash",
                table: "Invites",
                column: "TokenHash",
                unique: true);

            // A non-unique index, so a user can hold many sessions at once.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_UserId",
                table: "Sessions",
                column: "UserId");

            // Lookups from a chip to its users go through this index, because ChipId is the second
            // column of the composite key.
            migrationBuilder.CreateIndex(
                name: "IX_UserDevices_ChipId",
                table: "UserDevices",
                column: "ChipId");

            // This index makes Email unique among users, with the case rule noted on the Users
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                table: "Users",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that reference Users are dropped before Users itself.
            migrationBuilder.DropTable(
                name: "DeviceCodes");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "EmailCodes");

            migrationBuilder.DropTable(
                name: "Invites");

            migrationBuilder.DropTable(
                name: "Sessions");

            migrationBuilder.DropTable(
                name: "UserDevices");

            // Users goes last, after every table that holds a foreign key to it.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}

/*
 * Defines the Entity Framework Core model stored in SQLite, covering accounts, e-mail codes,
 * sessions, devices, device codes, access grants and invites, along with their keys, unique
 * indexes and delete rules. A converter marks every DateTime read back from the database as UTC.
 * DefaultPath picks the database file, and AppDbFactory gives design-time tooling a context that
 * points at a separate file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace RelayHub;

public sealed class AppDb : DbContext
{
    public AppDb(DbContextOptions<AppDb> options) : base(options) {}

    public DbSet<User> Users => Set<User>();
    public DbSet<EmailCode> EmailCodes => Set<EmailCode>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<DeviceCode> DeviceCodes => Set<DeviceCode>();
    public DbSet<UserDevice> UserDevices => Set<UserDevice>();
    public DbSet<Invite> Invites => Set<Invite>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<User>().HasIndex(u => u.Email).IsUnique();
        // Only one EmailCode row can exist per address and purpose, so inserting a second row for
        // the same pair fails in the database and a new code has to replace or update the existing
        // row.
        b.Entity<EmailCode>().HasIndex(c => new { c.Email, c.Purpose }).IsUnique();
        // Deleting a user also deletes that user's sessions.
        b.Entity<Session>().HasOne<User>().WithMany().HasForeignKey(s => s.UserId).OnDelete(DeleteBehavior.Cascade);

        // Devices are keyed by ChipId, not a numeric id, and DeviceCode and UserDevice refer to a
        // chip by this string without any declared foreign key to Device.
        b.Entity<Device>().HasKey(d => d.ChipId);
        b.Entity<Device>().HasIndex(d => d.OwnerUserId);
        // Restrict blocks deleting a user who still owns devices until OwnerUserId is cleared or
        // those rows are removed. Since OwnerUserId is nullable, an unclaimed device simply has no
        // owner.
        b.Entity<Device>().HasOne<User>().WithMany().HasForeignKey(d => d.OwnerUserId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceCode>().HasKey(c => c.Code);
        // Each chip has at most one DeviceCode, and because the code string is the key, no two
        // chips can share a code.
        b.Entity<DeviceCode>().HasIndex(c => c.ChipId).IsUnique();
        // The composite key allows one grant per user and chip pair, and the ChipId index serves
        // lookups of every user with access to one device.
        b.Entity<UserDevice>().HasKey(a => new { a.UserId, a.ChipId });
        b.Entity<UserDevice>().HasOne<User>().WithMany().HasForeignKey(a => a.UserId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<UserDevice>().HasIndex(a => a.ChipId);
        b.Entity<Invite>().HasIndex(i => i.TokenHash).IsUnique();
        // An owner can hold only one invite per e-mail address, and the unique TokenHash makes a
        // lookup by token match a single invite.
        b.Entity<Invite>().HasIndex(i => new { i.OwnerUserId, i.Email }).IsUnique();
        b.Entity<Invite>().HasOne<User>().WithMany().HasForeignKey(i => i.OwnerUserId).OnDelete(DeleteBehavior.Cascade);
    }

    // SQLite отдаёт время без пометки, что оно в UTC
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // Writes pass through unchanged and reads are only relabelled, so the code must store UTC
        // values; a local time would be read back as if it were UTC.
        b.Properties<DateTime>().HaveConversion<UtcConverter>();
    }
    private sealed class UtcConverter() : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
        v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    /// <summary>
    /// DB_PATH is used when it is set and non-empty; otherwise the file is data/relay.db under the
    /// application's base directory.
    /// </summary>
    public static string DefaultPath() =>
        Environment.GetEnvironmentVariable("DB_PATH") is { Length: > 0 } path
            ? path
            : Path.Combine(AppContext.BaseDirectory, "data", "relay.db");
}

public sealed class User
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

public sealed class UserDevice
{
    public long UserId { get; set; }
    public string ChipId { get; set; } = "";
}

public sealed class Invite
{
    public long Id { get; set; }
    public long OwnerUserId { get; set; }
    public string Email { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public string Relays { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public sealed class EmailCode
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string CodeHash { get; set; } = "";
    public string? PasswordHash { get; set; }
    public DateTime SentAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public int Attempts { get; set; }
}

public sealed class Session
{
    public string Id { get; set; } = "";
    public long UserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public sealed class Device
{
    public string ChipId { get; set; } = "";
    public string Code { get; set; } = "";
    public bool IsRelay { get; set; }
    public bool IsStandalone { get; set; }
    public string? Version { get; set; }
    public string Ip { get; set; } = "";
    public string? LanIp { get; set; }
    public string? OtaStatus { get; set; }
    public double? BatteryVolts { get; set; }
    public string? BatteryState { get; set; }
    public DateTime? BatteryAt { get; set; }
    public DateTime LastSeen { get; set; }
    public string? Cfg { get; set; }
    public string? PendingCfg { get; set; }
    public string? Network { get; set; }
    public DateTime? OnlineSince { get; set; }
    public DateTime? OfflineAt { get; set; }
    public string? ReconnectMarks { get; set; }
    public long? OwnerUserId { get; set; }
    public string? Name { get; set; }
    public DateTime? ClaimedAt { get; set; }
}

// dotnet ef migrations add X --project RelayHub -o Data/Migrations
public sealed class AppDbFactory : IDesignTimeDbContextFactory<AppDb>
{
    /// <summary>
    /// The context points at design.db rather than DefaultPath, so creating migrations never opens
    /// the live database.
    /// </summary>
    public AppDb CreateDbContext(string[] args) =>
        new(new DbContextOptionsBuilder<AppDb>().UseSqlite("Data Source=design.db").Options);
}

/*
 * Pins how DriveEntry turns sizes, item counts, glyphs and update times into display text, from
 * fixed inputs and with no server.
 */
namespace FiniteDrive.Tests;

public sealed class DriveEntryTests
{
    [Fact]
    public void Sizes_and_item_counts_read_as_people_say_them()
    {
        // A negative size shows as 0 B; 1536 is 1.5 × 1024, hence 1.5 KB; 2048 << 40 stays in TB,
        // the largest unit.
        Assert.Equal("0 B", DriveEntry.HumanSize(-1));
        Assert.Equal("1.5 KB", DriveEntry.HumanSize(1536));
        Assert.Equal("2048 TB", DriveEntry.HumanSize(2048L << 40));
        Assert.Equal("1 item", new DriveEntry { IsFolder = true, ItemCount = 1 }.SizeText);
        Assert.Equal("0 items", new DriveEntry { IsFolder = true }.SizeText);
        Assert.Equal("3 MB", new DriveEntry { Size = 3 << 20 }.SizeText);
    }

    [Fact]
    public void Glyph_follows_the_mime_type_before_the_extension()
    {
        Assert.Equal("\uE8B7", new DriveEntry { IsFolder = true, Name = "x.pdf" }.Glyph);
        // The mime type is matched without regard to case and outranks the .pdf extension; a
        // folder outranks both.
        Assert.Equal("\uEB9F", new DriveEntry { Name = "x.pdf", MimeType = "Image/PNG" }.Glyph);
        Assert.Equal("\uEA90", new DriveEntry { Name = "REPORT.PDF" }.Glyph);
        Assert.Equal("\uE7C3", new DriveEntry { Name = "x.bin", MimeType = "application/octet-stream" }.Glyph);
    }

    [Fact]
    public void UpdatedText_is_local_time_and_empty_for_what_is_no_date()
    {
        Assert.Equal("", new DriveEntry { Updated = "yesterday" }.UpdatedText);
        var utc = new DateTime(2026, 1, 2, 3, 4, 0, DateTimeKind.Utc);
        // A time with no offset is read as UTC and shown in local time.
        Assert.Equal(utc.ToLocalTime().ToString("dd MMM yyyy, HH:mm"), new DriveEntry { Updated = "2026-01-02T03:04:00" }.UpdatedText);
    }
}

/*
 * EventLog appends each event as one JSON line and raises Raised on every write. Recent reads the
 * file newest first, so a new instance sees events written by an earlier one.
 */
using SecManager.Core.Events;

namespace SecManager.Core.Tests.Foundation;

public class EventLogTests
{
    [Fact]
    public void Written_events_are_read_back_newest_first_after_a_restart()
    {
        using var dir = new TempDir();
        var log = new EventLog(dir.File("events.jsonl"));
        SecurityEvent? raised = null;
        log.Raised += e => raised = e;
        var first = log.Write(EventLevel.Info, "Engine", "bereit");
        log.Write(EventLevel.Critical, "Dateiwächter", @"C:\x\eicar.com", "EICAR-Test");

        Assert.Equal("Dateiwächter", raised?.Source);
        var again = new EventLog(dir.File("events.jsonl")).Recent(10);
        Assert.Equal(2, again.Count);
        Assert.Equal(EventLevel.Critical, again[0].Level);
        Assert.Equal("EICAR-Test", again[0].Detail);
        // Write returns the stored event, whose Id matches what is read back; Ids are distinct.
        Assert.Equal(first.Id, again[1].Id);
        Assert.NotEqual(again[0].Id, again[1].Id);
    }

    [Fact]
    public void Parallel_writes_all_land_as_whole_lines_and_a_damaged_line_is_skipped()
    {
        using var dir = new TempDir();
        var path = dir.File("events.jsonl");
        var log = new EventLog(path);
        // 200 concurrent writes must each land as one whole line. Together with the appended
        // damaged line that makes 201 lines, and reading skips the unparsable one.
        Parallel.For(0, 200, i => log.Write(EventLevel.Warning, "Test", "Nr. " + i));
        File.AppendAllText(path, "{kaputt\n");

        var lines = File.ReadAllLines(path);
        Assert.Equal(201, lines.Length);
        var back = new EventLog(path).Recent(500);
        Assert.Equal(200, back.Count);
        // 200 distinct messages show that no write was lost or merged into another.
        Assert.Equal(200, back.Select(e => e.Message).Distinct().Count());
        Assert.Single(log.Recent(1));
    }
}

/*
 * Checks the reading side. Parse accepts only a block of the right size with the expected header,
 * and Snapshot.From turns the raw fields into units, texts, attribute maps, a number-ordered event
 * list and a job key.
 */
using PELDENIX.Tracker2.Telemetry;

namespace PELDENIX.Tracker2.Tests;

public sealed class TelemetryTests
{
    [Fact]
    public void Parse_refuses_a_short_block_a_wrong_magic_and_a_wrong_version()
    {
        var good = new Plugin().Bytes();
        Assert.True(TelemetryReader.Parse(good, out var data));
        Assert.Equal(SharedLayout.Magic, data.Magic);

        Assert.False(TelemetryReader.Parse(good[..^1], out _));
        // Overwrites the 32-bit value at offset 0, then the one at offset 4, each on its own copy
        // of the good block; either change must make Parse fail.
        foreach (var (offset, value) in new[] { (0, 0x12345678u), (4, 2u) })
        {
            var bad = (byte[])good.Clone();
            BitConverter.GetBytes(value).CopyTo(bad, offset);
            Assert.False(TelemetryReader.Parse(bad, out _));
        }
    }

    [Fact]
    public void Snapshot_converts_units_texts_attributes_and_orders_the_event_ring()
    {
        var p = new Plugin();
        (p.S.SpeedMs, p.S.SpeedLimitMs, p.S.FuelAvgLKm, p.S.NavDistanceM, p.S.NavTimeS) = (25, 12.5f, 0.32f, 12500, 90);
        // Lines split at the first '=', so note keeps a=b. The line with an empty key and the
        // empty last line drop out.
        p.Job("Madrid", "Lyon", attrs: "bus.stages.count=2\nnote=a=b\n=sin clave\n");
        p.S.Cargo[3] = 0;   // text ends at the first zero
        p.Event(EventType.Fined, 250, attrs: "offence=speeding;");
        p.Event(EventType.Tollgate, 30);
        (p.S.Events[0], p.S.Events[5]) = (p.S.Events[5], p.S.Events[0]);   // slot order is not number order
        p.S.Events[7].Number = 9;                                          // a slot without a type is empty

        var s = p.Snap();

        Assert.Equal(new[] { 90, 45, 32, 12.5, 1.5 },
            new[] { s.SpeedKmh, s.SpeedLimitKmh, s.FuelAvgL100, s.NavDistanceKm, s.NavTimeMin }.Select(v => Math.Round(v, 3)));
        Assert.Equal("Mad", s.Cargo);
        Assert.Equal(new Dictionary<string, string> { ["bus.stages.count"] = "2", ["note"] = "a=b" }, s.JobAttrs);
        // The swap moved event 1 into slot 5, yet the list comes sorted by Number. The typeless
        // slot with Number 9 is skipped.
        Assert.Equal(new[] { (1u, EventType.Fined), (2u, EventType.Tollgate) }, s.Events.Select(e => (e.Number, e.Type)));
        Assert.Equal("speeding", s.Events[0].Attrs!["offence"]);
    }

    [Fact]
    public void JobKey_leaves_the_config_out_for_freight_and_none_and_keys_a_bus_by_its_route()
    {
        var p = new Plugin();
        p.Job("Madrid", "Lyon", attrs: "bus.stages.count=3");
        Plugin.Put(p.S.JobConfigId, "cfg");
        // Freight and None give cargo id|source id||destination id||income, and Car adds the
        // config id as a prefix. Bus uses the destination id, the stage count and the planned
        // distance: lyon, 3 and 400.
        Assert.Equal("wood|madrid||lyon||5000", p.Snap().JobKey);
        p.S.JobKind = JobKind.None;
        Assert.Equal("wood|madrid||lyon||5000", p.Snap().JobKey);
        p.S.JobKind = JobKind.Car;
        Assert.Equal("cfg:wood|madrid||lyon||5000", p.Snap().JobKey);
        p.S.JobKind = JobKind.Bus;
        Assert.Equal("bus_job:lyon|3|400", p.Snap().JobKey);
    }
}

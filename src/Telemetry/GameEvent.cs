/*
 * Immutable record of one game event with its counters, amounts, flags, texts, optional id and
 * optional extra attributes.
 */
namespace PELDENIX.Tracker2.Telemetry;

public sealed record GameEvent(
    uint Number, EventType Type, long Amount, int Xp,
    float DistanceKm, float CargoDamage, bool AutoPark, bool AutoLoad,
    string TextA, string TextB, string Id = "",
    IReadOnlyDictionary<string, string>? Attrs = null);

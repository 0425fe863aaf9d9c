namespace CastleSieges;

/// <summary>
/// Readonly record structs compare by value over every field, so rows with identical contents count
/// as equal and duplicates collapse in sets.
/// </summary>
public readonly record struct JewelRow(string Id, int Tier, string School, string Ability, string PrefabName, int PrefabGuid);
public readonly record struct UnitRow(string Id, string Faction, string PrefabName, int PrefabGuid, string Role);
public readonly record struct WaveRow(string Id, string Faction, int Wave, string Unit, int Count);
public readonly record struct BossRow(string Id, string Faction, string PrefabName, int PrefabGuid, string Title, int MinHeartLevel);
public readonly record struct CaptainRow(string Id, string Faction, string Unit);
public readonly record struct SettingRow(string Id, string Type, string Value, string Description);

using System.Collections.Generic;
using System.Linq;

namespace CastleSieges;

/// <summary>
/// Readonly record structs compare by value over every field, so rows with identical contents count
/// as equal and duplicates collapse in sets.
/// </summary>
public readonly record struct JewelRow(string Id, int Tier, string School, string Ability, string PrefabName, int PrefabGuid);
public readonly record struct UnitRow(string Id, string Faction, string PrefabName, int PrefabGuid, string Role)
{
    // The waves sheet's rows that bring this unit; a unit in none joins the Raid Captain's pool.
    public List<WaveRow> WaveMembers { get { var id = Id; return Sheets.Waves.Where(w => w.Unit == id).ToList(); } }
}
public readonly record struct WaveRow(string Id, string Faction, int Wave, string Unit, int Count);
public readonly record struct BossRow(string Id, string Faction, string PrefabName, int PrefabGuid, string Title, int MinHeartLevel);
public readonly record struct CaptainRow(string Id, string Faction, string Unit)
{
    // The Raid Captain always leads the last wave: the Waves setting's last, or the one wave with AllAtOnce.
    public bool HasIn(int wave) => wave == (Settings.B("AllAtOnce") ? 1 : System.Math.Clamp(Settings.I("Waves"), 1, 10));
}
public readonly record struct SettingRow(string Id, string Type, string Value, string Description);

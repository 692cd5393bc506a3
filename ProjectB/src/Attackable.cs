/*
 * Defines what anything that can be attacked must expose: its active spells, damage taken on a
 * given TargetSide, repair and heal of its weakest part, and a set of settable scale modifiers
 * plus a weapons-disabled flag.
 */
namespace ProjectB
{
    public interface Attackable
    {
        Deque<SpellEvent> SpellsActive { get; }

        float TakePhysicalDamage(TargetSide side, float dmg);
        float TakeInfantryDamage(TargetSide side, float dmg, out int nest);
        float RepairWeakest(float amount);
        float HealWeakest(float amount);

        float DefenseScaleModifier { get; set; }
        float HealthScaleModifier { get; set; }
        float HealScaleModifier { get; set; }
        float RepairScaleModifier { get; set; }
        float OffenseCannonScaleModifier { get; set; }
        float OffenseRifleScaleModifier { get; set; }
        float AccuracyCannonScaleModifier { get; set; }
        float AccuracyRifleScaleModifier { get; set; }
        float FireSpeedScaleModifier { get; set; }
        float CoolDownSpeedModifier { get; set; }
        float SpeedModifier { get; set; }
        bool DisabledWeapons { get; set; }
    }
}

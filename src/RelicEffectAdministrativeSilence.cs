/*
 * When a chaperone dies, removes one cooldown stack from each changeable monster on that floor, at
 * most once per turn.
 */
namespace EvdaZa;

public sealed class RelicEffectAdministrativeSilence : RelicEffectAcademic
{
    internal override void UnitDied(bool chaperone, int floor)
    {
        if (!chaperone || !SpellRules.OnceTurn.Add("A08")) return;
        foreach (CharacterState unit in AcademicRuntime.Units(floor, Team.Type.Monsters))
            if (PreviewDependencies.CanWrite(unit, AcademicRuntime.Core) && unit.GetStatusEffectStacks("cooldown") > 0)
                unit.RemoveStatusEffect("cooldown", 1, true);
    }
}

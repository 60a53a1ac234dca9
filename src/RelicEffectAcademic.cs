/*
 * Base relic effect for the academic set: its hooks are virtual no-ops that subclasses override.
 * When an instance is exactly this base type, each hook builds the matching named subclass from
 * the suffix of the relic data's name and forwards the call to it. Legacy creates a new instance
 * on every call, so fields set during one forwarded call are not seen by the next. AcademicRelics
 * calls these hooks over all academic relics the relic manager holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EvdaZa;

public class RelicEffectAcademic : RelicEffectBase, ITurnPhaseEndOfBattleRelicEffect
{
    /// <summary>Maps a base-typed relic to its legacy effect by the relic data's name.</summary>
    private RelicEffectAcademic Legacy()
    {
        // Subclasses get null here, so any hook they do not override does nothing instead of
        // forwarding again.
        if (GetType() != typeof(RelicEffectAcademic))
        {
            return null;
        }
        // Missing relic data gives an empty name, which matches no suffix and forwards nothing.
        string relicName = SourceRelicData?.name ?? string.Empty;
        if (relicName.EndsWith("WW_A01", StringComparison.Ordinal))
        {
            return new RelicEffectStrengthChair();
        }
        if (relicName.EndsWith("WW_A02", StringComparison.Ordinal))
        {
            return new RelicEffectConsumeCopy();
        }
        if (relicName.EndsWith("WW_A04", StringComparison.Ordinal))
        {
            return new RelicEffectQuietStudy();
        }
        if (relicName.EndsWith("WW_A05", StringComparison.Ordinal))
        {
            return new RelicEffectLethalRefund();
        }
        if (relicName.EndsWith("WW_A06", StringComparison.Ordinal))
        {
            return new RelicEffectExtendedExam();
        }
        if (relicName.EndsWith("WW_A07", StringComparison.Ordinal))
        {
            return new RelicEffectRelationsCommittee();
        }
        if (relicName.EndsWith("WW_A08", StringComparison.Ordinal))
        {
            return new RelicEffectAdministrativeSilence();
        }
        if (relicName.EndsWith("WW_A09", StringComparison.Ordinal))
        {
            return new RelicEffectComplaintsOffice();
        }
        return null;
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    internal virtual void BeforePower(
        AcademicRuntime.SpellResolution frame,
        List<CharacterState> units)
    {
        Legacy()?.BeforePower(frame, units);
    }

    internal virtual void BeforeRules(
        AcademicRuntime.SpellResolution frame,
        CharacterState target)
    {
        Legacy()?.BeforeRules(frame, target);
    }

    internal virtual void EndTurn(bool damagePlayed)
    {
        Legacy()?.EndTurn(damagePlayed);
    }

    internal virtual void UnitDied(
        bool chaperone,
        int floor)
    {
        Legacy()?.UnitDied(chaperone, floor);
    }

    // Forwarded as well, so a base-typed WW_A05 clears its count at the end of a battle.
    void ITurnPhaseEndOfBattleRelicEffect.ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers) => (Legacy() as ITurnPhaseEndOfBattleRelicEffect)?.ApplyEffectEndOfBattle(completedScenario, relicEffectParams, coreGameManagers);

    /// <summary>
    /// Relics with no forwarded effect run at order 100 in BeginTurn.
    /// </summary>
    internal virtual int TurnOrder => Legacy()?.TurnOrder ?? 100;

    internal virtual System.Collections.IEnumerator BeginTurn()
    {
        RelicEffectAcademic legacy = Legacy();
        if (legacy is not null)
        {
            yield return legacy.BeginTurn();
        }
    }

    internal virtual bool Refund(CardState card, int kills, ICoreGameManagers core)
    {
        // Without a forwarded effect no refund is granted.
        return Legacy()?.Refund(card, kills, core) ?? false;
    }

    internal virtual bool Count(System.Text.StringBuilder builder, CardStatistics statistics)
    {
        return Legacy()?.Count(builder, statistics) ?? false;
    }

    internal void RecordKillingSpell(
        CardState card,
        int kills,
        ICoreGameManagers core)
    {
        // Preview play never records a refund; the relic notification shows only when Refund
        // reports that one happened.
        if (!core.GetSaveManager().PreviewMode && Refund(card, kills, core))
        {
            NotifyRelicTriggeredScreenCenter(core.GetRelicManager());
        }
    }

    public override void AppendConditionCountDisplay(
        StringBuilder builder,
        CardStatistics statistics)
    {
        // The base count display is used whenever the effect appends nothing of its own.
        if (!Count(builder, statistics))
        {
            base.AppendConditionCountDisplay(builder, statistics);
        }
    }
}

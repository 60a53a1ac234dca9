/*
 * Spell Overdamage works in three steps. Begin pushes a scope for the spell now resolving, Observe
 * adds a receipt for each qualifying hit by that spell, and Resolve runs the triggers for victims
 * that died. Scopes nest on a static stack, so each Begin needs a matching End, closed in reverse
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EvdaZa
{
    // Collects the excess damage a spell deals to each victim and, for victims that died,
    // runs the Overdamage triggers of the trait's upgrade with that excess.
    internal static class SpellOverdamage
    {
        internal sealed class Receipt
        {
            internal CharacterState Victim; internal CardTraitOverdamage Trait;
            internal int Floor, Excess;
        }

        internal sealed class Scope { internal CardState Source; internal readonly List<Receipt> Receipts = new List<Receipt>(); }
        static readonly Stack<Scope> scopes = new Stack<Scope>();

        internal static Scope Begin(CardState source) { var scope = new Scope { Source = source }; scopes.Push(scope); return scope; }
        internal static void End(Scope scope) { if (scopes.Count == 0 || scopes.Peek() != scope) throw new InvalidOperationException("Unbalanced spell Overdamage scope"); scopes.Pop(); }

        internal static void Observe(CardTraitOverdamage trait, CardTraitState.ApplyingDamageParameters hit)
        {
            CharacterState victim = hit.targetCharacter; CardState source = hit.damageSourceCard;
            // Ignores hits outside a scope or during a conversion, hits not from both the top
            // scope's spell and this trait's card, and victims that are already gone or are the
            // pyre heart.
            if (scopes.Count == 0 || AcademicRuntime.ConversionDepth != 0 || source == null || source.IsAnyAbility()
                || source.GetCardType() != CardType.Spell || source != scopes.Peek().Source || source != trait.GetCard()
                || victim == null || victim.IsDestroyed || !victim.IsAlive || victim.IsPyreHeart()) return;
            // AcademicMath.OverdamageAmount turns the hit's damage and the victim's current HP
            // into the excess.
            int excess = AcademicMath.OverdamageAmount(hit.damage, victim.GetHP());
            // Records only a positive excess. The floor is taken at hit time and used when the
            // triggers run later.
            if (excess > 0) scopes.Peek().Receipts.Add(new Receipt { Victim = victim, Trait = trait,
                Floor = victim.GetCurrentRoomIndex(), Excess = excess });
        }

        internal static IEnumerator Resolve(Scope scope, ICoreGameManagers core)
        {
            foreach (Receipt receipt in scope.Receipts)
            {
                // Victims that are neither destroyed nor dead produce no triggers.
                if (!receipt.Victim.IsDestroyed && !receipt.Victim.IsDead) continue;
                CardUpgradeData data = receipt.Trait.GetCardUpgradeDataParam();
                if (data == null) throw new InvalidOperationException("Spell Overdamage requires param_upgrade with configured Overdamage effects");
                foreach (CharacterTriggerData spec in data.GetCharacterTriggerUpgrades())
                {
                    // Only triggers of the Overdamage event type run; other trigger upgrades on
                    // the same data are skipped.
                    if (spec.GetTrigger() != OverdamageEvent.Trigger) continue;
                    CharacterTriggerState trigger = new CharacterTriggerState();
                    trigger.Setup(spec, Team.Type.Monsters, core.GetSaveManager());
                    // Each trigger gets a new state set up for the Monsters team and runs on the
                    // recorded floor with the spell as its source, and RunSpell receives that
                    // receipt's excess.
                    yield return OverdamageEvent.RunSpell(core.GetCombatManager().ApplyEffects(trigger.GetEffects(true), receipt.Floor, scope.Source,
                        sourceTrigger: CardTriggerType.None, triggerState: trigger), scope.Source, receipt.Excess);
                }
            }
        }
    }
}

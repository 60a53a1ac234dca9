/*
 * Gives one academic relic, picked by the suffix of its data name, an energy refund driven by
 * kills. Killing spells advance the shared TuitionRefundCount in SpellRules, AcademicMath decides
 * when a refund is due, and the relic's condition display shows that counter.
 */
using System.Text;
using static EvdaZa.SpellRules;

namespace EvdaZa;

public sealed class RelicEffectAcademic : RelicEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;

    private bool IsTuitionRefund => SourceRelicData != null && SourceRelicData.name.EndsWith("WW_A05", System.StringComparison.Ordinal);

    internal void RecordKillingSpell(CardState card, int kills, ICoreGameManagers managers)
    {
        // Preview mode returns before the counter changes, so previews neither advance progress
        // nor grant energy.
        if (!IsTuitionRefund || managers.GetSaveManager().PreviewMode)
            return;
        var (count, refund) = AcademicMath.RefundProgress(TuitionRefundCount, kills);
        TuitionRefundCount = count;
        if (!refund)
            return;
        // The refund is the cost the card was last played at, clamped so a negative cost adds
        // nothing.
        managers.GetPlayerManager().AddEnergy(System.Math.Max(0, card.GetLastPlayedCost()));
        NotifyRelicTriggeredScreenCenter(managers.GetRelicManager());
    }

    public override void AppendConditionCountDisplay(StringBuilder builder, CardStatistics statistics)
    {
        if (!IsTuitionRefund)
        {
            base.AppendConditionCountDisplay(builder, statistics);
            return;
        }
        builder.Append(string.Format("TextFormat_Divide".Localize(), TuitionRefundCount, 5));
    }
}

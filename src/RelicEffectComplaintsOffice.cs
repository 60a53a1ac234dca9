/*
 * Relic that runs the complaint transfer at the start of each turn, with a turn order of 1.
 */
using System.Collections;
using System.Collections.Generic;

namespace EvdaZa;

public sealed class RelicEffectComplaintsOffice : RelicEffectAcademic
{
    internal override int TurnOrder => 1;
    internal override IEnumerator BeginTurn() => SocialRules.TransferComplaints();
}

/*
 * Shared base for the academic card effects: never applied in preview mode and shows no editor
 * inspector properties.
 */
using BepInEx;
using UnityEngine;

namespace EvdaZa;

public abstract class AcademicEffectBase : CardEffectBase
{
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
}

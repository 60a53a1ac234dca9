/*
 * Status effect state type whose only member is a static Id shared by all instances.
 */
namespace EvdaZa
{
    public sealed class StatusEffectAcademicScholarship : StatusEffectState
    {
        internal static string Id;
    }
}

/*
 * Intent and target side categories used for dissertation targeting.
 */
namespace EvdaZa;

internal enum DissertationIntent
{
    Unknown,
    Beneficial,
    Harmful
}

internal enum DissertationSide
{
    Choose,
    Allies,
    Enemies
}

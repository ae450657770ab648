/*
 * Names four update choices; None is zero, the default value.
 */
namespace TeltaVel.Windows;

public enum UpdateChoice
{
    None,
    Direct,
    Browser,
    Store,
}

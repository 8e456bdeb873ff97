/*
 * Enums for font weight, button variant and size, and API failure kinds, with no behaviour of
 * their own.
 */
namespace PhoenixGuardian.App.Forms.Theme
{
    /// <summary>
    /// Values rise from Light as 0 to Black as 6.
    /// </summary>
    internal enum GcWeight
    {
        Light,
        Regular,
        Medium,
        DemiBold,
        Bold,
        ExtraBold,
        Black
    }
}
namespace PhoenixGuardian.App.Forms.Controls
{
    internal enum GcButtonVariant
    {
        Primary,
        Gold,
        Outline,
        Ghost,
        GhostGold,
        Danger
    }

    internal enum GcButtonSize
    {
        Sm,
        Md
    }
}
namespace PhoenixGuardian.App.Models
{
    /// <summary>
    /// Unknown is 0, so it is the default for an unset value.
    /// </summary>
    public enum ApiFailKind
    {
        Unknown,
        NotConfigured,
        Dns, Proxy, Tls, TlsBlocked, Network, Timeout, BadResponse, NoRoute,
    }
}

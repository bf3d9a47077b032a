namespace Evritra.MessagingPlugin.Common
{
    /// <summary>
    /// The display categories a message belongs to, named as the digest and the display policy
    /// name them.
    /// </summary>
    public enum MessageCategory
    {
        promotional,
        informational,
        functional
    }
}

namespace RENRITIA.Library.Domain
{
    /// <summary>
    /// The data mapper handed to every script context.
    /// </summary>
    public class Mapper
    {
    }
}

/*
 * Script languages, where CSharp is the enum's default value.
 */
namespace RENRITIA.Library.Domain
{
    public enum ScriptLanguageEnum
    {
        CSharp,
        VB
    }
}

// Stand-in for Reinforced.Typings, which is not served here: only the attribute the code names.
// It marks a class to be exported as a TypeScript interface; nothing here exports anything.
namespace Reinforced.Typings.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TsInterfaceAttribute : Attribute
    {
    }
}

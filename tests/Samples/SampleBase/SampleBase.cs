/*
 * An empty public class that SampleCom.Thing derives from, built as a separate dependency.
 */
namespace SampleBase
{
    public class BaseThing
    {
    }
}

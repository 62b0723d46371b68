using System.Runtime.InteropServices;

namespace SampleCom
{
    /// <summary>A COM class whose base class lies in the dependency SampleBase.dll.</summary>
    [ComVisible(true), Guid("6E1C4B0A-3F2D-4C5E-9A7B-1D2E3F405162")]
    public class Thing : SampleBase.BaseThing
    {
    }
}

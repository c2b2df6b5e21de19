// Stand-in for the marker interface of a commercial instrumentation package, which can't be had.
namespace Phobos.Actor.Common
{
    /// <summary>
    /// Marks an actor that is never to be instrumented.
    /// </summary>
    public interface INeverInstrumented
    {
    }
}

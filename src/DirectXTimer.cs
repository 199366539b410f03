/*
 * Defines named timer operations numbered consecutively from zero.
 */
namespace Echtzeitgrafik
{
    public enum DirectXTimer
    {
        Reset = 0,
        /// <summary>
        /// Following members count upward, so GetElapsedTime equals six.
        /// </summary>
        Start,
        Stop,
        Advance,
        GetAbsoluteTime,
        GetApplicationTime,
        GetElapsedTime,
    };
}

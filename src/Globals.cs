/*
 * Enumerates the three report rankings a GimsStats2 lookup can be built for.
 */
namespace MISFIT
{
    class Globals
    {
        public enum GIMPS_STATS_MODES
        {
            _PRIMENET,
            _FACTORING,
            _PRIME95_ONLY
        }
    }
}

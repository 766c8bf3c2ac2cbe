/*
 * Hands out one shared log4net logger named "ApplicationLog", created on the first read of Log and
 * reused afterwards.
 */
namespace Elrelia.Signer.Core.Utils
{
    using log4net;

    public class LogHelper
    {
        private static log4net.ILog _logger;

        public static ILog Log
        {
            get
            {
                if (_logger == null)
                {
                    _logger = LogManager.GetLogger("ApplicationLog");
                }
                return _logger;
            }
        }
    }
}

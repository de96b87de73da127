/*
 * Base class that gives subclasses one shared log4net logger named for LogWrapper.
 */
using System.Reflection;
using log4net;

namespace LoginQueryTicketPrinting
{
    public class LogWrapper
    {
        protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
